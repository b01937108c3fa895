// Stand-in for the listener interfaces of the Rimage client SDK; the bridge implements them.
using Rimage.Client.Api.Exception;

namespace Rimage.Client.Api
{
    public interface IOrderStatusListener
    {
        void OnStatus(string xmlOrderStatus);
    }

    public interface ISystemListener
    {
        void OnSystemException(CSystemException e);
        void OnClusterCreated(string cluster, int serverType);
        void OnClusterDeleted(string cluster, int serverType);
    }

    public interface ISystemDiscoveryListener
    {
        void OnDiscoveredSystem(CDiscoveredSystem system);
    }

    public interface IServerEventListener
    {
        void OnServerActive(string serverInfo);
        void OnServerShutdown(string serverId);
        void OnServerStartPending(string serverId);
        void OnServerAlert(string xmlAlert);
        void OnServerDialogAcknowledged(string serverId, string dialogId);
        void OnServerResume(string serverId);
        void OnServerPause(string serverId);
        void OnServerPausePending(string serverId);
        void OnServerShutdownPending(string serverId);
        void OnServerStartupMessage(string serverId, string message);
    }
}
