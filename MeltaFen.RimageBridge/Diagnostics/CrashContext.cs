using MeltaFen.RimageBridge.Logging;

namespace MeltaFen.RimageBridge.Diagnostics
{
    /// <summary>
    /// The state an unexpected bridge exit is likeliest to come from: where
    /// bridge-side control flow was when the process died.
    /// </summary>
    public static class CrashContext
    {
        /// <summary>
        /// Each field is written without a lock, so one read of several fields can mix values from
        /// different moments.
        /// </summary>
        public static volatile string CurrentRunId;
        public static volatile string CurrentImageOrderId;
        public static volatile string CurrentProductionOrderId;
        public static volatile string LastState;
        public static volatile string LastStage;
        public static volatile string LastPercent;
        /// <summary>
        /// The run's logger, used when writing a crash dump.
        /// </summary>
        public static volatile ILogger ActiveLogger;
    }
}
