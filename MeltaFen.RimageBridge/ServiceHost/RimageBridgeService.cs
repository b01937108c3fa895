/*
 * Hosts the job engine as a Windows service: OnStart picks a log directory, opens a file logger,
 * then builds and starts the engine, and OnStop stops the engine before disposing the logger. Both
 * fields may still be null when OnStop runs.
 */
using System;
using System.IO;
using System.ServiceProcess;
using MeltaFen.RimageBridge.Configuration;
using MeltaFen.RimageBridge.Engine;
using MeltaFen.RimageBridge.Logging;

namespace MeltaFen.RimageBridge.ServiceHost
{
    public sealed class RimageBridgeService : ServiceBase
    {
        public const string WindowsServiceName = "MeltaFenRimageBridge";

        private JobEngine? _engine;
        private FileLogger? _logger;

        public RimageBridgeService()
        {
            ServiceName = WindowsServiceName;
            CanStop = true;
            CanShutdown = true;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            // Without an active path contract, logs go to a Logs folder beside the executable.
            string logDirectory = DcmPathContract.Active == null
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs")
                : RimagePathSettings.Future(DcmPathContract.Active).Logs;
            _logger = new FileLogger(logDirectory);
            _logger.Info("MeltaFenRimageBridge service starting (OnStart).");
            try
            {
                _engine = EngineFactory.Create(_logger);
                _engine.Start();
                _logger.Info("MeltaFenRimageBridge service started.");
            }
            catch (Exception ex)
            {
                _logger.Error("MeltaFenRimageBridge service failed to start: " + ex);
                // Rethrowing after logging makes the service fail to start instead of running with
                // no engine.
                throw;
            }
        }

        protected override void OnStop()
        {
            _logger?.Info("MeltaFenRimageBridge service stopping (OnStop).");
            _engine?.Stop();
            _logger?.Info("MeltaFenRimageBridge service stopped.");
            _logger?.Dispose();
        }

        protected override void OnShutdown()
        {
            // Shutdown runs the same stop sequence.
            OnStop();
        }
    }
}
