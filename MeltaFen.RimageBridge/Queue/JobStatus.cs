/*
 * Holds one bridge job's progress together with the ids and states of its image and production
 * orders, as a plain settable record. It has no logic, so each value is whatever its writer
 * assigns.
 */
namespace MeltaFen.RimageBridge.Queue
{
    /// <summary>
    /// Status record of one bridge job, including the state of its image and
    /// production orders.
    /// </summary>
    public sealed class JobStatus
    {
        public string JobId { get; set; }
        public string SourceJobId { get; set; }
        public int MediaNumber { get; set; }
        public int MediaCount { get; set; }
        public string State { get; set; }
        /// <summary>
        /// An int here, while RimageOrderStatus keeps PercentCompleted as the raw attribute string,
        /// so copying between them needs a parse.
        /// </summary>
        public int PercentCompleted { get; set; }
        public string Message { get; set; }
        public string RimageImageOrderId { get; set; }
        public string RimageImageOrderState { get; set; }
        public string RimageProductionOrderId { get; set; }
        public string RimageProductionOrderState { get; set; }
        public string RimageStage { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string Attention { get; set; }
        public string OutputImagePath { get; set; }
        public string MediaType { get; set; }
        public int Copies { get; set; }
        public string LabelMode { get; set; }
        public string LabelMergeFilePath { get; set; }
        /// <summary>
        /// Times are strings. DurableJobRecord's fields of the same names use the "yyyy-MM-dd
        /// HH:mm:ss" UTC form that DurableOrderStore.UtcNowStamp produces.
        /// </summary>
        public string SubmittedAtUtc { get; set; }
        public string UpdatedAtUtc { get; set; }
        public string CompletedAtUtc { get; set; }
        public string CancelRequestedAtUtc { get; set; }
        public string ClientId { get; set; }
        public string ImageTargetCluster { get; set; }
        public string ProductionTargetCluster { get; set; }
    }
}
