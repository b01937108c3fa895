using DcmBurner.Core.Media;

namespace DcmBurner.Core.Publishing;

/// <summary>
/// Writes the Rimage bridge request JSON.
/// </summary>
/// <remarks>
/// The media folder, the source JobID, the label settings and the media number
/// and count are passed as plain request fields.
/// </remarks>
public sealed class RimageJobWriter : IJobWriter
{
	public PublisherKind Kind => PublisherKind.Rimage;

	public string OrderExtension => ".job.json";

	/// <summary>
	/// The media check is repeated here because this writer does not derive from JobWriterBase.
	/// </summary>
	public string Build(JobSpec spec)
	{
		ArgumentNullException.ThrowIfNull(spec);

		if (!SupportedMedia.Contains(spec.Media))
		{
			throw new NotSupportedException(
				$"{Kind} cannot write {spec.Media.DisplayName()} media.");
		}

		// Verify, BurnSpeed, BinId, OutputStacker, LabelFile and MergeFile are not carried into
		// the request.
		var request = new RimageJobRequest
		{
			JobId = spec.JobId,
			MediaFolder = spec.DataFolder,
			Media = spec.Media,
			Copies = spec.Copies,
			VolumeName = spec.VolumeLabel,
			LabelTemplate = spec.LabelTemplate,
			LabelMode = spec.LabelMode,
			LabelFields = spec.LabelFields,
			SourceJobId = spec.SourceJobId,
			MediaNumber = spec.MediaNumber,
			MediaCount = spec.MediaCount,
		};
		// The output is a JSON document rather than KEY=value lines, which is why OrderExtension
		// is ".job.json".
		return RimageBridgeClient.ToJson(request);
	}

	public IReadOnlySet<MediaType> SupportedMedia { get; } = new HashSet<MediaType>
	{
		MediaType.CD,
		MediaType.DVD,
	};

	public JobStatusFiles StatusFiles { get; } = new(
		Waiting: ".job.json",
		Preprocessing: ".x1",
		InProcess: ".x2",
		Completed: ".x3",
		Error: ".x4",
		Paused: null);
}
