using System.Formats.Asn1;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DcmBurner.Core.Localization;

namespace DcmBurner.Core.Security;

/// <summary>
/// The secure connection of the web pages: a certificate authority made on this
/// computer, and a server certificate signed by that authority for the names and
/// addresses of this computer, or the customer's own certificate issued for a
/// request made here.
///
/// The files stay in the given folder. The authority is made for ten years, the
/// server certificate for 800 days; the server certificate is made again when one
/// of its names changes, when its authority changes or when less than thirty days
/// of life are left, so renewal happens by itself.
/// </summary>
public sealed class TlsCertificates : IDisposable
{
    static readonly TimeSpan NamesCheckInterval = TimeSpan.FromMinutes(5);
    const int ServerDays = 800;             // browsers accept less than 398, own authority
    const int MaxTotalDays = 825;           // more than this would not be accepted by browsers
    const int RenewDaysBefore = 30;

    readonly string _folder;
    readonly Func<IReadOnlyList<string>> _names;
    readonly object _lock = new();
    X509Certificate2? _server;
    X509Certificate2Collection _chain = new();
    DateTime _checked = DateTime.MinValue;

    public TlsCertificates(string folder, Func<IReadOnlyList<string>>? names = null)
    {
        _folder = folder;
        _names = names;
    }

    string FileIn(string name) => System.IO.Path.Combine(_folder, name);
    string CaCert => FileIn("ca.crt.pem");
    string CaKey => FileIn("ca.key.pem");
    string ServerCert => FileIn("server.crt.pem");
    string ServerKey => FileIn("server.key.pem");
    string ServerNames => FileIn("server.names.txt");
    string OwnCert => FileIn("own.crt.pem");
    string OwnKey => FileIn("own.key.pem");

    /// <summary>Whether the connection uses your own certificate.</summary>
    public bool IsOwn => File.Exists(OwnCert) && File.Exists(OwnKey);

