using DcmBurner.Core.Config;

namespace DcmBurner.Core.Publishing;

/// <summary>
/// The Epson SX6 publisher's live state — ink tanks and stacker occupancy.
/// </summary>
/// <remarks>
/// The driver writes <c>&lt;job root&gt;\TDBStatus.txt</c>. Its
/// <c>[PUBLISHER1]</c> section holds the machine's own strings:
/// <code>
/// [PUBLISHER1]
/// STATUS=IDLE
/// NAME=TEAC EPSON SX6P-CDI            read-only: the publisher's own name
/// INFO1=STACKER FULL...               read-only: its message line
/// INK_C=87                            per-tank ink levels, 0-100
/// INK_LC=88
/// INK_LM=88
/// INK_M=88
/// INK_Y=88
/// INK_B=75
/// STACKER1=1                          occupied, or -1 when out of use
/// STACKER2=1
/// STACKER3=0
/// STACKER4=-1
/// </code>
/// <para>
/// Reading is forgiving: a tank level that is missing or unreadable reads as
/// <c>0</c>, and a stacker value that is missing or unreadable reads as
/// <c>0</c>. Levels are clamped to 0 – 100.
/// </para>
/// </remarks>
public sealed record EpsonStatus(
	string Unit,
	IReadOnlyList<(string Colour, int Level)> Ink,
	IReadOnlyList<int> Stackers,
	string Info)
{
	/// <summary>The number of <c>STACKERn</c> entries read.</summary>
	public const int StackerCount = 4;

	/// <summary>A <c>STACKERn</c> value meaning the bin is not in use.</summary>
	public const int NotInUse = -1;

	/// <summary>
	/// Ink tank colours in the order the status file lists them, paired with
	/// the key each one is stored under.
	/// </summary>
	public static readonly (string Colour, string Key)[] InkColours =
	{
		("C", "INK_C"),
		("LC", "INK_LC"),
		("LM", "INK_LM"),
		("M", "INK_M"),
		("Y", "INK_Y"),
		("K", "INK_B"),
	};

	/// <summary>The ink level threshold for a low tank.</summary>
	public const int LowInk = 10;

	/// <summary>
	/// Reads <c>TDBStatus.txt</c> from a job folder, or returns
	/// <see langword="null"/> when there is no usable status to report.
	/// </summary>
	/// <param name="jobFolder">The job's root folder <c>(&lt;root&gt;)</c>.</param>
	public static EpsonStatus? Read(string jobFolder)
	{
		// A blank folder name means there is no job root to look in, so there is no status to
		// report rather than an error.
		if (string.IsNullOrWhiteSpace(jobFolder))
		{
			return null;
		}

		var path = Path.Combine(jobFolder, "TDBStatus.txt");
		// There is no status file until the driver has written one, so a missing file returns null
		// instead of throwing.
		if (!File.Exists(path))
		{
			return null;
		}

		IniFile ini;
		try
		{
			ini = IniFile.Load(path);
		}
		catch (IOException)
		{
			// The driver may be rewriting this file; a read that loses the
			// race is a non-event, not a fault.
			return null;
		}
		catch (UnauthorizedAccessException)
		{
			// A file the driver holds locked or that denies access is treated the same as a lost
			// race: no status this time.
			return null;
		}

		// Levels follow InkColours order. A missing key reads as an empty string and then falls
		// back to 0. Values are clamped, so 130 reads as 100 and -5 reads as 0.
		var ink = InkColours
			.Select(c => (c.Colour, Math.Clamp(
				ToInt(ini.Get("PUBLISHER1", c.Key, ""), 0), 0, 100)))
			.ToList();

		// STACKER1 to STACKER4 are read in order, so list index 0 is STACKER1. These values are
		// not clamped, which keeps NotInUse (-1) distinct from 0.
		var stackers = Enumerable.Range(1, StackerCount)
			.Select(i => ToInt(ini.Get("PUBLISHER1", $"STACKER{i}", "0"), 0))
			.ToList();

		// NAME and INFO1 may both be empty. Only INFO1 is trimmed.
		return new EpsonStatus(
			Unit: ini.Get("PUBLISHER1", "NAME", ""),
			Ink: ink,
			Stackers: stackers,
			Info: ini.Get("PUBLISHER1", "INFO1", "").Trim());
	}

	/// <summary>
	/// Surrounding whitespace is ignored. Anything else that int.TryParse rejects, such as "",
	/// "n/a" or an overflowing value, yields the fallback.
	/// </summary>
	internal static int ToInt(string text, int fallback) =>
		int.TryParse(text.Trim(), out var n) ? n : fallback;
}
