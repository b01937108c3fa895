using System.Security.Cryptography;
using DcmBurner.Core.Licensing;

namespace DcmBurner.Core.Tests;

public class LicenseTests
{
    [Fact]
    public void WithoutDongleOrLicenceFileTheProgramRunsAsDemo()
    {
        using var t = new TempDir();
        t.Paths.EnsureCreated();
        var r = LicenseChecker.Check(t.Paths, BuildInfo.UpgradeCutoff);
        Assert.Equal(LicenseStatus.NoDongle, r.Status);
        Assert.True(r.IsDemo);
        Assert.Equal(LicenseSource.None, r.Source);
    }

    [Fact]
    public void ALicenceFileNotSignedByTheMakerIsRefused()
    {
        using var t = new TempDir();
        t.Paths.EnsureCreated();
        // Signed with a key of the test's own: the program's public key does not verify it.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = LicenseFile.Create(new LicenseData { Customer = "Nobody", Lifetime = true, IssuedUtc = DateTime.UtcNow }, key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(t.Paths.LicenseFolder, LicenseFile.FileName), forged);

        var r = LicenseChecker.Check(t.Paths, BuildInfo.UpgradeCutoff);
        Assert.Equal(LicenseStatus.FileInvalid, r.Status);
        Assert.True(r.IsDemo);
        Assert.Contains("signature", r.Detail);
        Assert.Contains("signature", Assert.Throws<InvalidDataException>(() => LicenseFile.Read(forged)).Message);

        File.WriteAllText(Path.Combine(t.Paths.LicenseFolder, LicenseFile.FileName), "-----BEGIN DCMROUTER LICENSE-----\nAAAA\n");
        Assert.Equal(LicenseStatus.FileInvalid, LicenseChecker.Check(t.Paths, BuildInfo.UpgradeCutoff).Status);
    }

    [Fact]
    public void ADongleWithoutItsActivationStaysInDemo()
    {
        const string serial = "0A1B-2C3D-4E5F-6071-8293";
        Assert.Equal(LicenseStatus.NotActivated, LicenseEvaluator.Evaluate(new DongleInfo(serial, false), null, 20200101).Status);
        Assert.Equal(LicenseStatus.NotActivated,
            LicenseEvaluator.Evaluate(new DongleInfo(serial, false), ("0000-0000-0000-0000-0000", "20250101"), 20200101).Status);
        Assert.Equal(LicenseStatus.UpgradeRequired, LicenseEvaluator.Evaluate(new DongleInfo(null, true), null, 20200101).Status);
        Assert.Equal("", LicenseEvaluator.ActivationKeyFor("0A1B-2C3D"));
    }

    [Fact]
    public void TheUpgradeCutoffIsAYearBeforeTheBuildDate()
    {
        // The build stamps its date, so the cutoff follows the build rather than the fixed fallback.
        Assert.InRange(BuildInfo.Date, 20250101, int.Parse(DateTime.UtcNow.AddDays(1).ToString("yyyyMMdd")));
        Assert.Equal(BuildInfo.Cutoff(BuildInfo.Date), BuildInfo.UpgradeCutoff);
        Assert.Equal(20240315, BuildInfo.Cutoff(20250315));
        Assert.Equal(20230228, BuildInfo.Cutoff(20240229));
        Assert.Equal(20200111, BuildInfo.Cutoff(0));
    }
}
