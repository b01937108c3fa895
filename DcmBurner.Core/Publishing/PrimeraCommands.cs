namespace DcmBurner.Core.Publishing;

/// <summary>
/// Commands to the Primera publisher. Each is a small file <c>&lt;command&gt;.CMD</c> in the job
/// folder, which the Primera's job server takes and deletes once it has carried the command out.
/// </summary>
public static class PrimeraCommands
{
    /// <summary>Has the robot count the discs in its bins.</summary>
    public static bool CheckDiscBin(string jobFolder) => Send(jobFolder, "CheckDiscBin");

    /// <summary>Has the printer clean its ink cartridges.</summary>
    public static bool CleanCartridges(string jobFolder) => Send(jobFolder, "CleanCartridges");

    /// <summary>Has the printer align its cartridges (what error 22 asks for).</summary>
    public static bool AlignPrinter(string jobFolder) => Send(jobFolder, "AlignPrinter");

    /// <summary>False when the same command is still waiting for the publisher.</summary>
    private static bool Send(string jobFolder, string command)
    {
        if (string.IsNullOrWhiteSpace(jobFolder) || !Path.IsPathFullyQualified(jobFolder))
            throw new IOException("The job folder must be a full path.");
        var file = Path.Combine(jobFolder, command + ".CMD");
        if (File.Exists(file))
            return false;
        Directory.CreateDirectory(jobFolder);
        File.WriteAllText(file, command + "=YES\r\n");
        return true;
    }
}
