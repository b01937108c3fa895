using Rimage.Client.Api;

namespace MeltaFen.RimageBridge.Client
{
    /// <summary>
    /// Vendor-relative wrapper for <see cref="CSystemManager"/>.
    ///
    /// Keeps the bridge independent from concrete vendor class names.
    /// </summary>
    public sealed class RimageSystemManager
    {
        /// <summary>
        /// _initialized is process-wide and guarded by InitLock, so Initialize and Terminate always
        /// alternate.
        /// </summary>
        private static readonly object InitLock = new object();
        private static bool _initialized;
        private string _connectionId;

        /// <summary>Connection id returned by the last successful <see cref="Connect"/>.</summary>
        public string ConnectionId { get { return _connectionId; } }

        /// <summary>
        /// Initializes the Client API in the calling process. Must be called once per
        /// process before any other Rimage API call.
        /// </summary>
        public static void Initialize()
        {
            lock (InitLock)

            {
                if (_initialized) { return; }
                CSystemManager.Initialize();
                _initialized = true;
            }

        }

        /// <summary>Releases all API resources. Call once when the client is shutting down.</summary>
        public static void Terminate()
        {
            lock (InitLock)

            {
                if (!_initialized) { return; }
                CSystemManager.Terminate();
                _initialized = false;
            }

        }

        /// <summary>True if currently connected to a Messaging Server.</summary>
        public bool Connected
        {
            get { return CSystemManager.GetInstance().Connected; }
        }

        /// <summary>Host name given in the connect step.</summary>
        public string Host
        {
            get { return CSystemManager.GetInstance().Host; }
        }

        /// <summary>Port given in the connect step.</summary>
        public string Port
        {
            get { return CSystemManager.GetInstance().Port; }
        }

        /// <summary>Client identification (name) registered with the Messaging Server.</summary>
        public string ClientId
        {
            get { return CSystemManager.GetInstance().ClientId; }
        }

        /// <summary>
        /// Connects to the Messaging Server and returns the connection id, which
        /// <see cref="Disconnect"/> and <see cref="IsConnected"/> use afterwards.
        /// </summary>
        public string Connect(string clientId, string host, string port)

        {
            // Stored so Disconnect and IsConnected can target this connection; a reconnect
            // replaces the stored id.
            _connectionId = CSystemManager.GetInstance().Connect(clientId, host, port);
            return _connectionId;
        }

        /// <summary>Disconnects from the Messaging Server.</summary>
        public void Disconnect()
        {
            // With no stored id, the parameterless Disconnect is used instead.
            if (string.IsNullOrEmpty(_connectionId))
            {
                CSystemManager.GetInstance().Disconnect();
            }
            else
            {
                CSystemManager.GetInstance().Disconnect(_connectionId);
            }

            // Cleared even after the parameterless path, so IsConnected then returns false.
            _connectionId = null;
        }

        /// <summary>True if connected to a server under the stored connection id.</summary>
        public bool IsConnected()
        {
            // Without a stored id this returns false without asking the API, unlike Connected.
            return !string.IsNullOrEmpty(_connectionId)
                && CSystemManager.GetInstance().IsConnected(_connectionId);
        }

        /// <summary>Registers a system-status listener that receives status updates.</summary>
        public void ListenForSystemStatus(ISystemListener listener)
        {
            CSystemManager.GetInstance().ListenForSystemStatus(listener);
        }

        /// <summary>Removes the registered system-status listener.</summary>
        public void RemoveSystemListener()
        {
            CSystemManager.GetInstance().RemoveSystemListener();
        }

        /// <summary>Sends a system-discovery broadcast and collects discovered systems.</summary>
        public void DiscoverSystems(ISystemDiscoveryListener listener)
        {
            CSystemManager.GetInstance().DiscoverSystems(listener);
        }

        /// <summary>Stops an in-progress discovery broadcast.</summary>
        public void StopDiscoveringSystems()
        {
            CSystemManager.GetInstance().StopDiscoveringSystems();
        }

        /// <summary>Discovers a specific system by host name or IP address.</summary>
        public CDiscoveredSystem DiscoverSystem(string hostOrIp)
        {
            return CSystemManager.GetInstance().DiscoverSystem(hostOrIp);
        }
    }
}
