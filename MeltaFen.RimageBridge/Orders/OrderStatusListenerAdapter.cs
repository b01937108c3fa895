using System;
using Rimage.Client.Api;
using MeltaFen.RimageBridge.Diagnostics;
using MeltaFen.RimageBridge.Logging;

namespace MeltaFen.RimageBridge.Orders
{
    /// <summary>
    /// Receives every unsolicited order status message. This adapter only
    /// OBSERVES — parse, log, record the last state in CrashContext, raise an
    /// event — and NEVER throws back into the native caller.
    /// </summary>
    public sealed class OrderStatusListenerAdapter : IOrderStatusListener
    {
        private readonly ILogger _log;

        /// <summary>
        /// Fires with the PARSED status on every message this adapter
        /// observes. A subscriber that throws is contained here and logged.
        /// </summary>
        public event EventHandler<RimageOrderStatus> StatusReceived;

        public OrderStatusListenerAdapter(ILogger log)
        {
            _log = log;
        }

        /// <summary>
        /// This runs on the native API's callback, so every failure must be caught here.
        /// </summary>
        public void OnStatus(string xmlOrderStatus)
        {
            // Always log the RAW message first, independent of the
            // best-effort parse below.
            _log.Debug("[OrderStatus XML] " + xmlOrderStatus);
            RimageOrderStatus parsed;
            try
            {
                parsed = OrderStatusParser.Parse(xmlOrderStatus);
            }
            catch (Exception ex)
            {
                // Observation only — never throws back into the native caller.
                _log.Warn("Failed to parse order status XML: " + ex.Message);
                // An unparsable message updates neither CrashContext nor the subscribers; only the
                // raw log line records it.
                return;
            }
            _log.Info("[OrderStatus] " + parsed);
            CrashContext.LastState = parsed.State;
            CrashContext.LastStage = parsed.Stage;
            CrashContext.LastPercent = parsed.PercentCompleted;
            // Any kind other than Image, including a message with no recognized root where Kind
            // keeps its default, is handled as production.
            if (parsed.Kind == RimageOrderKind.Image)
                CrashContext.CurrentImageOrderId = parsed.OrderId;
            else
                CrashContext.CurrentProductionOrderId = parsed.OrderId;
            // A subscriber that throws is logged and swallowed, so one failing handler cannot
            // break the native callback.
            try { StatusReceived?.Invoke(this, parsed); }
            catch (Exception ex)
            {
                _log.Error("OrderStatus subscriber threw for OrderId=" + parsed.OrderId +
                           " State=" + parsed.State + " Stage=" + parsed.Stage + ": " + ex);
            }
        }
    }
}
