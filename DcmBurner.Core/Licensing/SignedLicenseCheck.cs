/*
 * Records passed to the evaluator: the dongle's state, and a signed licence's parsed data or its
 * read error.
 */
namespace DcmBurner.Core.Licensing;

public sealed record DongleInfo(string? Serial, bool NeedsUpgrade)
{
    public static DongleInfo None { get; } = new(null, false);
    public bool Present => !string.IsNullOrEmpty(Serial) || NeedsUpgrade;
}

public sealed record SignedLicenseCheck(LicenseData? Data, string? Error);
