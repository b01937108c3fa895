// Stand-in for the order descriptions and the discovered-system record of the Rimage client SDK.
namespace Rimage.Client.Api
{
    /// <summary>Names a submitted order: the order id and the client that owns it.</summary>
    public class COrderDescription
    {
        internal COrderDescription() { }

        public string OrderId { get; set; }
        public string ClientId { get; set; }
    }

    public class CImageOrderDescription : COrderDescription
    {
        public string TargetCluster { get; set; }
    }

    public class CProductionOrderDescription : COrderDescription
    {
        public string TargetCluster { get; set; }
        public int Copies { get; set; }
        public string MediaType { get; set; }
    }

    /// <summary>A system found by discovery; here always this machine, which runs every server.</summary>
    public class CDiscoveredSystem
    {
        internal CDiscoveredSystem() { }

        public string Hostname { get; internal set; }
        public string IPAddress { get; internal set; }
        public string SuiteVersion { get; internal set; }
        public string MacAddress { get; internal set; }
        public bool HasMessagingServer { get; internal set; }
        public int MessagingServerPort { get; internal set; }
        public bool HasImagingServer { get; internal set; }
        public bool HasProductionServer { get; internal set; }
        public bool HasBridgeServer { get; internal set; }
        public bool HasUsbProducerServer { get; internal set; }
        public bool HasWebRSM { get; internal set; }
        public int AutoloaderCount { get; internal set; }
    }
}
