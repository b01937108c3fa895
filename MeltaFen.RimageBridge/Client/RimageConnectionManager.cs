/*
 * Holds one connection to the Messaging Server. Start initializes the Client API and then
 * connects, registering the system and server-event listeners. When the system listener raises an
 * asynchronous exception, a single background loop retries Connect every five seconds until the
 * connection is back or the manager is disposed. Stop removes both listeners, disconnects and
 * terminates the API, logging failures of each step except Terminate. Dispose sets the disposed
 * flag and runs Stop once. The loop, the scheduler and Dispose coordinate through _reconnecting,
 * which is guarded by _reconnectSync, and through the volatile _disposed.
 */
using System;
using System.Threading;
using MeltaFen.RimageBridge.Client.Listeners;
using MeltaFen.RimageBridge.Configuration;
using MeltaFen.RimageBridge.Logging;
using Rimage.Client.Api.Exception;

namespace MeltaFen.RimageBridge.Client
{
    /// <summary>
    /// Manages the libCL connection lifecycle to the Rimage Messaging Server.
    ///
    /// Lifecycle:
    ///   1. CSystemManager.Initialize()                  (static, once per process)
    ///   2. SystemManager.Connect(clientId, host, port)  -> returns connection id
    ///   3. SystemManager.ListenForSystemStatus(listener)
    ///   4. ServerManager.ListenForServerEvents(listener)
    ///   5. SystemManager.RemoveSystemListener()
    ///   6. ServerManager.RemoveServerEventListener()
    ///   7. SystemManager.Disconnect()
    ///   8. CSystemManager.Terminate()                   (static, once per process)
    /// </summary>
    public sealed class RimageConnectionManager : IDisposable
    {
        /// <summary>
        /// A fixed pause with no back-off, taken before every attempt including the first. Attempt
        /// n therefore starts roughly 5·n seconds after the loop begins.
        /// </summary>
        private static readonly TimeSpan ReconnectRetryDelay = TimeSpan.FromSeconds(5);
        private readonly RimageConnectionSettings _settings;
        private readonly ILogger _log;
        private readonly DiagnosticSystemListener _systemListener;
        private readonly DiagnosticServerEventListener _serverEventListener;
        /// <summary>
        /// True while a reconnect loop is queued or running. It is only read or written under
        /// _reconnectSync.
        /// </summary>
        private bool _reconnecting;
        /// <summary>
        /// Volatile so that the pool thread running ReconnectLoop sees Dispose's write without
        /// taking a lock.
        /// </summary>
        private volatile bool _disposed;
        private readonly object _reconnectSync = new object();

        public RimageSystemManager SystemManager { get; } = new RimageSystemManager();
        public RimageServerManager ServerManager { get; } = new RimageServerManager();

        public RimageConnectionManager(RimageConnectionSettings settings, ILogger log)
        {
            _settings = settings;
            _log = log;
            // Created once and re-registered on every Connect, so the SystemExceptionRaised
            // subscription below survives reconnects.
            _systemListener = new DiagnosticSystemListener(log);
            _serverEventListener = new DiagnosticServerEventListener(log);

            // Reconnect after asynchronous aborts raised by the API.
            _systemListener.SystemExceptionRaised += (s, e) => ScheduleReconnect();
        }

        /// <summary>
        /// Initializes the Client API and connects to the Messaging Server.
        /// Throws if connection fails (caller may retry with back-off).
        /// </summary>
        public void Start()
        {
            // Guarded by a static flag, so a second Start in the same process skips
            // re-initializing but still connects.
            RimageSystemManager.Initialize();
            _log.Info("Rimage Client API initialized (CSystemManager.Initialize).");

            // A failing Connect throws straight out of Start, and nothing here retries it.
            Connect();
        }

