using DcmBurner.Core.Media;

namespace DcmBurner.Core.Publishing;

/// <summary>
/// The content of one print job, in the host's own terms. A writer turns
/// this into the driver's dialect.
/// </summary>
public sealed class JobSpec
{
	/// <summary>Job identifier.</summary>
	public required string JobId { get; init; }

	/// <summary>What the driver is to burn.</summary>
	public required MediaType Media { get; init; }

	/// <summary>Copies requested. Default is one.</summary>
	public int Copies { get; init; } = 1;

	/// <summary>Burn speed for the driver, or <c>0</c> to leave the driver to choose.</summary>
	public int BurnSpeed { get; init; }

	/// <summary>DATA tag / Rimage media folder.</summary>
	public required string DataFolder { get; init; }

	/// <summary>PrintLabel / LABEL tag.</summary>
	public required string LabelFile { get; init; }

	/// <summary>REPLACE_FIELD tag.</summary>
	public required string MergeFile { get; init; }

	/// <summary>Volume name / VOLUME_LABEL / VolumeName.</summary>
	public string VolumeLabel { get; init; } = "";

	/// <summary>PUBLISHER tag.</summary>
	public string Publisher { get; init; } = "";

	/// <summary>Request verification of each disc after it is written.</summary>
	public bool Verify { get; init; }

	/// <summary>Output stacker / OUT_STACKER.</summary>
	public string OutputStacker { get; init; } = "";

	/// <summary>BinID. <see langword="null"/> leaves the driver's own default bin.</summary>
	public int? BinId { get; init; }

	/// <summary>Data format written for a CD job.</summary>
	public string DataFormat { get; init; } = "JOLIET";

	/// <summary>Label template for Rimage-bridge label rendering.</summary>
	public string LabelTemplate { get; init; } = "";

	/// <summary>Rimage-bridge label render mode.</summary>
	public RimageLabelMode LabelMode { get; init; }

	/// <summary>Host print-field values for the Rimage bridge request.</summary>
	public IReadOnlyList<KeyValuePair<string, string>> LabelFields { get; init; } =
		Array.Empty<KeyValuePair<string, string>>();

	/// <summary>Source JobID carried into the Rimage bridge request.</summary>
	public string SourceJobId { get; init; } = "";

	/// <summary>Physical media number within this job, 1-based.</summary>
	public int MediaNumber { get; init; }

	/// <summary>Physical media count for this job.</summary>
	public int MediaCount { get; init; }
}
