namespace MeltaFen.RimageBridge.Logging
{
    /// <summary>
    /// Minimal logging abstraction used by the bridge.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Implementations are called from API callback and thread-pool threads as well as the
        /// caller's thread.
        /// </summary>
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }
}
