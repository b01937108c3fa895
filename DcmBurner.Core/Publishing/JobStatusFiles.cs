namespace DcmBurner.Core.Publishing;

/// <summary>
/// The extensions a driver uses to report on one job.
/// </summary>
/// <remarks>
/// A status file is addressed by the order file's name with the extension
/// swapped. <see cref="Paused"/> is <see langword="null"/> for a driver that
/// has no paused state file.
/// </remarks>
public sealed record JobStatusFiles(
	string Waiting,
	string Preprocessing,
	string InProcess,
	string Completed,
	string Error,
	string? Paused)
{
}
