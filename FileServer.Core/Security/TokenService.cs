using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace FileServer.Core.Security;

/// <summary>
/// Session tokens. A token is the expiry time followed by 16 random bytes, authenticated with
/// HMAC-SHA256 under the signing key. Everything the verifier needs is in the token itself,
/// so issued tokens survive a restart of the server. Validation consults no user store.
/// </summary>
public sealed class TokenService
{
    private const byte ResourceTokenVersion = 1;

    private byte[] _key = [];
    private readonly object _gate = new();

    /// <summary>A new 256-bit signing key, Base64 encoded for storage.</summary>
    public static string NewSigningKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>Installs the signing key. Rotating it invalidates every outstanding token.</summary>
    public void SetKey(string base64Key)
    {
        if (string.IsNullOrWhiteSpace(base64Key)) throw new InvalidOperationException("Token signing key is not configured.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64Key); }
        catch (FormatException ex) { throw new InvalidOperationException("Token signing key is not valid Base64.", ex); }
        if (bytes.Length != 32) throw new InvalidOperationException("Token signing key must decode to exactly 32 bytes.");
        // The key is swapped under the same lock signing reads it with, so no signature mixes old
        // and new keys.
        lock (_gate) _key = bytes;
    }

    public string Issue(TimeSpan lifetime)
    {
        var payload = new byte[8 + 16];
        // Expiry is stored as big-endian Unix seconds in the first 8 bytes; the 16 random bytes
        // after it make each token distinct.
        BinaryPrimitives.WriteInt64BigEndian(payload, DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds());
        RandomNumberGenerator.Fill(payload.AsSpan(8));
        var signature = Sign(payload);
        return Base64Url(payload) + "." + Base64Url(signature);
    }

    /// <summary>Issues a signed token bound to a URL path or directory prefix without embedding that path.</summary>
    public string IssueResource(string resource, TimeSpan lifetime)
    {
        ArgumentException.ThrowIfNullOrEmpty(resource);
        var payload = new byte[1 + 8];
        // The version byte is signed with the payload, so changing it breaks the signature.
        payload[0] = ResourceTokenVersion;
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(1), DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds());
        // Only the version and expiry travel in the token; the resource is mixed into the
        // signature, so the verifier must supply the same path.
        return Base64Url(payload) + "." + Base64Url(SignResource(payload, resource));
    }

    public bool ValidateResource(string? token, string resource)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrEmpty(resource)) return false;
        var separator = token.IndexOf('.');
        if (separator <= 0 || separator == token.Length - 1) return false;
        byte[] payload, signature;
        try
        {
            payload = FromBase64Url(token[..separator]);
            signature = FromBase64Url(token[(separator + 1)..]);
        }
        catch (FormatException)
        {
            return false;
        }
        // A resource token is exactly 9 bytes: one version byte and an 8-byte expiry.
        if (payload.Length != 9 || payload[0] != ResourceTokenVersion) return false;
        var expected = SignResource(payload, resource);
        if (!CryptographicOperations.FixedTimeEquals(expected, signature)) return false;
        var expires = BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(1));
        // Expiry is exclusive: a token is already invalid in the second it names.
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds() < expires;
    }

    private byte[] SignResource(byte[] payload, string resource)
    {
        var resourceBytes = Encoding.UTF8.GetBytes(resource);
        var message = new byte[payload.Length + 1 + resourceBytes.Length];
        payload.CopyTo(message, 0);
        // The 0xFF byte sits between the fixed-length payload and the path and never appears in
        // UTF-8 text, so the two parts cannot run into each other.
        message[payload.Length] = 0xFF;
        resourceBytes.CopyTo(message, payload.Length + 1);
        lock (_gate)
        {
            EnsureConfigured();
            // Signed under a key derived for resources alone, so no resource signature ever
            // verifies as a session signature, whatever the length of the path.
            return HMACSHA256.HashData(HMACSHA256.HashData(_key, "resource"u8), message);
        }
    }

    public bool Validate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        var separator = token.IndexOf('.');
        if (separator <= 0 || separator == token.Length - 1) return false;
        byte[] payload, signature;
        try
        {
            payload = FromBase64Url(token[..separator]);
            signature = FromBase64Url(token[(separator + 1)..]);
        }
        catch (FormatException)
        {
            return false;
        }
        // Session payloads are 24 bytes, so a 9-byte resource token never validates as a session.
        if (payload.Length != 8 + 16) return false;
        // Verify before trusting anything inside the payload.
        var expected = Sign(payload);
        if (!CryptographicOperations.FixedTimeEquals(expected, signature)) return false;
        var expires = BinaryPrimitives.ReadInt64BigEndian(payload);
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds() < expires;
    }

    private byte[] Sign(byte[] payload)
    {
        lock (_gate)
        {
            EnsureConfigured();
            return HMACSHA256.HashData(_key, payload);
        }
    }

    private void EnsureConfigured()
    {
        // Until SetKey succeeds the key is empty, so issuing or validating throws instead of
        // signing with no key.
        if (_key.Length != 32) throw new InvalidOperationException("Token service has not been configured with a signing key.");
    }

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string value)
    {
        var normal = value.Replace('-', '+').Replace('_', '/');
        // A remainder of 1 can't come from whole bytes, so it is rejected as malformed.
        var padded = (normal.Length % 4) switch { 2 => normal + "==", 3 => normal + "=", 0 => normal, _ => throw new FormatException() };
        return Convert.FromBase64String(padded);
    }
}
