using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DcmBurner.Core.Security;

namespace DcmBurner.Core.Tests;

public class TlsTests
{
    static X509Certificate2 Load(string folder, string name) =>
        X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(folder, name)).AsSpan());

    [Fact]
    public void TheCertificateIsMadeForTheNamesAndRenewedWhenTheyChange()
    {
        using var t = new TempDir();
        var folder = Path.Combine(t.Paths.SettingsFolder, "tls");
        string first;
        using (var tls = new TlsCertificates(folder, () => ["dcmburner.local", "127.0.0.1"]))
        {
            var c = tls.Current;
            first = c.Thumbprint;
            Assert.True(c.HasPrivateKey);
            Assert.True(TlsCertificates.Covers(c, "DCMBURNER.local"));
            Assert.Equal(Load(folder, "ca.crt.pem").Subject, c.Issuer);
            Assert.InRange((c.NotAfter - DateTime.Now).TotalDays, 795, 801);
            Assert.Equal(first, TlsCertificates.StoredThumbprint(folder));
            Assert.NotNull(tls.CaCertificateBytes());
            Assert.Null(tls.ExpiryNotice());
        }

        // Same names at the next start: the certificate stays.
        using (var tls = new TlsCertificates(folder, () => ["127.0.0.1", " dcmburner.local "]))
            Assert.Equal(first, tls.Thumbprint);

        using (var tls = new TlsCertificates(folder, () => ["dcmburner.local", "burner2.local"]))
        {
            Assert.NotEqual(first, tls.Thumbprint);
            Assert.True(TlsCertificates.Covers(tls.Current, "burner2.local"));
        }
    }

    [Fact]
    public void ACertificateNearItsEndOrOfAnEarlierAuthorityIsRenewed()
    {
        using var t = new TempDir();
        string[] names = ["dcmburner.local"];
        using (var tls = new TlsCertificates(t.Path, () => names))
            _ = tls.Current;

        // Replace the server certificate by one from the same authority that ends in ten days.
        using (var ca = X509Certificate2.CreateFromPemFile(Path.Combine(t.Path, "ca.crt.pem"), Path.Combine(t.Path, "ca.key.pem")))
        using (var key = RSA.Create(2048))
        {
            var req = new CertificateRequest("CN=dcmburner.local", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var old = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10), [1, 2, 3]);
            File.WriteAllText(Path.Combine(t.Path, "server.crt.pem"), old.ExportCertificatePem());
            File.WriteAllText(Path.Combine(t.Path, "server.key.pem"), key.ExportPkcs8PrivateKeyPem());
        }

        string thumbprint;
        using (var renewed = new TlsCertificates(t.Path, () => names))
        {
            Assert.True(renewed.Current.NotAfter > DateTime.Now.AddDays(700));
            thumbprint = renewed.Thumbprint;
            Assert.Equal(thumbprint, Load(t.Path, "server.crt.pem").Thumbprint);
        }

        // A broken authority is made again under the same name: the server certificate follows it.
        File.WriteAllText(Path.Combine(t.Path, "ca.key.pem"), "broken");
        using var remade = new TlsCertificates(t.Path, () => names);
        Assert.NotEqual(thumbprint, remade.Thumbprint);
    }

    [Fact]
    public void AnOwnCertificateIsTakenOnlyForTheRequestMadeHere()
    {
        using var t = new TempDir();
        using var tls = new TlsCertificates(t.Path, () => ["dcmburner.local"]);
        var csr = CertificateRequest.LoadSigningRequestPem(tls.CreateRequest(["dcmburner.local"]), HashAlgorithmName.SHA256,
            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        Assert.True(tls.HasPendingRequest);

        using var caKey = RSA.Create(2048);
        var caReq = new CertificateRequest("CN=Hospital CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

        // A certificate for another key is refused and the request stays.
        using var otherKey = RSA.Create(2048);
        using var other = new CertificateRequest("CN=dcmburner.local", otherKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(20), [4]);
        var file = Path.Combine(t.Path, "issued.crt");
        File.WriteAllText(file, other.ExportCertificatePem());
        Assert.Contains("does not belong", tls.ImportIssued(file, out _));
        Assert.True(tls.HasPendingRequest);

        using var issued = csr.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(20), [5]);
        File.WriteAllText(file, issued.ExportCertificatePem() + "\n" + ca.ExportCertificatePem());
        Assert.Null(tls.ImportIssued(file, out var warning));
        Assert.Null(warning);
        Assert.True(tls.IsOwn);
        Assert.False(tls.HasPendingRequest);
        Assert.Equal(issued.Thumbprint, tls.Thumbprint);
        Assert.Equal(ca.Thumbprint, Assert.Single(tls.Chain).Thumbprint);
        Assert.Contains("ends in", tls.ExpiryNotice());

        tls.UseAutomatic();
        Assert.False(tls.IsOwn);
        Assert.NotEqual(issued.Thumbprint, tls.Thumbprint);
    }
}
