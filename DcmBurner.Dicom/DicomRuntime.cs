using System.Text;

namespace DcmBurner.Dicom;

/// <summary>One-time set-up before any DICOM file is read.</summary>
public static class DicomRuntime
{
    private static int _done;

    /// <summary>Registers the legacy code pages that DICOM character sets name (ISO_IR 100 and
    /// the like); later calls do nothing.</summary>
    public static void EnsureInitialised()
    {
        if (Interlocked.Exchange(ref _done, 1) == 1) return;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
}
