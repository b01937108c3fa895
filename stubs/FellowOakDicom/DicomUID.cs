// Stands in for the fo-dicom library (namespace FellowOakDicom), which no registry serves here:
// written from its callers and the DICOM standard (PS3.6 annex A, registry of UIDs).
namespace FellowOakDicom;

/// <summary>A unique identifier.</summary>
public sealed class DicomUID
{
    internal DicomUID(string uid) => UID = uid;

    public string UID { get; }

    /// <summary>This library's Implementation Class UID (a 2.25 UUID-derived UID), in file meta information and associations.</summary>
    internal static readonly DicomUID ImplementationClassUID = new("2.25.18578140450079893409146325931505584348.1");
    internal const string ImplementationVersionName = "DCMBURNER";

    public static readonly DicomUID MediaStorageDirectoryStorage = new("1.2.840.10008.1.3.10");
    public static readonly DicomUID CTImageStorage = new("1.2.840.10008.5.1.4.1.1.2");

    public static DicomUID Parse(string uid) =>
        new(uid.Trim().TrimEnd('\0') is { Length: > 0 and <= 64 } s && s.All(c => c is '.' or (>= '0' and <= '9'))
            ? s : throw new DicomDataException($"Not a valid UID: '{uid}'."));
}

/// <summary>A transfer syntax: byte order, explicit or implicit VR, native or encapsulated pixel data.</summary>
public sealed class DicomTransferSyntax
{
    private DicomTransferSyntax(string uid, bool explicitVR, bool encapsulated)
    {
        UID = new DicomUID(uid);
        IsExplicitVR = explicitVR;
        IsEncapsulated = encapsulated;
    }

    public DicomUID UID { get; }
    public bool IsEncapsulated { get; }
    internal bool IsExplicitVR { get; }

    internal static readonly DicomTransferSyntax ImplicitVRLittleEndian = new("1.2.840.10008.1.2", false, false);
    public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new("1.2.840.10008.1.2.1", true, false);
    internal static readonly DicomTransferSyntax JPEGProcess1 = new("1.2.840.10008.1.2.4.50", true, true);
    internal static readonly DicomTransferSyntax JPEGProcess2_4 = new("1.2.840.10008.1.2.4.51", true, true);

    /// <summary>The syntax of a UID. Little endian syntaxes are read; deflate and big endian are not.
    /// Every other syntax (JPEG family, RLE, MPEG, ...) is Explicit VR Little Endian with
    /// encapsulated pixel data.</summary>
    internal static DicomTransferSyntax Lookup(string uid)
    {
        uid = uid.Trim().TrimEnd('\0');
        foreach (var known in new[] { ImplicitVRLittleEndian, ExplicitVRLittleEndian, JPEGProcess1, JPEGProcess2_4 })
            if (known.UID.UID == uid) return known;
        if (uid is "1.2.840.10008.1.2.1.99" or "1.2.840.10008.1.2.2")
            throw new DicomDataException($"Transfer syntax {uid} (deflated or big endian) is not supported.");
        return new DicomTransferSyntax(uid, true, true);
    }
}
