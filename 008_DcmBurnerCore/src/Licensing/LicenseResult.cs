namespace DcmBurner.Core.Licensing;

public enum LicenseSource { None, Dongle, File, HardwareId }

public sealed record LicenseResult(LicenseStatus Status, string? Serial, int RegistrationDate)
{
    /// <summary>
    /// Every status other than Valid runs in demo mode.
    /// </summary>
    public bool IsDemo => Status != LicenseStatus.Valid;
    public LicenseSource Source { get; init; }
    public string? Customer { get; init; }
    public DateTime? ValidUntil { get; init; }
    /// Why a licence did not apply, if known.
    public string? Detail { get; init; }
}
