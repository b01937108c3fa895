/*
 * Stores the web UI accounts in a JSON file and checks passwords with PBKDF2-HMAC-SHA256, using a
 * random 16-byte salt and a stored iteration count for each user. WebUserStore loads the list once
 * and guards it with one lock. After every change it rewrites the whole file, through a temporary
 * file, while still holding that lock. Save refuses the reserved service-account name, and Save
 * and Delete refuse to demote or remove the only remaining administrator. EnsureInitialAdmin
 * creates an account only while the store is empty.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DcmBurner.Web.Security;

/// <summary>Fixed role set of the web UI.</summary>
public static class Roles
{
    public const string Viewer = "viewer";
    public const string Operator = "operator";
    public const string OperatorNoViewer = "operator-noviewer";
    public const string Admin = "admin";

    /// <summary>
    /// Role strings must match exactly, so IsValid rejects "Admin" or " viewer".
    /// </summary>
    public static readonly string[] All = new[] { Viewer, Operator, OperatorNoViewer, Admin };
    public static bool IsValid(string? r) => r != null && All.Contains(r);
}

public sealed class WebUser
{
    public string Name { get; set; } = "";
    public string Role { get; set; } = Roles.Viewer;
    /// <summary>
    /// Salt and Hash are Base64. Iterations is stored per user, so a hash made with an older count
    /// still validates after DefaultIterations changes.
    /// </summary>
    public string Salt { get; set; } = "";
    public string Hash { get; set; } = "";
    public int Iterations { get; set; }
    /// <summary>UI language remembered for the user ("" = server default).</summary>
    public string Language { get; set; } = "";
}

/// <summary>
/// web-users.json: PBKDF2-HMAC-SHA256, every password with its own random salt,
/// non-reversible.
/// </summary>
public sealed class WebUserStore
{
    /// <summary>
    /// Used only for users created or given a new password from now on; existing entries keep their
    /// stored count.
    /// </summary>
    public const int DefaultIterations = 210_000;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly string _path;
    private readonly int _iterations;
    private readonly object _lock = new();
    /// <summary>
    /// Replaced wholesale in Save and edited in place elsewhere, always under _lock.
    /// </summary>
    private List<WebUser> _users;

    public WebUserStore(string path, int iterations = DefaultIterations)
    {
        _path = path;
        _iterations = iterations;
        _users = Load();
    }

    /// <summary>First start (empty store): seed an admin and write the password to the given file (null if users exist).</summary>
    public string? EnsureInitialAdmin(string passwordFile)
    {
        // The emptiness check and the seeding share one lock, so two concurrent first starts
        // cannot both add an admin.
        lock (_lock)
        {
            if (_users.Count > 0) return null;
            var password = RandomPassword();
            _users.Add(Create("admin", password, Roles.Admin));
            Persist();
            // The users file is saved before the password file is written; the password file is
            // plain UTF-8 text without a BOM.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(passwordFile))!);
            System.IO.File.WriteAllText(passwordFile,
                "Initial web account for DCMburner\r\nUser: admin\r\nPassword: " + password + "\r\n\r\nSign in, change the password, then delete this file.\r\n",
                new UTF8Encoding(false));
            return password;
        }
    }

    public IReadOnlyList<(string Name, string Role)> List()
    {
        // Returns only name and role, sorted ignoring case, so salts and hashes do not leave the
        // store through this method.
        lock (_lock) return _users.Select(u => (u.Name, u.Role)).OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public WebUser? Validate(string name, string password)
    {
        WebUser? user;
        // A null name is treated as empty, which matches no user because Save rejects blank names.
        lock (_lock) user = _users.FirstOrDefault(u => u.Name.Equals(name ?? "", StringComparison.OrdinalIgnoreCase));
        // always do the hash work, even for an unknown user -> same timing either way
        var salt = user == null ? new byte[16] : Convert.FromBase64String(user.Salt);
        var iterations = user?.Iterations ?? _iterations;
        var candidate = Derive(password ?? "", salt, iterations);
        var expected = user == null ? new byte[32] : Convert.FromBase64String(user.Hash);
        var ok = CryptographicOperations.FixedTimeEquals(candidate, expected);
        // Success also requires a real user, so an unknown name returns null whatever the
        // comparison gave.
        return ok && user != null ? user : null;
    }

    /// <summary>Create a new user or re-role/re-password an existing one (empty password in the latter case = keep current one).</summary>
    public string? Save(string name, string? password, string role)
    {
        // Checked before trimming: a blank name is rejected, and surrounding spaces count toward
        // the 64-character limit.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 64 || name.Any(char.IsControl)) return "Invalid user name.";
        name = name.Trim();
        // Compared after trimming and ignoring case, so " Service " is refused as well.
        if (ServiceAccount.IsServiceName(name)) return "This user name is reserved.";
        if (!Roles.IsValid(role)) return "Unknown role.";
        // An empty password means a role-only change for an existing user. For an unknown name it
        // returns the password-length message instead.
        if (string.IsNullOrEmpty(password))
        {
            lock (_lock)
            {
                var existing = _users.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (existing == null) return CheckPassword(password) ?? "Enter a password.";
                // With admins A and B, demoting A succeeds; demoting B afterwards is refused
                // because B is then the only admin.
                if (existing.Role == Roles.Admin && role != Roles.Admin
                    && _users.Count(u => u.Role == Roles.Admin) == 1)
                    return "The last administrator cannot lose the admin role.";
                // Salt, hash, iterations, language and the stored name's casing are left
                // untouched.
                existing.Role = role;
                Persist();
                return null;
            }
        }
        var problem = CheckPassword(password);
        if (problem != null) return problem;
        lock (_lock)
        {
            var existing = _users.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing != null && existing.Role == Roles.Admin && role != Roles.Admin
                && _users.Count(u => u.Role == Roles.Admin) == 1)
                return "The last administrator cannot lose the admin role.";
            // Language carries over; salt, hash and iteration count are generated afresh from the
            // new password.
            var language = existing?.Language ?? "";
            // The old entry is dropped and the replacement is appended under the trimmed typed
            // name, so its stored casing follows this input.
            _users = _users.Where(u => !u.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            var replacement = Create(name, password, role);
            replacement.Language = language;
            _users.Add(replacement);
            Persist();
        }
        return null;
    }

    /// <summary>Set a new password for a user; role and language are kept.</summary>
    public string? ChangePassword(string name, string newPassword)
    {
        // Checked before taking the lock, so a short password is reported even for an unknown
        // user.
        var problem = CheckPassword(newPassword);
        if (problem != null) return problem;
        lock (_lock)
        {
            var user = _users.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (user == null) return "Unknown user.";
            _users.Remove(user);
            // Reuses the stored name, role and language, so only salt, hash and iteration count
            // change. The role stays the same, so no admin check is needed.
            var replacement = Create(user.Name, newPassword, user.Role);
            replacement.Language = user.Language;
            _users.Add(replacement);
            Persist();
        }
        return null;
    }

    public string LanguageOf(string name)
    {
        lock (_lock) return _users.FirstOrDefault(u => u.Name.Equals(name ?? "", StringComparison.OrdinalIgnoreCase))?.Language ?? "";
    }

    /// <summary>Remember the user's UI language for the next login ("" clears it).</summary>
    public string? SetLanguage(string name, string code)
    {
        // Normalised to trimmed lower case first, so " DE " is stored as "de" if
        // Translator.IsKnown accepts it.
        code = (code ?? "").Trim().ToLowerInvariant();
        if (code.Length > 0 && !DcmBurner.Core.Localization.Translator.IsKnown(code)) return "Unknown language.";
        lock (_lock)
        {
            var user = _users.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (user == null) return "Unknown user.";
            user.Language = code;
            Persist();
        }
        return null;
    }

    public string? Delete(string name)
    {
        lock (_lock)
        {
            var user = _users.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (user == null) return "Unknown user.";
            // Deleting the only admin is refused; any other admin, or any non-admin, can be
            // removed.
            if (user.Role == Roles.Admin && _users.Count(u => u.Role == Roles.Admin) == 1)
                return "The last administrator cannot be deleted.";
            _users.Remove(user);
            Persist();
        }
        return null;
    }

    /// <summary>
    /// Length is counted in UTF-16 characters: 9 is too short, 10 to 200 are accepted, and 201 is
    /// too long. Null fails as too short.
    /// </summary>
    public static string? CheckPassword(string? password) =>
        password == null || password.Length < 10 ? "The password must be at least 10 characters."
        : password.Length > 200 ? "The password is too long."
        : null;

    private WebUser Create(string name, string password, string role)
    {
        // A fresh random salt on each call means the same password gives a different stored hash
        // every time.
        var salt = RandomNumberGenerator.GetBytes(16);
        return new WebUser { Name = name, Role = role, Salt = Convert.ToBase64String(salt), Iterations = _iterations,
                            Hash = Convert.ToBase64String(Derive(password, salt, _iterations)) };
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the password into 32 bytes. The iteration count comes from the
    /// caller, so each user's stored count is honoured.
    /// </summary>
    private static byte[] Derive(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);

    private static string RandomPassword()
    {
        // 57 symbols, leaving out I, O, l, 0 and 1; each of the 16 positions is drawn
        // independently with GetInt32.
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        var chosen = new char[16];
        for (var i = 0; i < chosen.Length; i++) chosen[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
        return new string(chosen);
    }

    private List<WebUser> Load()
    {
        // A missing file gives an empty store, which is the state in which EnsureInitialAdmin
        // seeds an admin.
        if (!System.IO.File.Exists(_path)) return new List<WebUser>();
        using var stream = System.IO.File.OpenRead(_path);
        return JsonSerializer.Deserialize<List<WebUser>>(stream, Json) ?? new List<WebUser>();
    }

    private void Persist()
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(_users, Json), new UTF8Encoding(false));
        // Moving the finished temporary file over the users file means an interrupted write leaves
        // the previous file intact.
        System.IO.File.Move(tmp, _path, overwrite: true);
    }
}
