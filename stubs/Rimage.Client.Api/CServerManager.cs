// Stand-in for CServerManager of the Rimage client SDK: events of the imaging and production
// servers, alerts (dialogs) among them.
using System.Security;
using System.Threading;

namespace Rimage.Client.Api
{
    public sealed class CServerManager
    {
        private static readonly CServerManager Instance = new CServerManager();
        private static int _dialogs;
        private IServerEventListener _listener;

        private CServerManager() { }

        public static CServerManager GetInstance()
        {
            return Instance;
        }

        public void ListenForServerEvents(IServerEventListener listener)
        {
            _listener = listener;
            listener.OnServerActive(MessagingServer.ImageServerId);
            listener.OnServerActive(MessagingServer.ProductionServerId);
        }

        public void RemoveServerEventListener()
        {
            _listener = null;
        }

        /// <summary>Shows an error dialog for an order; returns the dialog id.</summary>
        internal static string RaiseAlert(string orderId, string title, string device, string message)
        {
            string id = Interlocked.Increment(ref _dialogs).ToString();
            string xml = "<ErrorDialog ID=\"" + id + "\" OrderId=\"" + SecurityElement.Escape(orderId) +
                "\" Title=\"" + SecurityElement.Escape(title) + "\" Device=\"" + SecurityElement.Escape(device) +
                "\" Message=\"" + SecurityElement.Escape(message) + "\"/>";
            IServerEventListener listener = Instance._listener;
            if (listener != null) { listener.OnServerAlert(xml); }
            return id;
        }
    }
}
