/*
 * Runs a connection self-test and reports through the logger. It returns 1 when no connection is
 * made and 0 once every step has run. After connecting it runs, in order: a directed discovery of
 * the configured host, a broadcast discovery for a fixed window, a passive wait for server events,
 * and two order-manager queries. Failures of the discovery calls and queries are caught and logged
 * as warnings, so they do not change the exit code. Once the steps begin, the connection is
 * stopped in a finally block.
 */
using System;
using System.Threading;
using MeltaFen.RimageBridge.Client;
using MeltaFen.RimageBridge.Client.Listeners;
using MeltaFen.RimageBridge.Configuration;
using MeltaFen.RimageBridge.Logging;
using Rimage.Client.Api;

namespace MeltaFen.RimageBridge.Diagnostics
{
    /// <summary>
    /// The diagnostic self-test: connects, runs directed and broadcast discovery,
    /// watches for server events and queries the order manager.
    /// </summary>
    public sealed class DiagnosticRunner
    {
        /// <summary>
        /// Both windows block the calling thread; the {0:0} format prints them as whole seconds, 5
        /// and 10.
        /// </summary>
        private static readonly TimeSpan BroadcastDiscoveryWindow = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan EventMonitoringWindow = TimeSpan.FromSeconds(10);

        private readonly RimageConnectionSettings _settings;
        private readonly ILogger _log;

        public DiagnosticRunner(RimageConnectionSettings settings, ILogger log)
        {
            _settings = settings;
            _log = log;
        }

        /// <returns>Process exit code: 0 on a successful connection, 1 otherwise.</returns>
        public int Run()
        {
            _log.Info("=== MeltaFen.Rimage - Diagnostic Mode ===");
            _log.Info("Target: host=" + _settings.Host + ", port=" + _settings.Port + ", clientId=" + _settings.ClientId);

            RimageConnectionManager connectionManager = new RimageConnectionManager(_settings, _log);
            bool connected;
            try
            {
                connectionManager.Start();
                // A Start that returns normally is not enough on its own; the Connected flag
                // decides the result.
                connected = connectionManager.SystemManager.Connected;
            }
            catch (Exception ex)
            {
                _log.Error(string.Format("Connection to Rimage Messaging Server FAILED: {0}", ex));
                return 1;
            }

            _log.Info("Connection result: " + (connected ? "SUCCESS" : "FAILED"));

            if (!connected)
            {
                // This early return comes before the try/finally below, so the connection is
                // stopped here explicitly.
                connectionManager.Stop();
                return 1;
            }

            try
            {
                RunDirectedDiscovery(connectionManager);
                RunBroadcastDiscovery(connectionManager);

                _log.Info(string.Format("Monitoring for server events/alerts for {0:0} seconds ...", EventMonitoringWindow.TotalSeconds));
                // Nothing is polled during this wait; the run only holds the connection open for
                // the window.
                Thread.Sleep(EventMonitoringWindow);

                RunOrderManagerDiagnostics();

                _log.Info("=== Diagnostic run complete ===");
                return 0;
            }
            finally
            {
                connectionManager.Stop();
            }
        }

        private void RunDirectedDiscovery(RimageConnectionManager connectionManager)
        {
            _log.Info("Directed discovery: DiscoverSystem(\"" + _settings.Host + "\") ...");
            try
            {
                CDiscoveredSystem discovered = connectionManager.SystemManager.DiscoverSystem(_settings.Host);
                // A null result is only a warning and skips the detail lines.
                if (discovered == null)
                {
                    _log.Warn("DiscoverSystem(\"" + _settings.Host + "\") returned no result.");
                    return;
                }

                LogDiscoveredSystem(discovered);
            }
            catch (Exception ex)
            {
                _log.Warn("Directed discovery failed: " + ex.Message);
            }
        }

        private void RunBroadcastDiscovery(RimageConnectionManager connectionManager)
        {
            _log.Info(string.Format("Broadcast discovery: DiscoverSystems() for {0:0} seconds ...", BroadcastDiscoveryWindow.TotalSeconds));
            DiagnosticSystemDiscoveryListener listener = new DiagnosticSystemDiscoveryListener(_log);
            try
            {
                connectionManager.SystemManager.DiscoverSystems(listener);
                // The listener gathers systems as they are reported. The count read afterwards
                // covers only what arrived within the window, and it is logged even when
                // DiscoverSystems threw.
                Thread.Sleep(BroadcastDiscoveryWindow);
            }
            catch (Exception ex)
            {
                _log.Warn("Broadcast discovery failed: " + ex.Message);
            }

            _log.Info(string.Format("Broadcast discovery found {0} system(s) within the {1:0}s window.",
                listener.DiscoveredSystems.Count, BroadcastDiscoveryWindow.TotalSeconds));

            // Stopping discovery can take a while; it runs in the background so the
            // diagnostic does not wait on it.
            ThreadPool.QueueUserWorkItem(delegate (object unused)
            {
                try
                {
                    // This queued call can finish after Run's finally has called Stop, so its log
                    // line may appear after the completion message.
                    connectionManager.SystemManager.StopDiscoveringSystems();
                    _log.Info("StopDiscoveringSystems() completed (background).");
                }
                catch (Exception ex)
                {
                    _log.Warn("StopDiscoveringSystems failed (background): " + ex.Message);
                }
            });
        }

        private void RunOrderManagerDiagnostics()
        {
            // The order manager is created separately from the connection manager. Each query has
            // its own try, so one failure does not skip the other.
            RimageOrderManager orderManager = new RimageOrderManager();
            try
            {
                _log.Info(string.Format("COrderManager.NumOrdersInProcess() = {0}", orderManager.NumOrdersInProcess()));
            }
            catch (Exception ex)
            {
                _log.Warn("COrderManager.NumOrdersInProcess() query failed: " + ex.Message);
            }

            try
            {
                _log.Info(string.Format("COrderManager.IsUsingInternalImaging() = {0}", orderManager.IsUsingInternalImaging()));
            }
            catch (Exception ex)
            {
                _log.Warn("COrderManager.IsUsingInternalImaging() query failed: " + ex.Message);
            }
        }

        private void LogDiscoveredSystem(CDiscoveredSystem system)
        {
            // Writes one summary line, then one indented line per server type and one for the
            // autoloader count.
            _log.Info("Discovered system: Hostname=" + system.Hostname + ", IPAddress=" + system.IPAddress + ", SuiteVersion=" + system.SuiteVersion + ", MacAddress=" + system.MacAddress);
            _log.Info(string.Format("  MessagingServer   present={0}, port={1}", system.HasMessagingServer, system.MessagingServerPort));
            _log.Info(string.Format("  ImagingServer     present={0}", system.HasImagingServer));
            _log.Info(string.Format("  ProductionServer  present={0}", system.HasProductionServer));
            _log.Info(string.Format("  BridgeServer      present={0}", system.HasBridgeServer));
            _log.Info(string.Format("  UsbProducerServer present={0}", system.HasUsbProducerServer));
            _log.Info(string.Format("  WebRSM            present={0}", system.HasWebRSM));
            _log.Info(string.Format("  AutoloaderCount   ={0}", system.AutoloaderCount));
        }
    }
}
