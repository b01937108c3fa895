/*
 * Lists the outcomes a license check can report and where a license was found.
 */
namespace DcmBurner.Core.Licensing;

public enum LicenseStatus
{
    NoDongle, UpgradeRequired, NotActivated, ActivationExpired, Valid,
    FileInvalid, FileWrongComputer, FileExpired, FileDoesNotCoverVersion
}
public enum LicenseSource { None, UsbKey, FileOnUsbKey, FileOnComputer }
