using System;
using System.Threading;

namespace MeltaFen.RimageBridge.Orders
{
    /// <summary>
    /// Generates unique job and order identifiers.
    /// </summary>
    public static class RimageIdGenerator
    {
        private static int _sequence;

        public static string NewJobId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// A unique order id: the supplied <paramref name="prefix"/> followed
        /// by the first 12 characters of the jobId, a compact UTC timestamp
        /// and a sequence number —
        /// <c>{prefix}-{jobId12}-{UTC HHmmssfff}-{seq}</c>.
        /// </summary>
        public static string NewOrderId(string prefix, string jobId)
        {
            // The counter is shared by all callers and is atomic, so two ids made in the same
            // millisecond still differ.
            int seq = Interlocked.Increment(ref _sequence);
            // A jobId of 12 characters or fewer is used whole; a null jobId throws.
            string shortId = jobId.Length > 12 ? jobId.Substring(0, 12) : jobId;
            // For example, prefix "IMG", job "3f2a9c...", 14:07:09.123, seq 5 gives
            // "IMG-3f2a9c...-140709123-5". The counter wraps to negative after int.MaxValue.
            return string.Format("{0}-{1}-{2:HHmmssfff}-{3}", prefix, shortId, DateTime.UtcNow, seq);
        }
    }
}
