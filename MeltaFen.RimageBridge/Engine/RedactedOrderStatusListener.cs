using System;
using MeltaFen.RimageBridge.Logging;
using MeltaFen.RimageBridge.Orders;
using Rimage.Client.Api;

namespace MeltaFen.RimageBridge.Engine
{
    /// <summary>
    /// Implements IOrderStatusListener.OnStatus(string xmlOrderStatus).
    /// The order status XML is parsed and the parsed RimageOrderStatus is forwarded to subscribers;
    /// XML that cannot be parsed is logged and dropped.
    /// </summary>
    public sealed class RedactedOrderStatusListener : IOrderStatusListener
    {
        private readonly string _jobId;
        private readonly ILogger _log;

        public RedactedOrderStatusListener(string jobId, ILogger log)
        {
            _jobId = jobId;
            _log = log;
        }

        public void OnStatus(string xmlOrderStatus)
        {
            RimageOrderStatus status;
            try
            {
                // A parse failure is logged as a warning and the status is dropped, so subscribers
                // never see a null or partial status.
                status = OrderStatusParser.Parse(xmlOrderStatus);
            }
            catch (Exception ex)
            {
                _log.Warn("JobId=" + _jobId + ": failed to parse order status XML: " + ex.Message);
                return;
            }

            _log.Info(string.Format("JobId={0}: [OrderStatus] {1}", _jobId, status));

            // Copying the delegate to a local first means a subscriber removed on another thread
            // between the null check and the call cannot cause a null invocation.
            EventHandler<RimageOrderStatus> handler = StatusReceived;
            if (handler == null)
            {
                return;
            }
            handler(this, status);
        }

        public event EventHandler<RimageOrderStatus> StatusReceived;
    }
}
