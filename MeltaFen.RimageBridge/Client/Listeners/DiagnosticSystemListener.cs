using System;
using Rimage.Client.Api;
using Rimage.Client.Api.Exception;
using MeltaFen.RimageBridge.Logging;

namespace MeltaFen.RimageBridge.Client.Listeners
{
    /// <summary>
    /// Diagnostic ISystemListener that logs every Messaging Server/system event without
    /// taking destructive action. OnSystemException surfaces asynchronous aborts
    /// (e.g. disconnect) and is the hook used by <see cref="RimageConnectionManager"/>
    /// for reconnection.
    /// </summary>
    public sealed class DiagnosticSystemListener : ISystemListener
    {
        private readonly ILogger _log;

        /// <summary>
        /// Raised when the API reports an asynchronous exception (OnSystemException).
        /// The connection manager subscribes to this to reconnect.
        /// </summary>
        public event EventHandler<CSystemException> SystemExceptionRaised;

        public DiagnosticSystemListener(ILogger log)
        {
            _log = log;
        }

        /// <summary>
        /// Subscribers run on the API's callback thread; the connection manager starts its
        /// reconnect on the thread pool.
        /// </summary>
        public void OnSystemException(CSystemException e)
        {
            _log.Warn("[SystemListener] OnSystemException: " + e.Message);
            // Copying the delegate first avoids a race with unsubscription between the null check
            // and the call.
            var handler = SystemExceptionRaised;
            if (handler != null) { handler(this, e); }
        }

        public void OnClusterCreated(string cluster, int serverType)
        {
            _log.Info(string.Format("[SystemListener] OnClusterCreated: cluster={0}, serverType={1}",
                cluster, serverType));
        }

        public void OnClusterDeleted(string cluster, int serverType)
        {
            _log.Info(string.Format("[SystemListener] OnClusterDeleted: cluster={0}, serverType={1}",
                cluster, serverType));
        }
    }
}
