// Stand-in for COrderManager of the Rimage client SDK: hands orders to the in-process servers.
namespace Rimage.Client.Api
{
    public sealed class COrderManager
    {
        private static readonly COrderManager Instance = new COrderManager();

        private COrderManager() { }

        public static COrderManager GetInstance()
        {
            return Instance;
        }

        private static MessagingServer Server { get { return CSystemManager.GetInstance().RequireServer(); } }

        public int NumOrdersInProcess()
        {
            return Server.RunningCount();
        }

        /// <summary>Images are built by the imaging server, not inside the production server.</summary>
        public bool IsUsingInternalImaging()
        {
            return false;
        }

        public COrderDescription SubmitOrder(string xmlOrder, IOrderStatusListener listener)
        {
            return Server.Submit(xmlOrder, listener, false);
        }

        public COrderDescription SubmitDurableOrder(string xmlOrder, IOrderStatusListener listener)
        {
            return Server.Submit(xmlOrder, listener, true);
        }

        public void RecoverOrder(COrderDescription orderDesc, IOrderStatusListener listener)
        {
            Server.Recover(orderDesc, listener);
        }

        public void ReceiveRecoveredStatuses()
        {
            Server.ReplayRecovered();
        }

        public bool CancelOrder(COrderDescription orderDesc, bool abortCurrent)
        {
            return Server.Cancel(orderDesc, false);
        }

        public bool CancelPendingOrder(COrderDescription orderDesc)
        {
            return Server.Cancel(orderDesc, true);
        }

        public void StopListeningForOrder(COrderDescription orderDesc)
        {
            Server.StopListening(orderDesc);
        }
    }
}
