using System.Security.Cryptography;
using System.Text;

namespace DcmBurner.Web.Security;

/// <summary>
/// The fixed login name of the service account used by PACS automations.
/// It is not kept in the user table, and its name is reserved there. The
/// password is checked against a PBKDF2-HMAC-SHA256 hash held in the constants
/// below. To change it, generate a fresh 16-byte random salt and the matching
/// 32-byte hash, then update these constants.
/// </summary>
public static class ServiceAccount
{
    public const string Name = "service";
    /// <summary>
    /// Changing this count alone breaks the check; the stored hash must be derived with the same
    /// count.
    /// </summary>
    private const int Iterations = 200000;
    private static readonly byte[] Salt = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");
    private static readonly byte[] Hash = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");

    /// <summary>True if the typed name refers to the service account (trimmed, case-insensitive).</summary>
    public static bool IsServiceName(string? name) =>
        string.Equals(name?.Trim(), Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Constant-time check of a password against the built-in hash.</summary>
    public static bool Validate(string password)
    {
        // A null password is hashed as an empty string, so a missing password costs the same
        // PBKDF2 work and simply fails to match.
        var candidate = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""),
            Salt, Iterations, HashAlgorithmName.SHA256, Hash.Length);
        // FixedTimeEquals takes as long for an early mismatch as for a late one, so response
        // timing does not show how many bytes matched.
        return CryptographicOperations.FixedTimeEquals(candidate, Hash);
    }
}
