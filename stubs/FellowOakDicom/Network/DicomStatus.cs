// Stand-in for the fo-dicom library (FellowOakDicom), network side: DIMSE statuses (PS3.7 Annex C)
// and the association failures of PS3.8 (A-ASSOCIATE-RJ, A-ABORT), written from the standard.
namespace FellowOakDicom.Network;

public enum DicomState { Success, Cancel, Pending, Warning, Failure }

public sealed class DicomStatus : IEquatable<DicomStatus>
{
    public static readonly DicomStatus Success = new(0x0000, "Success");
    public static readonly DicomStatus Pending = new(0xFF00, "Pending");
    public static readonly DicomStatus ProcessingFailure = new(0x0110, "Processing failure");

    private static readonly Dictionary<ushort, string> Known = new()
    {
        [0xFF01] = "Pending", [0xFE00] = "Cancel", [0x0211] = "Unrecognized operation",
        [0xA700] = "Out of resources", [0xA701] = "Out of resources", [0xA702] = "Out of resources",
        [0xA801] = "Move destination unknown", [0xA900] = "Identifier does not match SOP class",
        [0xB000] = "Sub-operations completed with failures", [0xC000] = "Unable to process",
    };

    private DicomStatus(ushort code, string description)
    {
        Code = code;
        Description = description;
    }

    internal ushort Code { get; }
    private string Description { get; }

    public DicomState State => Code switch
    {
        0x0000 => DicomState.Success,
        0xFF00 or 0xFF01 => DicomState.Pending,
        0xFE00 => DicomState.Cancel,
        0x0001 or 0x0107 or 0x0116 or >= 0xB000 and <= 0xBFFF => DicomState.Warning,
        _ => DicomState.Failure,
    };

    internal static DicomStatus Of(ushort code) =>
        code == 0 ? Success : code == 0xFF00 ? Pending : code == 0x0110 ? ProcessingFailure
            : new DicomStatus(code, Known.GetValueOrDefault(code) ?? "");

    /// <summary>Same code; the two pending codes of PS3.4 count as one.</summary>
    public bool Equals(DicomStatus? other) =>
        other is not null && (Code == other.Code || State == DicomState.Pending && other.State == DicomState.Pending);

    public override bool Equals(object? obj) => Equals(obj as DicomStatus);
    public override int GetHashCode() => State == DicomState.Pending ? -1 : Code;
    public static bool operator ==(DicomStatus? a, DicomStatus? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(DicomStatus? a, DicomStatus? b) => !(a == b);

    public override string ToString() =>
        $"{(Description.Length > 0 ? Description : State.ToString())} [{Code:X4}]";
}

public enum DicomRejectReason
{
    NoReasonGiven, ApplicationContextNotSupported, CallingAENotRecognized, CalledAENotRecognized,
    ProtocolVersionNotSupported, TemporaryCongestion, LocalLimitExceeded,
}

public enum DicomAbortReason
{
    NotSpecified = 0, UnrecognizedPdu = 1, UnexpectedPdu = 2, UnrecognizedPduParameter = 4,
    UnexpectedPduParameter = 5, InvalidPduParameter = 6,
}

public sealed class DicomAssociationRejectedException : Exception
{
    internal DicomAssociationRejectedException(byte result, byte source, byte reason)
        : base($"Association rejected ({(result == 1 ? "permanent" : "transient")}, source {source}, reason {reason})")
    {
        RejectReason = (source, reason) switch
        {
            (1, 2) => DicomRejectReason.ApplicationContextNotSupported,
            (1, 3) => DicomRejectReason.CallingAENotRecognized,
            (1, 7) => DicomRejectReason.CalledAENotRecognized,
            (2, 2) => DicomRejectReason.ProtocolVersionNotSupported,
            (3, 1) => DicomRejectReason.TemporaryCongestion,
            (3, 2) => DicomRejectReason.LocalLimitExceeded,
            _ => DicomRejectReason.NoReasonGiven,
        };
    }

    public DicomRejectReason RejectReason { get; }
}

public sealed class DicomAssociationAbortedException : Exception
{
    internal DicomAssociationAbortedException(byte source, byte reason)
        : base($"Association aborted by the {(source == 2 ? "service provider" : "service user")}")
    {
        AbortReason = source == 2 ? (DicomAbortReason)reason : DicomAbortReason.NotSpecified;
    }

    public DicomAbortReason AbortReason { get; }
}