        private void Connect()
        {
            _log.Info(string.Format(
                "Connecting to Rimage Messaging Server: host={0}, port={1}, clientId={2} ...",
                _settings.Host, _settings.Port, _settings.ClientId));

            // The wrapper keeps the returned id, and Stop's Disconnect later uses it.
            var connectionId = SystemManager.Connect(
                _settings.ClientId, _settings.Host, _settings.Port);

            _log.Info(string.Format("Connect() returned connectionId={0}, Connected={1}",
                connectionId, SystemManager.Connected));

            // Listeners are registered after every successful Connect, reconnects included, so
            // they are attached again to the restored connection.
            SystemManager.ListenForSystemStatus(_systemListener);
            ServerManager.ListenForServerEvents(_serverEventListener);
            _log.Info("System status and server event listeners registered.");
        }

        private void ScheduleReconnect()
        {
            lock (_reconnectSync)
            {
                // The check and the set share one lock. If two exceptions arrive together, the
                // first sets the flag and the second returns, so at most one loop runs.
                if (_reconnecting || _disposed) { return; }
                _reconnecting = true;
            }

            _log.Warn("OnSystemException received - starting reconnect loop " +
                      "(Client API Programming Guide: reconnection may take up to a minute).");

            // The loop runs on the thread pool so that the API callback that raised the exception
            // returns at once instead of waiting through the retry sleeps.
            ThreadPool.QueueUserWorkItem(_ => ReconnectLoop());
        }

        private void ReconnectLoop()
        {
            int attempt = 0;
            try
            {
                while (!_disposed)
                {
                    // Checked before each sleep. If the connection came back without a Connect
                    // from here, the loop ends without attempting one.
                    if (SystemManager.Connected)
                    {
                        _log.Info("Reconnect loop: connection already restored.");
                        return;
                    }

                    attempt++;
                    Thread.Sleep(ReconnectRetryDelay);
                    // Checked again after the sleep, so a Dispose during the wait stops a Connect
                    // from running after Stop.
                    if (_disposed) { return; }
                    try
                    {
                        _log.Info(string.Format("Reconnect attempt #{0} ...", attempt));
                        // If Connect returns without throwing but Connected is still false, the
                        // loop continues to the next attempt.
                        Connect();
                        if (SystemManager.Connected)
                        {
                            _log.Info(string.Format("Reconnect attempt #{0} succeeded.", attempt));
                            return;
                        }
                    }
                    catch (CBaseException cbe)
                    {
                        // Neither kind of failure ends the loop. API exceptions are logged by
                        // message only; anything else is logged at Error level with the full
                        // exception.
                        _log.Warn(string.Format("Reconnect attempt #{0} failed (Rimage API): {1}",
                            attempt, cbe.Message));
                    }
                    catch (Exception ex)
                    {
                        _log.Error(string.Format("Reconnect attempt #{0} failed with unexpected error: {1}",
                            attempt, ex));
                    }
                }
            }
            finally
            {
                // Runs on every exit, so a later OnSystemException can start a fresh loop.
                lock (_reconnectSync) { _reconnecting = false; }
            }
        }

        public void Stop()
        {
            // Each step has its own try, so a failure in one still lets the later steps and
            // Terminate run.
            try { SystemManager.RemoveSystemListener(); }
            catch (Exception ex) { _log.Warn("RemoveSystemListener failed: " + ex.Message); }

            try { ServerManager.RemoveServerEventListener(); }
            catch (Exception ex) { _log.Warn("RemoveServerEventListener failed: " + ex.Message); }

            try
            {
                SystemManager.Disconnect();
                _log.Info("Disconnected from Rimage Messaging Server.");
            }
            catch (Exception ex) { _log.Warn("Disconnect failed: " + ex.Message); }

            // Terminate has no try, so its exception reaches the caller. It does nothing if the
            // API is not initialized.
            RimageSystemManager.Terminate();
            _log.Info("Rimage Client API terminated (CSystemManager.Terminate).");
        }

        public void Dispose()
        {
            if (_disposed) { return; }
            // Set before Stop, so a reconnect loop waking during or after Stop returns, and new
            // system exceptions no longer schedule one. A repeated Dispose returns at the check
            // above.
            _disposed = true;
            Stop();
        }
    }
}
