using System.Security.Cryptography;
using System.Text;

namespace FileServer.Core.Security;

/// <summary>
/// Password hashing for stored credentials. PBKDF2-SHA256 with a per-password salt, verified
/// in constant time. The encoded form embeds the iteration count and salt, so the cost can
/// be raised later without invalidating existing passwords.
/// </summary>
public static class PasswordHasher
{
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const int DefaultIterations = 210_000;

    /// <summary>Password strength requirements, applied when setting or changing a password.</summary>
    /// <returns>A problem description, or <c>null</c> when the password is acceptable.</returns>
    public static string? Validate(string password, bool internetExposed)
    {
        // Exposed servers need 12 characters and three character classes; local ones only need 8.
        var minimum = internetExposed ? 12 : 8;
        if (string.IsNullOrEmpty(password)) return "Password cannot be empty.";
        if (password.Length < minimum)
            return internetExposed
                ? $"Use at least {minimum} characters when the server is exposed to the internet."
                : $"Use at least {minimum} characters.";
        if (!internetExposed) return null;

        var classes = 0;
        if (password.Any(char.IsLower)) classes++;
        if (password.Any(char.IsUpper)) classes++;
        if (password.Any(char.IsDigit)) classes++;
        // Anything neither letter nor digit, including spaces, counts as a symbol.
        if (password.Any(c => !char.IsLetterOrDigit(c))) classes++;
        if (classes < 3)
            return "Use at least three of: lowercase, uppercase, digits, symbols.";
        // The list is matched ignoring case, so "PASSWORD1" is rejected too, though length and
        // class rules catch most entries first.
        if (CommonPasswords.Contains(password))
            return "That password is too common to expose to the internet.";
        return null;
    }

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, DefaultIterations, HashAlgorithmName.SHA256, HashBytes);
        // Format is pbkdf2$sha256$iterations$salt$hash; Verify rejects anything not split into
        // exactly these five fields.
        return $"pbkdf2$sha256${DefaultIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string? encoded)
    {
        if (string.IsNullOrEmpty(encoded)) return false;
        var parts = encoded.Split('$');
        if (parts.Length != 5 || parts[0] != "pbkdf2" || parts[1] != "sha256") return false;
        // Bounding the count stops a stored value from making verification trivially cheap or slow
        // enough to stall the server.
        if (!int.TryParse(parts[2], out var iterations) || iterations is < 1000 or > 5_000_000) return false;
        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[3]);
            expected = Convert.FromBase64String(parts[4]);
        }
        catch (FormatException)
        {
            return false;
        }
        // Deriving to the stored hash length lets hashes of other lengths still verify.
        var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        // Constant-time comparison keeps timing from revealing how many leading bytes matched.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>Passwords a random guesser would know immediately.</summary>
    private static readonly HashSet<string> CommonPasswords = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "password1", "password123", "passw0rd", "12345678", "123456789", "1234567890",
        "qwerty123", "letmein123", "admin123", "welcome123", "changeme", "iloveyou", "sunshine",
        "princess", "football", "baseball", "trustno1", "monkey123", "dragon123", "abc12345",
        "qwertyuiop",
    };
}
