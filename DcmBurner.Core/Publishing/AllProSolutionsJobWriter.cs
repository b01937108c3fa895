using DcmBurner.Core.Media;

namespace DcmBurner.Core.Publishing;

/// <summary>
/// Writes an AllPro Solutions <c>.JDF</c> order file.
/// </summary>
/// <remarks>
/// Narrower than the Epson: there is no PUBLISHER or OUT_STACKER tag.
/// </remarks>
public sealed class AllProSolutionsJobWriter : JobWriterBase
{
	public override PublisherKind Kind => PublisherKind.AllProSolutions;

	public override string OrderExtension => ".JDF";

	protected override void Write(JobSpec s, Action<string, string> line)
	{
		line("JOB_ID", s.JobId);
		line("COPIES", s.Copies.ToString());
		line("DISC_TYPE", s.Media.DisplayName());
		// Unlike the Epson writer, FORMAT takes DataFormat for every medium, so a DVD job gets the
		// CD default of JOLIET unless the job sets it.
		line("FORMAT", s.DataFormat);

		if (s.Verify)
		{
			line("COMPARE", "YES");
		}

		// Always written, even when empty, unlike the Epson writer.
		line("VOLUME_LABEL", s.VolumeLabel);

		line("DATA", s.DataFolder);

		line("LABEL", s.LabelFile);

		line("REPLACE_FIELD", s.MergeFile);
	}

	public override IReadOnlySet<MediaType> SupportedMedia { get; } = new HashSet<MediaType>
	{
		MediaType.CD,
		MediaType.DVD,
	};

	public override JobStatusFiles StatusFiles { get; } = new(
		Waiting: ".JDF",
		Preprocessing: ".RJD",
		InProcess: ".INP",
		Completed: ".DON",
		Error: ".ERR",
		Paused: ".STP");
}
