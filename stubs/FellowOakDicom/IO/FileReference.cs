// Stands in for the fo-dicom library (namespace FellowOakDicom.IO), which no registry serves here:
// written from its callers.
namespace FellowOakDicom.IO;

/// <summary>A file on disk that a <see cref="DicomFile"/> was read from.</summary>
public interface IFileReference
{
    /// <summary>The full path.</summary>
    string Name { get; }
}

internal sealed class FileReference(string name) : IFileReference
{
    public string Name => name;
}
