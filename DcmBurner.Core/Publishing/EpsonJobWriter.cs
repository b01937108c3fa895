using DcmBurner.Core.Media;

namespace DcmBurner.Core.Publishing;

/// <summary>
/// Writes a TEAC/Epson SX6 <c>.JDF</c> order file.
/// </summary>
/// <remarks>
/// The PUBLISHER tag falls back to a fixed text when the job names none, and
/// VOLUME_LABEL is left out when the job has no volume label.
/// </remarks>
public sealed class EpsonJobWriter : JobWriterBase
{
	public override PublisherKind Kind => PublisherKind.Epson;

	public override string OrderExtension => ".JDF";

	protected override void Write(JobSpec s, Action<string, string> line)
	{
		line("JOB_ID", s.JobId);
		// The PUBLISHER tag is always present. An empty Publisher is replaced by the fixed text
		// rather than written as blank.
		line("PUBLISHER", s.Publisher.Length > 0 ? s.Publisher : "No Publisher Found");
		line("COPIES", s.Copies.ToString());
		line("DISC_TYPE", s.Media.DisplayName());

		// The job's data format for a CD, UDF for anything else.
		line("FORMAT", IsCd(s.Media) ? s.DataFormat : "UDF102");

		// Written even when OutputStacker is empty, giving "OUT_STACKER=".
		line("OUT_STACKER", s.OutputStacker); // top | bottom | either

		if (s.Verify)
		{
			line("COMPARE", "YES");
		}

		// Unlike AllPro and Primera, an empty volume label drops the tag entirely.
		if (s.VolumeLabel.Length > 0)
		{
			line("VOLUME_LABEL", s.VolumeLabel);
		}

		line("DATA", s.DataFolder);

		line("LABEL", s.LabelFile);

		line("REPLACE_FIELD", s.MergeFile);
	}

	// Every media type.
	public override IReadOnlySet<MediaType> SupportedMedia { get; } =
		new HashSet<MediaType>(Enum.GetValues<MediaType>());

	/// <summary>
	/// Each status extension replaces OrderExtension on the order file's name. Waiting equals the
	/// order extension itself.
	/// </summary>
	public override JobStatusFiles StatusFiles { get; } = new(
		Waiting: ".JDF",
		Preprocessing: ".RJD",
		InProcess: ".INP",
		Completed: ".DON",
		Error: ".ERR",
		Paused: ".STP");
}
