using Rimage.Client.Api;
using Rimage.Client.Api.Exception;
using MeltaFen.RimageBridge.Logging;

namespace MeltaFen.RimageBridge.Client.Listeners
{
    /// <summary>
    /// Diagnostic IOrderStatusListener for per-order status updates.
    ///
    /// Logs every OnStatus(string xmlOrderStatus) message it receives.
    /// </summary>
    public sealed class DiagnosticOrderStatusListener : IOrderStatusListener
    {
        private readonly ILogger _log;

        public DiagnosticOrderStatusListener(ILogger log)
        {
            _log = log;
        }

        /// <summary>
        /// Logs only and never changes order state.
        /// </summary>
        public void OnStatus(string xmlOrderStatus)
        {
            _log.Info("[OrderStatus] OnStatus: " + xmlOrderStatus);
        }
    }
}
