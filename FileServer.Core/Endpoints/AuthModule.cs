using FileServer.Core.Security;

namespace FileServer.Core.Endpoints;

public sealed record LoginRequest(string? Password);

/// <summary>
/// Shared-password sessions.
///
/// There are deliberately no usernames: every client of this server knows the same single secret, and
/// the only question the server answers is "do you know it?". A session is an unguessable bearer
/// token; it is also written to an HttpOnly cookie so the plain browser <c>&lt;video&gt;</c> element —
/// which cannot set an Authorization header — can stream once the app has logged in and reloaded.
/// </summary>
public sealed class AuthModule : IRouteModule
{
    public string Name => "auth";
    public string Description => "Shared-password login, logout and session status.";
    public int Order => 10;

    public void MapRoutes(IEndpointRouteBuilder routes, ServerContext context)
    {
        routes.MapPost("/api/auth/login", async (HttpContext http, ServerContext ctx) =>
        {
            LoginRequest? request;
            try { request = await http.Request.ReadFromJsonAsync<LoginRequest>(); }
            // InvalidOperationException: the body is not sent as JSON.
            catch (Exception ex) when (ex is System.Text.Json.JsonException or BadHttpRequestException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = "invalid_body", message = "Expected {\"password\":\"...\"}." });
            }

            // The remote address is passed so throttling can be applied per client; a null
            // password is still passed through rather than rejected here.
            LoginResult result = ctx.Auth.TryLogin(request?.Password, http.Connection.RemoteIpAddress);

            switch (result.Outcome)
            {
                case LoginOutcome.Success:
                    // Token is non-null only on success; the same token goes in the cookie for
                    // video elements and in the body for header-based clients.
                    ctx.Auth.WriteSessionCookie(http, result.Token!, result.Lifetime);
                    return Results.Ok(new
                    {
                        token = result.Token,
                        tokenType = "Bearer",
                        expiresInSeconds = (int)result.Lifetime.TotalSeconds,
                    });

                case LoginOutcome.Throttled:
                    // Rounded up so a client never retries a fraction of a second too early; 1.2 s
                    // remaining is reported as 2.
                    int seconds = (int)Math.Ceiling(result.RetryAfter.TotalSeconds);
                    http.Response.Headers.RetryAfter = seconds.ToString();
                    return Results.Json(
                        new { error = "too_many_attempts", message = $"Too many failed attempts. Try again in {seconds} second(s).", retryAfterSeconds = seconds },
                        statusCode: StatusCodes.Status429TooManyRequests);

                case LoginOutcome.NotConfigured:
                    return Results.Json(
                        new { error = "not_configured", message = "No shared password has been set on this server yet." },
                        statusCode: StatusCodes.Status503ServiceUnavailable);

                // Every other outcome, including a missing password, gets the same 401 so the
                // response does not reveal why the login failed.
                default:
                    return Results.Json(new { error = "invalid_password", message = "Incorrect password." },
                        statusCode: StatusCodes.Status401Unauthorized);
            }
        });

        routes.MapPost("/api/auth/logout", (HttpContext http, ServerContext ctx) =>
        {
            // the session token is stateless, so the cookie is the only place one can be revoked
            ctx.Auth.ClearSessionCookie(http);
            return Results.Ok(new { ok = true });
        });

        // Answers without requiring a session, so a client can tell "not logged in" apart from "no
        // password configured yet".
        routes.MapGet("/api/auth/status", (HttpContext http, ServerContext ctx) =>
            Results.Ok(new
            {
                authenticated = ctx.Auth.IsAuthenticated(http),
                passwordConfigured = ctx.Auth.PasswordConfigured,
            }));
    }

    public IEnumerable<EndpointDoc> Describe()
    {
        yield return new EndpointDoc("POST", "/api/auth/login",
            "Exchange the shared password for a session token.",
            Parameters: [new ParamDoc("password", "body", "string", "The shared password.", true)],
            ResponseExample: """{"token":"...","tokenType":"Bearer","expiresInSeconds":86400}""",
            Notes: "Also sets an HttpOnly session cookie. Returns 429 with Retry-After when rate limited.");

        yield return new EndpointDoc("POST", "/api/auth/logout", "Clear the session cookie.");
        yield return new EndpointDoc("GET", "/api/auth/status", "Report whether the caller is authenticated and whether a password is configured.");
    }
}
