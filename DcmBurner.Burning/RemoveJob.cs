namespace DcmBurner.Burning;

/// <summary>What to do with a job whose disc has been discarded.</summary>
public sealed record RemoveJobResult(RemoveJobOutcome Outcome)
{
    /// <summary>True when the job is gone from the database.</summary>
    public bool Gone => Outcome is RemoveJobOutcome.Removed or RemoveJobOutcome.RemovedFilesKept;
}

/// <summary>A time limited trial.</summary>
public sealed record DemoMode(DateTime ExpiresUtc, string PatientName = "DCMburner^Demo")
{
    /// <summary>Length of one trial — one hour.</summary>
    public static readonly TimeSpan Duration = TimeSpan.FromHours(1);

    /// <summary>Time left, zero when the trial has lapsed.</summary>
    public TimeSpan Remaining(DateTime nowUtc)
        => ExpiresUtc > nowUtc ? ExpiresUtc - nowUtc : TimeSpan.Zero;
}
