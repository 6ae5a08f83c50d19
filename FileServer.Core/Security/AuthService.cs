using System.Net;
using FileServer.Core.Configuration;

namespace FileServer.Core.Security;

/// <summary>
/// The shared-password login and the tokens it hands out: session tokens for clients that know
/// the password, and playback tokens bound to one file or one HLS session for devices that
/// cannot log in. With no password stored, authentication is off.
/// </summary>
public sealed class AuthService
{
    private readonly TokenService _tokens = new();
    private readonly LoginThrottle _throttle = new();
    private volatile string? _passwordHash;
    private TimeSpan _sessionLifetime;

    public string CookieName => "gfs_session";

    public bool PasswordConfigured => !string.IsNullOrEmpty(_passwordHash);

    public bool IsDisabled => !PasswordConfigured;

    public TimeSpan PlaybackTokenLifetime { get; private set; }

    /// <summary>
    /// Takes the password, signing key and lifetimes from the settings. Called again after every
    /// settings change, so a new key ends every token signed with the old one at once.
    /// </summary>
    public void Configure(ServerSettings settings)
    {
        _tokens.SetKey(settings.TokenSigningKey ?? "");
        _sessionLifetime = TimeSpan.FromHours(settings.SessionLifetimeHours);
        PlaybackTokenLifetime = TimeSpan.FromHours(settings.PlaybackTokenHours);
        _passwordHash = settings.PasswordHash;
    }

    /// <summary>
    /// Checks the password for one client address. A locked-out address is answered before the
    /// password is looked at, so waiting out the lockout is the only way on.
    /// </summary>
    public LoginResult TryLogin(string? password, IPAddress? remote)
    {
        if (IsDisabled) return LoginResult.NotConfigured();
        if (_throttle.GetRetryAfter(remote) is { } retryAfter) return LoginResult.Throttled(retryAfter);
        if (password is null || !PasswordHasher.Verify(password, _passwordHash))
        {
            _throttle.RecordFailure(remote);
            return LoginResult.Rejected();
        }
        _throttle.RecordSuccess(remote);
        var lifetime = _sessionLifetime;
        return LoginResult.Success(_tokens.Issue(lifetime), lifetime);
    }

    /// <summary>
    /// HttpOnly and same-site only, so scripts cannot read it and other sites cannot ride on it;
    /// Secure whenever the login itself came over HTTPS.
    /// </summary>
    public void WriteSessionCookie(HttpContext http, string token, TimeSpan lifetime) =>
        http.Response.Cookies.Append(CookieName, token, CookieOptions(http, lifetime));

    public void ClearSessionCookie(HttpContext http) =>
        http.Response.Cookies.Delete(CookieName, CookieOptions(http, null));

    /// <summary>
    /// True when authentication is off, or the request carries a valid session token as
    /// <c>Authorization: Bearer</c> or in the session cookie.
    /// </summary>
    public bool IsAuthenticated(HttpContext http)
    {
        if (IsDisabled) return true;
        string header = http.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && _tokens.Validate(header[7..].Trim()))
            return true;
        return _tokens.Validate(http.Request.Cookies[CookieName]);
    }

    public string IssuePlaybackToken(string resource) => _tokens.IssueResource(resource, PlaybackTokenLifetime);

    public bool ValidatePlaybackToken(string? token, string resource) => _tokens.ValidateResource(token, resource);

    /// <summary>
    /// One file of one share. Share ids match ignoring case and the path may use either slash or
    /// stray empty and "." segments, so all spellings that resolve to the same file give one name.
    /// </summary>
    public static string FileResource(string share, string path)
    {
        var segments = path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).Where(segment => segment != ".");
        return $"file:{share.ToLowerInvariant()}:{string.Join('/', segments)}";
    }

    public static string SessionResource(string sessionId) => $"session:{sessionId}";

    private static CookieOptions CookieOptions(HttpContext http, TimeSpan? lifetime) => new()
    {
        HttpOnly = true,
        Secure = http.Request.IsHttps,
        SameSite = SameSiteMode.Strict,
        Path = "/",
        MaxAge = lifetime,
    };
}
