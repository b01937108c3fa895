using Rimage.Client.Api;

namespace MeltaFen.RimageBridge.Client
{
    /// <summary>
    /// Vendor-relative wrapper for <see cref="COrderManager"/>.
    ///
    /// Provides order submission, cancellation and order-status listener registration
    /// helpers so higher-level code does not depend on the concrete vendor class.
    /// </summary>
    public class RimageOrderManager
    {
        public int NumOrdersInProcess()
        {
            return COrderManager.GetInstance().NumOrdersInProcess();
        }

        public bool IsUsingInternalImaging()
        {
            return COrderManager.GetInstance().IsUsingInternalImaging();
        }

        /// <summary>
        /// Registers an order-status listener through
        /// CSystemManager.GetInstance().ListenForOrderStatus(listener, clientId, serverId).
        /// </summary>
        public void ListenForOrderStatus(IOrderStatusListener listener, string clientId, string serverId)

        {
            // Every order and listener call goes through one process-wide lock, so SDK order
            // operations from several threads never overlap.
            lock (SdkGate)

            {
                CSystemManager.GetInstance().ListenForOrderStatus(listener, clientId, serverId);

            }

        }

        public void RemoveOrderListener()
        {
            lock (SdkGate) { CSystemManager.GetInstance().RemoveOrderListener(); }
        }

        /// <summary>Submits an XML order with a status listener.</summary>
        public COrderDescription SubmitOrder(string xmlOrder, IOrderStatusListener listener)

        {
            lock (SdkGate)

            { return COrderManager.GetInstance().SubmitOrder(xmlOrder, listener); }

        }

        /// <summary>Submits an XML order as a durable order (recoverable after restart).</summary>
        public virtual COrderDescription SubmitDurableOrder(string xmlOrder, IOrderStatusListener listener)

        {
            lock (SdkGate)

            { return COrderManager.GetInstance().SubmitDurableOrder(xmlOrder, listener); }

        }

        /// <summary>Recovers a durably submitted order (call after client restart).</summary>
        public virtual void RecoverOrder(COrderDescription orderDesc, IOrderStatusListener listener)

        {
            lock (SdkGate)

            { COrderManager.GetInstance().RecoverOrder(orderDesc, listener); }

        }

        /// <summary>Replays buffered recovered statuses.</summary>
        public virtual void ReceiveRecoveredStatuses()

        {
            lock (SdkGate)

            { COrderManager.GetInstance().ReceiveRecoveredStatuses(); }

        }

        public bool CancelOrder(COrderDescription orderDesc, bool abortCurrent)

        {
            lock (SdkGate)

            { return COrderManager.GetInstance().CancelOrder(orderDesc, abortCurrent); }

        }

        public bool CancelPendingOrder(COrderDescription orderDesc)

        {
            lock (SdkGate)

            { return COrderManager.GetInstance().CancelPendingOrder(orderDesc); }

        }

        /// <summary>Stops receiving status updates for a single submitted order.</summary>
        public virtual void StopListeningForOrder(COrderDescription orderDesc)

        {
            lock (SdkGate)

            { COrderManager.GetInstance().StopListeningForOrder(orderDesc); }

        }
        /// <summary>
        /// Static, so the lock is shared across all RimageOrderManager instances.
        /// </summary>
        private static readonly object SdkGate = new object();
    }
}