    /// <summary>The certificate the web pages use now, renewed when due.</summary>
    public X509Certificate2 Current
    {
        get
        {
            lock (_lock)
            {
                // The names and expiry dates are looked at again at most every five minutes; in
                // between, the cached certificate is returned without touching the disk.
                if (_server != null && DateTime.UtcNow - _checked < NamesCheckInterval)
                    return _server;
                _checked = DateTime.UtcNow;

                // Own certificate first: while both own files exist, the automatic certificate is
                // neither checked nor renewed.
                var wanted = IsOwn ? OwnThumbprint() : EnsureAutomatic();
                // The certificate is reloaded only when the thumbprint on disk differs from the
                // cached one, so a renewed or newly imported file takes over at the next check.
                if (_server == null || !string.Equals(_server.Thumbprint, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    _server?.Dispose();
                    // Loading also replaces _chain: empty for the automatic certificate, the
                    // certificates after the first one for an own certificate.
                    _server = IsOwn ? LoadOwn() : LoadFromFiles(ServerCert, ServerKey);
                }
                return _server;
            }
        }
    }

    /// <summary>The rest of the certificate path, sent along with the certificate itself.</summary>
    public X509Certificate2Collection Chain
    {
        get
        {
            // Reading Current refreshes _chain as a side effect, so the chain always belongs to
            // the certificate just returned.
            _ = Current; // makes sure the chain of the current certificate is loaded
            return _chain;
        }
    }

    /// <summary>The thumbprint of the certificate the web pages use now.</summary>
    public string Thumbprint => Current.Thumbprint;

    /// <summary>The thumbprint of the certificate on disk, if there is one — available before anyone asks for the server certificate.</summary>
    public static string? StoredThumbprint(string folder)
    {
        try
        {
            var own = System.IO.Path.Combine(folder, "own.crt.pem");
            var path = File.Exists(own) ? own : System.IO.Path.Combine(folder, "server.crt.pem");
            return File.Exists(path)
                ? X509Certificate2.CreateFromPem(File.ReadAllText(path).AsSpan()).Thumbprint
                : null;
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------------
    // automatic: a local authority and a certificate made by it
    // ---------------------------------------------------------------------

    string EnsureAutomatic()
    {
        Directory.CreateDirectory(_folder);
        using var authority = LoadOrMakeAuthority();
        var names = WantedNames();

        if (File.Exists(ServerCert) && File.Exists(ServerKey))
        {
            try
            {
                using var existing = X509Certificate2.CreateFromPem(File.ReadAllText(ServerCert).AsSpan());
                // The saved names are compared as one "|"-joined string, so they must be written
                // in the same sorted, trimmed form that WantedNames returns.
                var sameNames = File.Exists(ServerNames)
                                && File.ReadAllText(ServerNames).Trim() == string.Join("|", names);
                // A remade authority keeps the same subject but has a new key, so the authority
                // key identifier the certificate names must also be the one of the current key.
                var signedByCurrentAuthority = existing.Issuer == authority.Subject
                    && existing.Extensions["2.5.29.35"]?.RawData.AsSpan().SequenceEqual(AuthorityKeyIdentifier(authority).RawData) == true;
                // Healthy means more than 30 days left, already valid, at most 825 days in all,
                // and carrying an authority key identifier; one failing test is enough to make a
                // new certificate.
                var healthy = existing.NotAfter.ToUniversalTime() > DateTime.UtcNow.AddDays(RenewDaysBefore)
                              && existing.NotBefore.ToUniversalTime() < DateTime.UtcNow
                              && existing.NotAfter - existing.NotBefore is var span
                              && span.TotalDays <= MaxTotalDays
                              && existing.Extensions["2.5.29.35"] != null; // it names its authority — the browser must recognise it
                if (sameNames && signedByCurrentAuthority && healthy)
                    return existing.Thumbprint;
            }
            catch (Exception ex) when (ex is CryptographicException or IOException)
            {
                // broken file: make it again
            }
        }

        // The files are only written after the new certificate exists, so a failure here leaves
        // the previous files in place.
        using var made = MakeServerCertificate(authority, names);
        File.WriteAllText(ServerCert, made.ExportCertificatePem());
        File.WriteAllText(ServerKey, made.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(ServerNames, string.Join("|", names));
        return made.Thumbprint;
    }

    X509Certificate2 LoadFromFiles(string certFile, string keyFile)
    {
        _chain = new X509Certificate2Collection();
        using var leaf = X509Certificate2.CreateFromPemFile(certFile, keyFile);
        // The PEM-loaded certificate is round-tripped through PFX bytes so the result owns its key
        // as an exportable copy; the using disposes the PEM instance right after.
        return new X509Certificate2(leaf.Export(X509ContentType.Pfx), (string?)null, X509KeyStorageFlags.Exportable);
    }

    // --- the authority ---------------------------------------------------

    X509Certificate2 LoadOrMakeAuthority()
    {
        if (File.Exists(CaCert) && File.Exists(CaKey))
        {
            try
            {
                // Not disposed when returned: the caller owns the authority and releases it
                // through its using.
                var existing = X509Certificate2.CreateFromPemFile(CaCert, CaKey);
                // An authority with 30 days or less left is made again, and the server certificate
                // follows because the key it names as its authority no longer matches.
                if (existing.NotAfter.ToUniversalTime() > DateTime.UtcNow.AddDays(RenewDaysBefore))
                    return existing;
                existing.Dispose();
            }
            catch (Exception ex) when (ex is CryptographicException or IOException)
            {
                // broken file: make a new authority
            }
        }

        using var key = RSA.Create(3072);
        var request = new CertificateRequest(
            "CN=DCMburner local authority (" + Environment.MachineName + "), O=evdenex",
            key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Certificate authority with path length 0: it may sign server certificates but no further
        // authorities.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // Backdated one day so that clocks running a little behind still accept it; the same is
        // done for the server certificate.
        using var authority = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));

        File.WriteAllText(CaCert, authority.ExportCertificatePem());
        File.WriteAllText(CaKey, key.ExportPkcs8PrivateKeyPem());
        // Read back from the files so the returned certificate carries the key as written to disk.
        return X509Certificate2.CreateFromPemFile(CaCert, CaKey);
    }

    // --- the web pages' server certificate --------------------------------

    static X509Certificate2 MakeServerCertificate(X509Certificate2 ca, IReadOnlyList<string> names)
    {
        using var key = RSA.Create(2048);
        // The common name is the first name that is neither an address nor "localhost", or else
        // the computer name; browsers look only at the alternative names.
        var subject = names.FirstOrDefault(n => !IPAddress.TryParse(n, out _) &&
                                                !n.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                      ?? Environment.MachineName;

        var request = new CertificateRequest($"CN={subject}, O=evdenex DCMburner", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var n in names)
        {
            if (IPAddress.TryParse(n, out var ip)) san.AddIpAddress(ip);
            else san.AddDnsName(n);
        }
        request.CertificateExtensions.Add(san.Build(false));
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false)); // server authentication
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // The authority key identifier is built by hand from the authority's subject key
        // identifier; the health check above looks for this extension.
        request.CertificateExtensions.Add(AuthorityKeyIdentifier(ca));

        var serial = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the 16 random bytes a positive DER integer; a set top bit
        // would read as a negative serial number.
        serial[0] &= 0x7F;

        using var certificate = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1),
                                               DateTimeOffset.UtcNow.AddDays(ServerDays), serial);
        return certificate.CopyWithPrivateKey(key);
    }

