namespace DcmBurner.Core.Publishing;

/// <summary>
/// How a Primera job stands, from the <c>&lt;id&gt;.PJL</c> file the Primera's job server keeps next to
/// the job's order:
/// <code>
/// [JobStatus]
/// JobState=1          2 once the batch of the job is over
/// State=5             10 once the job is over
/// BadDiscs=0          discs the robot rejected
/// Reasons=            why, in the publisher's words
/// Activity=Recording  what it is doing now
/// </code>
/// </summary>
public sealed record PrimeraJobStatus(int JobState, int State, int BadDiscs, string Reasons, string Activity)
{
    /// <summary>The job's status, or null when it has no readable .PJL (yet).</summary>
    public static PrimeraJobStatus? Read(string jobFolder, string sessionId)
    {
        var ini = jobFolder.Length == 0 ? null : PrimeraStatus.ReadIni(Path.Combine(jobFolder, sessionId + ".PJL"));
        if (ini is null)
            return null;

        return new PrimeraJobStatus(
            ini.GetInt("JobStatus", "JobState", 0),
            ini.GetInt("JobStatus", "State", 0),
            Math.Max(0, ini.GetInt("JobStatus", "BadDiscs", 0)),
            ini.Get("JobStatus", "Reasons").Trim(),
            ini.Get("JobStatus", "Activity").Trim());
    }
}
