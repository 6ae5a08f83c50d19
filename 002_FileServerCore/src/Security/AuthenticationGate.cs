using FileServer.Core.Endpoints;

namespace FileServer.Core.Security;

// SKELETON: compiles only; the login issue fills it in.
public static class AuthenticationGate
{
    public static IApplicationBuilder UsePlaybackCors(this IApplicationBuilder app) => app;
    public static IApplicationBuilder UseAuthenticationGate(this IApplicationBuilder app, ServerContext context) => app;
}
