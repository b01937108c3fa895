namespace MeltaFen.RimageBridge.Orders
{
    /// <summary>Which Rimage server a job runs on.</summary>
    public enum RimageOrderKind
    {
        /// <summary>Recorder / verifier / printer via the ImageServer.</summary>
        Image,

        /// <summary>Production device via the ProductionServer.</summary>
        Production
    }
}
