// Stand-in for CSystemManager of the Rimage client SDK: the connection to a Messaging Server.
// The Messaging Server and the imaging and production servers it fronts run in this process
// (see MessagingServer); only this machine can be reached.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Rimage.Client.Api.Exception;

namespace Rimage.Client.Api
{
    public sealed class CSystemManager
    {
        private static readonly object Gate = new object();
        private static readonly CSystemManager Instance = new CSystemManager();
        private static bool _initialized;
        private string _connectionId;
        private ISystemListener _systemListener;
        private volatile bool _discovering;

        private CSystemManager() { }

        internal MessagingServer Server { get; private set; }

        public static void Initialize()
        {
            lock (Gate) { _initialized = true; }
        }

        /// <summary>Ends the connection; the in-process servers stop working on their orders.</summary>
        public static void Terminate()
        {
            lock (Gate)
            {
                if (Instance.Server != null) { Instance.Server.Stop(); }
                Instance.Server = null;
                Instance._connectionId = null;
                Instance._systemListener = null;
                _initialized = false;
            }
        }

        public static CSystemManager GetInstance()
        {
            return Instance;
        }

        public bool Connected { get { return _connectionId != null; } }
        public string Host { get; private set; }
        public string Port { get; private set; }
        public string ClientId { get; private set; }

        public string Connect(string clientId, string host, string port)
        {
            lock (Gate)
            {
                if (!_initialized) { throw new CSystemException("The client API is not initialized."); }
                int portNumber;
                if (!int.TryParse(port, out portNumber) || portNumber < 1 || portNumber > 65535)
                { throw new CSystemException("Invalid Messaging Server port: " + port); }
                if (string.IsNullOrWhiteSpace(clientId)) { throw new CSystemException("A client id is required."); }
                if (!IsThisMachine(host))
                { throw new CSystemException("No Messaging Server can be reached at " + host + ":" + port + "."); }
                if (Server != null) { Server.Stop(); }
                Server = new MessagingServer(portNumber, clientId);
                ClientId = clientId;
                Host = host;
                Port = port;
                _connectionId = Guid.NewGuid().ToString("N");
                return _connectionId;
            }
        }

        public void Disconnect()
        {
            lock (Gate) { _connectionId = null; }
        }

        public void Disconnect(string connectionId)
        {
            lock (Gate) { if (connectionId == _connectionId) { _connectionId = null; } }
        }

        public bool IsConnected(string connectionId)
        {
            return connectionId != null && connectionId == _connectionId;
        }

        public void ListenForSystemStatus(ISystemListener listener)
        {
            _systemListener = listener;
        }

        public void RemoveSystemListener()
        {
            _systemListener = null;
        }

        /// <summary>Reports every system found, on a background thread, until stopped.</summary>
        public void DiscoverSystems(ISystemDiscoveryListener listener)
        {
            _discovering = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(200);
                if (_discovering) { listener.OnDiscoveredSystem(Describe()); }
            });
        }

        public void StopDiscoveringSystems()
        {
            _discovering = false;
        }

        public CDiscoveredSystem DiscoverSystem(string hostOrIp)
        {
            return IsThisMachine(hostOrIp) ? Describe() : null;
        }

        public void ListenForOrderStatus(IOrderStatusListener listener, string clientId, string serverId)
        {
            RequireServer().ClientListener = listener;
        }

        public void RemoveOrderListener()
        {
            if (Server != null) { Server.ClientListener = null; }
        }

        internal MessagingServer RequireServer()
        {
            MessagingServer server = Server;
            if (server == null || !Connected) { throw new CSystemException("Not connected to a Messaging Server."); }
            return server;
        }

        private CDiscoveredSystem Describe()
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToList();
            IPAddress address = nics.SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ?? IPAddress.Loopback;
            string mac = nics.Select(n => n.GetPhysicalAddress().ToString()).FirstOrDefault(m => m.Length > 0) ?? "";
            int port;
            return new CDiscoveredSystem
            {
                Hostname = Dns.GetHostName(),
                IPAddress = address.ToString(),
                SuiteVersion = "stand-in " + typeof(CSystemManager).Assembly.GetName().Version,
                MacAddress = mac,
                HasMessagingServer = true,
                MessagingServerPort = int.TryParse(Port, out port) ? port : 4664,
                HasImagingServer = true,
                HasProductionServer = true,
                AutoloaderCount = 1
            };
        }

        /// <summary>True for a name or address of this machine.</summary>
        internal static bool IsThisMachine(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) { return false; }
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)) { return true; }
            IPAddress[] addresses;
            try { addresses = Dns.GetHostAddresses(host); }
            catch (global::System.Exception) { return false; }
            var local = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address).ToList();
            return addresses.Any(a => IPAddress.IsLoopback(a) || local.Contains(a));
        }
    }
}