    static X509Extension AuthorityKeyIdentifier(X509Certificate2 ca)
    {
        // [0] the key identifier of the authority that signed this
        var keyId = ca.Extensions.OfType<X509SubjectKeyIdentifierExtension>().First().SubjectKeyIdentifierBytes;
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
            writer.WriteOctetString(keyId.Span, new Asn1Tag(TagClass.ContextSpecific, 0));
        return new X509Extension(new Oid("2.5.29.35"), writer.Encode(), false);
    }

    // ---------------------------------------------------------------------
    // the names the certificate has to answer for
    // ---------------------------------------------------------------------

    /// <summary>
    /// Every name or address the certificate has to answer for, trimmed, without
    /// empty ones or duplicates, in order: the names given to the constructor, or
    /// else the names and addresses of this computer.
    /// </summary>
    public IReadOnlyList<string> WantedNames()
    {
        var names = _names?.Invoke() ?? DefaultNames();
        // Sorting makes the "|"-joined list stable across calls, so the same set of names never
        // causes a renewal on its own.
        return names.Select(n => n.Trim())
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The computer name, "localhost", the loopback addresses, whatever DNS calls the computer and the IPv4 addresses of its active network connections.</summary>
    public static IReadOnlyList<string> DefaultNames()
    {
        // The four fixed names are listed first, so they are present even when DNS or the network
        // query fails.
        var names = new List<string> { Environment.MachineName, "localhost", "127.0.0.1", "::1" };
        try
        {
            var entry = Dns.GetHostEntry(Environment.MachineName);
            if (!string.IsNullOrWhiteSpace(entry.HostName)) names.Add(entry.HostName);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        { }
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.OperationalStatus == OperationalStatus.Up
                                     && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                foreach (var address in nic.GetIPProperties().UnicastAddresses
                             .Select(u => u.Address)
                             .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                                         && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal)))
                    names.Add(address.ToString());
        }
        catch (NetworkInformationException)
        { }
        return names;
    }

    string OwnThumbprint()
    {
        var collection = new X509Certificate2Collection();
        collection.ImportFromPemFile(OwnCert);
        // The first PEM block in the file is taken as the server certificate, matching the order
        // in which AcceptOwn writes it.
        return collection[0].Thumbprint;
    }

    /// <summary>The customer's own certificate, with its key, the rest of the chain kept aside.</summary>
    X509Certificate2 LoadOwn()
    {
        var stack = new X509Certificate2Collection();
        stack.ImportFromPemFile(OwnCert);
        var leaf = stack[0];
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(OwnKey).AsSpan());
        using var withKey = leaf.CopyWithPrivateKey(rsa);
        _chain = new X509Certificate2Collection();
        for (var i = 1; i < stack.Count; i++) _chain.Add(stack[i]);
        // Same round trip as for the automatic certificate: the key-bound copy is exported and
        // reloaded, and the temporary copy and the RSA object are disposed here.
        return new X509Certificate2(withKey.Export(X509ContentType.Pfx), (string?)null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Takes a certificate issued for this computer, with its key: refused when it
    /// has ended, is not valid yet, is an authority's or is not meant for a web
    /// server; a warning when none of this computer's names is in it.
    /// </summary>
    public string? AcceptOwn(X509Certificate2 leaf, X509Certificate2Collection all, string keyPem, out string? warning)
    {
        warning = null;
        // An own certificate may start up to one day in the future, as allowance for clock
        // differences between machines.
        if (leaf.NotAfter.ToUniversalTime() < DateTime.UtcNow)
            return Translator.T("The certificate ended on {0:dd/MM/yyyy}.", leaf.NotAfter);
        if (leaf.NotBefore.ToUniversalTime() > DateTime.UtcNow.AddDays(1))
            return Translator.T("The certificate is valid from {0:dd/MM/yyyy} only.", leaf.NotBefore);
        if (IsAuthority(leaf))
            return "This is the certificate of an authority, not of a server.";
        var usage = leaf.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        // A certificate without the enhanced key usage extension is accepted; only a list that
        // lacks server authentication is refused.
        if (usage != null && !usage.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == "1.3.6.1.5.5.7.3.1"))
            return "The certificate is not meant for a web server (server authentication is missing).";

        var names = WantedNames().Where(n => !IPAddress.TryParse(n, out _) && n != "localhost").ToList();
        // This is only a warning: the certificate is still saved when none of the computer's names
        // matches.
        if (names.Count > 0 && !names.Any(n => Covers(leaf, n)))
            warning = Translator.T("The certificate is not made for the name of this computer ({0}). Browsers will refuse it unless people use a name that is in the certificate.", names[0]);

        Directory.CreateDirectory(_folder);
        // The leaf is written first and the rest of the chain after it; OwnThumbprint and LoadOwn
        // rely on that order.
        var stack = new System.Text.StringBuilder(leaf.ExportCertificatePem());
        foreach (var extra in all.Cast<X509Certificate2>())
            stack.Append('\n').Append(extra.ExportCertificatePem());
        File.WriteAllText(OwnCert, stack.ToString());
        File.WriteAllText(OwnKey, keyPem);
        // Clearing the cache makes the next read of Current load the new own certificate at once,
        // without waiting five minutes.
        lock (_lock) { _checked = DateTime.MinValue; _server?.Dispose(); _server = null; }
        return null;
    }

    /// <summary>Whether one of the certificate's names is this name or address — wildcards of the whole registered name only.</summary>
    public static bool Covers(X509Certificate2 c, string name)
    {
        var names = DnsNames(c);
        // Only when the certificate has no DNS alternative names does the common name serve as the
        // single name to compare.
        if (names.Count == 0) names.Add(c.GetNameInfo(X509NameType.SimpleName, false) ?? "");
        foreach (var known in names)
        {
            if (string.Equals(known, name, StringComparison.OrdinalIgnoreCase)) return true;
            // A wildcard covers exactly one label: "*.example.org" covers "a.example.org" but not
            // "a.b.example.org" or "example.org".
            if (known.StartsWith("*.", StringComparison.Ordinal) && name.Contains('.') &&
                string.Equals(known[1..], name[name.IndexOf('.')..], StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public static List<string> DnsNames(X509Certificate2 c)
    {
        var names = new List<string>();
        var san = c.Extensions["2.5.29.17"];
        if (san == null) return names;
        try
        {
            var outer = new AsnReader(san.RawData, AsnEncodingRules.DER).ReadSequence();
            while (outer.HasData)
            {
                var tag = outer.PeekTag();
                // Only dNSName entries, context tag [2], are kept; IP and other entries are
                // skipped, so Covers never matches an address.
                if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 2)
                    names.Add(outer.ReadCharacterString(UniversalTagNumber.IA5String,
                        new Asn1Tag(TagClass.ContextSpecific, 2)));
                else
                    outer.ReadEncodedValue();
            }
        }
        catch (AsnContentException)
        { }
        return names;
    }

    static bool IsAuthority(X509Certificate2 c) =>
        c.Extensions.OfType<X509BasicConstraintsExtension>().Any(b => b.CertificateAuthority);

    /// <summary>Goes back to the certificate the program makes for itself.</summary>
    public void UseAutomatic()
    {
        foreach (var f in new[] { OwnCert, OwnKey })
            try { File.Delete(f); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        lock (_lock) { _checked = DateTime.MinValue; _server?.Dispose(); _server = null; }
    }

    // ---------------------------------------------------------------------
    // an own certificate, with your own authority: the computer makes the request
    // and keeps the key, the certificate is brought back signed
    // ---------------------------------------------------------------------

    string RequestKey => FileIn("request.key.pem");
    string RequestCsr => FileIn("request.csr.pem");
    string RequestNames => FileIn("request.names.txt");

    public bool HasPendingRequest => File.Exists(RequestKey) && File.Exists(RequestCsr);
    public DateTime? PendingRequestDate => HasPendingRequest ? File.GetLastWriteTime(RequestCsr) : null;

    /// <summary>The request waiting to be signed, as PEM, to give to the authority.</summary>
    public string? PendingRequestPem() => HasPendingRequest ? File.ReadAllText(RequestCsr) : null;

    /// <summary>The names to suggest for the certificate: the computer's names, without addresses and "localhost".</summary>
    public static IReadOnlyList<string> DefaultRequestNames() =>
        DefaultNames().Where(n => !IPAddress.TryParse(n, out _) && !n.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Makes a certificate request for certificates covering the names. The key
    /// stays on this computer; only the request goes anywhere else.
    /// </summary>
    public string CreateRequest(IReadOnlyList<string> names, int keyBits = 2048)
    {
        var wanted = names.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (wanted.Count == 0)
            throw new ArgumentException("Give at least one name or address for the certificate.");
        if (keyBits is not (2048 or 3072 or 4096))
            throw new ArgumentException("The key length is 2048, 3072 or 4096.");
        foreach (var n in wanted)
            if (n.Length > 253 || n.Any(c => c <= ' ' || c > '~' || c == '"' || c == ',' || c == '=' || c == '\\'))
                throw new ArgumentException($"\"{n}\" is not a usable name or address.");

        // The first name that is not an address becomes the common name; when every entry is an
        // address, the first address is used.
        var subject = wanted.FirstOrDefault(n => !IPAddress.TryParse(n, out _)) ?? wanted[0];
        using var key = RSA.Create(keyBits);
        var request = new CertificateRequest(new X500DistinguishedName("CN=" + subject), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var n in wanted)
            if (IPAddress.TryParse(n, out var ip)) san.AddIpAddress(ip);
            else san.AddDnsName(n);
        request.CertificateExtensions.Add(san.Build(false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        var csrPem = request.CreateSigningRequestPem();

        Directory.CreateDirectory(_folder);
        File.WriteAllText(RequestKey, key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(RequestCsr, csrPem);
        File.WriteAllText(RequestNames, string.Join("|", wanted));
        return csrPem;
    }

    public void CancelRequest()
    {
        foreach (var f in new[] { RequestKey, RequestCsr, RequestNames })
            try { File.Delete(f); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Takes the certificate the authority signed for the pending request. Only
    /// accepted when its key is the one made here. Returns null when it is taken
    /// (a warning may accompany the acceptance), otherwise the phrase for the page.
    /// </summary>
    public string? ImportIssued(string certificateFile, out string? warning)
    {
        warning = null;
        if (!HasPendingRequest) return "There is no certificate request waiting. Make a request first.";
        try
        {
            var stack = ReadCertificates(certificateFile);
            if (stack.Count == 0) return "The file holds no certificate.";

            using var key = RSA.Create();
            key.ImportFromPem(File.ReadAllText(RequestKey).AsSpan());
            var requestPublicKey = key.ExportSubjectPublicKeyInfo();
            X509Certificate2? leaf = null;
            foreach (var candidate in stack.Cast<X509Certificate2>())
            {
                using var publicKey = candidate.GetRSAPublicKey();
                // The signed certificate is found by comparing its public key with the key kept
                // for the request, so the order of certificates in the file does not matter.
                if (publicKey != null && publicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(requestPublicKey))
                {
                    leaf = candidate;
                    break;
                }
            }
            if (leaf == null)
                return "This certificate does not belong to the request that was made on this computer (its key is another one). Use the certificate that was made for the request, or make a new request.";
            var chain = new X509Certificate2Collection();
            foreach (var c in stack.Cast<X509Certificate2>().Where(c => c != leaf)) chain.Add(c);

            var accepted = AcceptOwn(leaf, chain, key.ExportPkcs8PrivateKeyPem(), out warning);
            // The request files are deleted only after the certificate has been accepted; on
            // refusal the request stays so another file can be tried.
            if (accepted == null) CancelRequest();
            return accepted;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Crypto errors get a fixed message; file and argument errors show the message of the
            // exception.
            return ex is CryptographicException ? "The file could not be read as a certificate." : ex.Message;
        }
    }

    /// <summary>A certificate from a file, or the certificates of a chain, in PEM (CRT, PEM, CER) or binary (DER, and CER that is only binary).</summary>
    static X509Certificate2Collection ReadCertificates(string file)
    {
        var raw = File.ReadAllBytes(file);
        var collection = new X509Certificate2Collection();
        var text = System.Text.Encoding.ASCII.GetString(raw);
        // PEM is recognised by its header text; anything else is handed to Import as binary.
        if (text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
            collection.ImportFromPem(text.AsSpan());
        else
            collection.Import(raw);
        return collection;
    }

    // ---------------------------------------------------------------------
    // notices, and the certificate for others to take
    // ---------------------------------------------------------------------

    const int NoticeDays = 30;

    /// <summary>
    /// A notice for the home page when the customer's own certificate is about to
    /// end or has ended. Null otherwise — the automatic certificate renews itself.
    /// </summary>
    public string? ExpiryNotice()
    {
        if (!IsOwn) return null;
        try
        {
            var encoded = new X509Certificate2Collection();
            encoded.ImportFromPemFile(OwnCert);
            var end = encoded[0].NotAfter;
            // Rounded down to whole days: 0 means less than a day is left, negative means it has
            // already ended.
            var days = (int)Math.Floor((end.ToUniversalTime() - DateTime.UtcNow).TotalDays);
            if (days > NoticeDays) return null;
            var ask = " Ask for a new certificate: Setup > Web access > Secure connection > Make a certificate request.";
            return days < 0 ? Translator.T("The certificate of the web pages ended on {0:dd/MM/yyyy}: browsers refuse the pages.{1}", end, ask)
                : days == 0 ? Translator.T("The certificate of the web pages ends within one day ({0:dd/MM/yyyy}).{1}", end, ask)
                : Translator.T("The certificate of the web pages ends in {0} ({1:dd/MM/yyyy}).{2}",
                    Translator.T(days == 1 ? "{0} day" : "{0} days", days), end, ask);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The certificate of the local authority, for other computers to take (DER); null when your own certificate is used or there is no authority.</summary>
    public byte[]? CaCertificateBytes()
    {
        // Reading Current first makes sure the authority file exists while the automatic
        // certificate is in use.
        _ = Current; // makes sure the authority has been made
        if (IsOwn || !File.Exists(CaCert)) return null;
        using var c = X509Certificate2.CreateFromPem(File.ReadAllText(CaCert).AsSpan());
        return c.Export(X509ContentType.Cert);
    }

    /// <summary>A line for the home page: what secures the connection now, and whether a certificate request is waiting.</summary>
    public string Describe()
    {
        var c = Current;
        var ends = c.NotAfter.ToString("dd/MM/yyyy");
        var pending = HasPendingRequest ? $" A certificate request of {PendingRequestDate:dd/MM/yyyy} waits for the answer of your certificate authority." : "";
        return IsOwn
            ? Translator.T("Your own certificate ({0}), valid until {1}.{2}", c.Subject, ends, pending)
            : $"Made by DCMburner for this computer, valid until {ends}. It is renewed automatically. Names: {string.Join(", ", WantedNames())}.{pending}";
    }

    public void Dispose()
    {
        lock (_lock) { _server?.Dispose(); _server = null; }
    }
}
