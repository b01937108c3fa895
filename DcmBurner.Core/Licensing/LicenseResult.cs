namespace DcmBurner.Core.Licensing;

public sealed record LicenseResult(LicenseStatus Status, string? Serial = null, int RegistrationDate = 0)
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
