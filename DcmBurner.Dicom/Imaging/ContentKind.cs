namespace DcmBurner.Dicom.Imaging;

/// <summary>What a stored object holds, as <see cref="DocumentReader.Classify" /> judges it.</summary>
public enum ContentKind
{
    Pdf,
    Report,
    Presentation,
    Video,
    Image,
}
