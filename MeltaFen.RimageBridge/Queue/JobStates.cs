/*
 * Defines the job-state names as string constants, plus a check for whether a state is final.
 */
namespace MeltaFen.RimageBridge.Queue
{
    public static class JobStates
    {
        public const string Queued = "QUEUED";
        public const string Preparing = "PREPARING";
        public const string Imaging = "IMAGING";
        public const string ImageCompleted = "IMAGE_COMPLETED";
        public const string Waiting = "WAITING";
        public const string Recording = "RECORDING";
        public const string Printing = "PRINTING";
        public const string Completed = "COMPLETED";
        public const string CancelRequested = "CANCEL_REQUESTED";
        public const string Cancelled = "CANCELLED";
        public const string Failed = "FAILED";

        /// <summary>
        /// The match is exact and case-sensitive, so only the three constants count;
        /// CancelRequested, every in-progress state and null all return false.
        /// </summary>
        public static bool IsTerminal(string state)
        {
            return state == Completed || state == Cancelled || state == Failed;
        }
    }
}
