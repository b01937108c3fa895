using System.Text;
using DcmBurner.Core.Media;

namespace DcmBurner.Core.Publishing;

/// <summary>
/// Shared scaffolding for the batching drivers. Owns the media check and the
/// assembly of the <c>KEY=value</c> lines, so concrete writers are just their
/// dialect: which tags exist, and what they are spelt.
/// </summary>
public abstract class JobWriterBase : IJobWriter
{
	public abstract PublisherKind Kind { get; }

	public abstract string OrderExtension { get; }

	public abstract IReadOnlySet<MediaType> SupportedMedia { get; }

	public abstract JobStatusFiles StatusFiles { get; }

	/// <summary>
	/// Writes the tags. The base class owns the envelope; the order of the calls
	/// is the order the lines appear in the file.
	/// </summary>
	protected abstract void Write(JobSpec spec, Action<string, string> line);

	/// <summary>
	/// Throws ArgumentNullException for a null spec and NotSupportedException for media outside
	/// SupportedMedia. The check runs before Write, so a rejected job never produces a partial
	/// file.
	/// </summary>
	public string Build(JobSpec spec)
	{
		ArgumentNullException.ThrowIfNull(spec);

		if (!SupportedMedia.Contains(spec.Media))
		{
			throw new NotSupportedException(
				$"{Kind} cannot write {spec.Media.DisplayName()} media.");
		}

		// CRLF line endings throughout.
		var sb = new StringBuilder();
		// Each call appends exactly one "KEY=value" line ending in CRLF. Values are written
		// verbatim, so a value that contains a line break would split the line.
		Write(spec, (key, value) => sb.Append(key).Append('=').Append(value).Append("\r\n"));
		return sb.ToString();
	}

	/// <summary>True for a CD job.</summary>
	protected static bool IsCd(MediaType m) => m is MediaType.CD;
}
