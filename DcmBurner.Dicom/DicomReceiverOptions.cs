namespace DcmBurner.Dicom;

/// <summary>What the DICOM receiver needs from the receiver settings.</summary>
public sealed record DicomReceiverOptions(string AeTitle, int Port, bool RequireCalledAe, IReadOnlyList<string> AllowedCallingAe);
