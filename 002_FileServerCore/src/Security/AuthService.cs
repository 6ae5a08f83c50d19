using System.Net;
using FileServer.Core.Configuration;

namespace FileServer.Core.Security;

// SKELETON: compiles only; the login issue fills it in.
public sealed class AuthService
{
    public string CookieName => "gfs_session";
    public bool PasswordConfigured { get; private set; }
    public bool IsDisabled => !PasswordConfigured;
    public TimeSpan PlaybackTokenLifetime { get; private set; } = TimeSpan.FromHours(12);
    public void Configure(ServerSettings settings) => PasswordConfigured = !string.IsNullOrEmpty(settings.PasswordHash);
    public LoginResult TryLogin(string? password, IPAddress? remote) => LoginResult.NotConfigured();
    public void WriteSessionCookie(HttpContext http, string token, TimeSpan lifetime) { }
    public void ClearSessionCookie(HttpContext http) { }
    public bool IsAuthenticated(HttpContext http) => IsDisabled;
    public string IssuePlaybackToken(string resource) => "";
    public static string FileResource(string share, string path) => $"file:{share}:{path}";
    public static string SessionResource(string sessionId) => $"session:{sessionId}";
}
