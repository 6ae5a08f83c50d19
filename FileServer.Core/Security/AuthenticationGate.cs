using FileServer.Core.Endpoints;

namespace FileServer.Core.Security;

/// <summary>
/// The middleware in front of every route: CORS for the playback routes, and the gate that admits a
/// request by its session, by a playback token for that one resource, or because the route is open.
/// </summary>
public static class AuthenticationGate
{
    /// <summary>Where the accepted playback token is left for VideoModule and StreamingMonitor.</summary>
    internal const string PlaybackTokenItem = "gfs.playbackToken";

    /// <summary>Routes a client needs before it can log in, or to find out that it must.</summary>
    private static readonly string[] OpenRoutes =
    [
        "/api/meta", "/api/auth/login", "/api/auth/logout", "/api/auth/status", "/api/tls/certificate"
    ];

    /// <summary>Playback routes whose resource is the file named by the share and path query.</summary>
    private static readonly string[] FileRoutes =
    [
        "/api/file", "/api/thumbnail", "/api/audio/stream", "/api/video/subtitle.vtt",
        "/api/video/hls/master.m3u8", "/api/video/hls/index.m3u8"
    ];

    /// <summary>
    /// A cast receiver or web player on another origin fetches the tokenised playback URLs, so those
    /// routes answer the preflight and allow any origin. The wildcard lets no other site read a
    /// response fetched with the user's session cookie, since browsers refuse it for credentialed fetches.
    /// </summary>
    public static IApplicationBuilder UsePlaybackCors(this IApplicationBuilder app) =>
        app.Use(async (http, next) =>
        {
            if (PlaybackResource(http.Request) is null)
            {
                await next(http);
                return;
            }
            var headers = http.Response.Headers;
            headers.AccessControlAllowOrigin = "*";
            headers.AccessControlExposeHeaders = "Content-Range, Accept-Ranges, Content-Length, Content-Type";
            if (HttpMethods.IsOptions(http.Request.Method) && http.Request.Headers.ContainsKey("Access-Control-Request-Method"))
            {
                headers.AccessControlAllowMethods = "GET, OPTIONS";
                headers.AccessControlAllowHeaders = "Range, Accept, Content-Type";
                headers.AccessControlMaxAge = "86400";
                http.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }
            await next(http);
        });

    /// <summary>
    /// Repairs a '+' in the path parameter first, so the resource checked here is the one the
    /// route will read. Path matching ignores case, as routing does.
    /// </summary>
    public static IApplicationBuilder UseAuthenticationGate(this IApplicationBuilder app, ServerContext context) =>
        app.Use(async (http, next) =>
        {
            QueryPathCompatibility.CorrectByExistence(http, context);
            var auth = context.Auth;
            var request = http.Request;
            string? playbackToken = request.Query["pt"];
            if (playbackToken is not null && HttpMethods.IsGet(request.Method) &&
                PlaybackResource(request) is { } resource && auth.ValidatePlaybackToken(playbackToken, resource))
            {
                http.Items[PlaybackTokenItem] = playbackToken;
                await next(http);
                return;
            }
            if (IsOpen(request.Path) || auth.IsAuthenticated(http))
            {
                await next(http);
                return;
            }
            http.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await http.Response.WriteAsJsonAsync(new
            {
                error = "unauthorized",
                message = "Log in with the shared password, or use a playback URL for this file."
            });
        });

    private static bool IsOpen(PathString path) =>
        !path.StartsWithSegments("/api") ||
        OpenRoutes.Any(route => string.Equals(path.Value, route, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The resource a playback token must be bound to for this request, or null when the route
    /// takes no playback token. Segments name their session in the query, init segments in the path.
    /// </summary>
    private static string? PlaybackResource(HttpRequest request)
    {
        var path = request.Path;
        if (FileRoutes.Any(route => string.Equals(path.Value, route, StringComparison.OrdinalIgnoreCase)))
            return AuthService.FileResource(request.Query["share"].ToString(), request.Query["path"].ToString());
        if (path.StartsWithSegments("/api/video/hls/segment"))
            return AuthService.SessionResource(request.Query["session"].ToString());
        if (path.StartsWithSegments("/api/video/hls/init", out var rest) &&
            rest.Value!.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
            return AuthService.SessionResource(rest.Value[1..^4]);
        return null;
    }
}
