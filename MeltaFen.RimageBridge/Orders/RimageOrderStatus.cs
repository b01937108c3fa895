namespace MeltaFen.RimageBridge.Orders
{
    /// <summary>
    /// Parsed unsolicited order status message. The two kinds use
    /// DIFFERENT attribute names for the same concept:
    /// ImageOrderStatus Status@State|CurrentOperation|PercentCompleted;
    /// ProductionOrderStatus Status@State|Stage|PercentCompleted —
    /// the parser fills the shared Stage/CurrentOperation pair per kind.
    /// </summary>
    public sealed class RimageOrderStatus
    {
        public RimageOrderKind Kind { get; set; }
        public string RawXml { get; set; }
        public string ServerId { get; set; }
        public string OrderId { get; set; }
        public string ClientId { get; set; }
        public string State { get; set; }
        public string Stage { get; set; }
        public string CurrentOperation { get; set; }
        /// <summary>
        /// PercentCompleted is stored as the raw attribute text, not a number, and is null when the
        /// attribute is absent.
        /// </summary>
        public string PercentCompleted { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        // COMPLETED / CANCELLED / FAILED are terminal.
        public bool IsTerminal
        {
            // The comparison is exact and case-sensitive; any other state, including null, is not
            // terminal.
            get { return State == "COMPLETED" || State == "CANCELLED" || State == "FAILED"; }
        }

        public override string ToString()
        {
            return Kind == RimageOrderKind.Image
                ? "OrderId=" + OrderId + " State=" + State + " CurrentOperation=" + CurrentOperation +
                  " Percent=" + PercentCompleted + "% ErrorCode=" + ErrorCode + " ErrorMessage=" + ErrorMessage
                : "OrderId=" + OrderId + " State=" + State + " Stage=" + Stage +
                  " Percent=" + PercentCompleted + "% ErrorCode=" + ErrorCode + " ErrorMessage=" + ErrorMessage;
        }
    }
}
