using System.IO;

namespace MeltaFen.RimageBridge.Queue
{
    /// <summary>
    /// Durable cancel-request marker: a cancel file on disk for a job is the shared contract that
    /// asks the bridge to cancel that job.
    /// </summary>
    public static class CancelRequests
    {
        /// <summary>Reports whether a cancel request marker exists for the job and deletes it; true
        /// means "the caller must cancel this job now".</summary>
        public static bool TryConsume(QueuePaths paths, string jobId)
        {
            string marker = paths.CancelFile(jobId);
            // A marker removed between this check and the delete still returns true below.
            if (!File.Exists(marker))
            {
                return false;
            }

            try
            {
                // Deleting the marker consumes the request, so a later call for the same job
                // returns false.
                File.Delete(marker);
            }
            catch (IOException)
            {
                // Ignored - the caller still reacts to the cancel request, even if the marker can't
                // be removed.
            }

            return true;
        }
    }
}
