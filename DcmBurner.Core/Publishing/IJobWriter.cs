/*
 * Contract for a publisher's job writer, which builds order text from a JobSpec and declares its
 * supported media.
 */
using DcmBurner.Core.Media;

namespace DcmBurner.Core.Publishing;

public interface IJobWriter
{
    PublisherKind Kind { get; }
    string OrderExtension { get; }
    IReadOnlySet<MediaType> SupportedMedia { get; }
    string Build(JobSpec spec);
    JobStatusFiles StatusFiles { get; }
}
