/*
 * Forwards registration and removal of the server-event listener to the vendor CServerManager
 * singleton, which is fetched again on every call.
 */
using Rimage.Client.Api;

namespace MeltaFen.RimageBridge.Client
{
    /// <summary>
    /// Vendor-relative wrapper for <see cref="CServerManager"/>.
    /// </summary>
    public sealed class RimageServerManager
    {
        public void ListenForServerEvents(IServerEventListener listener)
        {
            CServerManager.GetInstance().ListenForServerEvents(listener);
        }

        public void RemoveServerEventListener()
        {
            CServerManager.GetInstance().RemoveServerEventListener();
        }
    }
}
