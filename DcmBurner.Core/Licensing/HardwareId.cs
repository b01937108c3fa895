using System.Security.Cryptography;
using System.Text;

namespace DcmBurner.Core.Licensing;

// Stable per-machine id for licences without a dongle. Falls back to
// MachineGuid on PCs without a hardware computer ID.
public static class HardwareId
{
    /// <summary>
    /// 32 symbols, so each one carries exactly 5 bits.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string? Current()
    {
        string? raw = Source();
        // The prefix and the trimming and upper-casing keep the id the same across case or
        // whitespace changes in the registry value.
        return string.IsNullOrWhiteSpace(raw)
            ? null
            : Format(SHA256.HashData(Encoding.UTF8.GetBytes("DCMB-HW|" + raw.Trim().ToUpperInvariant())));
    }

    private static string? Source()
    {
        // Only Windows is read; on other systems there is no id and Current returns null.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var sys = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SystemInformation");
            // Prefer the hardware computer id, else MachineGuid.
            if (sys?.GetValue("ComputerHardwareId") is string hw && hw.Length > 8) return hw;
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception x) when (x is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    // 5 bits per character, 16 characters in four groups.
    public static string Format(byte[] hash)
    {
        var sb = new StringBuilder();
        int bits = 0, acc = 0, i = 0;
        // 16 characters take 80 bits, so only the first 10 hash bytes are read; the hash must have
        // at least 10 bytes.
        while (sb.Length < 16)
        {
            // Another byte is shifted in whenever fewer than 5 unread bits remain; stale high bits
            // of acc are masked off by & 31.
            if (bits < 5) { acc = acc << 8 | hash[i++]; bits += 8; }
            // Takes the oldest 5 unread bits; the shift binds tighter than &, giving (acc >> (bits
            // - 5)) & 31.
            sb.Append(Alphabet[acc >> bits - 5 & 31]);
            bits -= 5;
        }
        string s = sb.ToString();
        return $"{s[..4]}-{s[4..8]}-{s[8..12]}-{s[12..]}";
    }

    /// Canonical 19-character form for an id with 16 letters or digits;
    /// anything else is only trimmed and upper-cased.
    public static string Normalize(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "";
        // Hyphens, spaces and other separators are dropped before the count, so "abcd efgh..." and
        // "ABCD-EFGH-..." give the same result.
        string c = new(id.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        return c.Length != 16
            ? id.Trim().ToUpperInvariant()
            : $"{c[..4]}-{c.Substring(4, 4)}-{c.Substring(8, 4)}-{c[12..]}";
    }

    /// Normalize passes other input through unchanged, so the result's
    /// length and characters are checked as well.
    public static bool IsValidFormat(string? id)
    {
        string n = Normalize(id);
        return n.Length == 19 && n.Replace("-", "").All(Alphabet.Contains);
    }

    /// A dongle block serial: five hyphen-separated groups of four hex digits.
    public static bool LooksLikeDongleSerial(string? id)
    {
        var g = (id ?? "").Trim().Split('-');
        // Exactly 5 groups of 4 hex digits, e.g. "12AB-34CD-56EF-7890-ABCD"; groups are not
        // trimmed individually.
        return g.Length == 5 && g.All(p => p.Length == 4 && p.All(Uri.IsHexDigit));
    }
}
