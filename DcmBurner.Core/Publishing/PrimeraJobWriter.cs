using DcmBurner.Core.Media;

namespace DcmBurner.Core.Publishing;

/// <summary>
/// Writes a Primera Bravo XR <c>.JRQ</c> order file.
/// </summary>
/// <remarks>
/// The tag set differs from the Epson's: there is no PUBLISHER or
/// REPLACE_FIELD tag, and the disc type and data image type are written
/// as separate tags.
/// </remarks>
public sealed class PrimeraJobWriter : JobWriterBase
{
	public override PublisherKind Kind => PublisherKind.Primera;

	public override string OrderExtension => ".JRQ";

	protected override void Write(JobSpec s, Action<string, string> line)
	{
		line("JOBID", s.JobId);
		line("COPIES", s.Copies.ToString());

		// Always written, so finalised media is explicit.
		line("CloseDisc", "YES");

		// Only when a speed was chosen; 0 leaves the driver's own default in force.
		if (s.BurnSpeed != 0)
		{
			line("BurnSpeed", s.BurnSpeed.ToString());
		}

		// The job's data format is written only for a CD job; anything else is UDF.
		if (IsCd(s.Media))
		{
			// DISCTYPE is binary here: CD, or DVDR for every other supported medium. This is why
			// SupportedMedia stops at CD and DVD.
			line("DISCTYPE", "CD");
			line("DataImageType", s.DataFormat);
		}
		else
		{
			line("DISCTYPE", "DVDR");
			line("DataImageType", "UDF");
		}

		// A null BinId omits the tag so that the driver's own default bin is used. Bin 0 is still
		// written.
		if (s.BinId is { } bin)
		{
			line("BinID", bin.ToString());
		}

		if (s.Verify)
		{
			line("VerifyDisc", "YES");
		}

		// Always written, even when empty.
		line("VolumeName", s.VolumeLabel);

		line("DATA", s.DataFolder);

		line("PrintLabel", s.LabelFile);
	}

	public override IReadOnlySet<MediaType> SupportedMedia { get; } = new HashSet<MediaType>
	{
		MediaType.CD,
		MediaType.DVD,
	};

	/// <summary>
	/// There is no paused state for this driver, so Paused is null.
	/// </summary>
	public override JobStatusFiles StatusFiles { get; } = new(
		Waiting: ".JRQ",
		Preprocessing: ".QRJ",
		InProcess: ".INP",
		Completed: ".DON",
		Error: ".ERR",
		Paused: null);
}
