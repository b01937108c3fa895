namespace DcmBurner.Data;

/// <summary>The outcome of the recovery of the working database at start-up.</summary>
public enum GuardOutcome
{
    /// <summary>The database is intact and was opened as usual.</summary>
    Fine,

    /// <summary>The database was damaged; work goes on from the backup.</summary>
    Restored,

    /// <summary>The database is damaged and there is no backup: started from scratch.</summary>
    StartedEmpty
}
