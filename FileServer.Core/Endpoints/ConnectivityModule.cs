/*
 * Tells clients how to reach the server through three routes: a download of the public
 * certificate, a summary of that certificate, and a report on the active scheme, per-listener UPnP
 * state, mDNS advertising and per-platform advice. All three handlers read ServerContext at
 * request time, so each answer reflects the certificate, settings and UPnP status held at that
 * moment. Whether ctx.Certificate is null decides between the TLS and plain-HTTP branches
 * throughout. In Describe, only the certificate download is marked as not needing authentication.
 */
using FileServer.Core.Configuration;
using FileServer.Core.Networking;
using Microsoft.AspNetCore.Routing;

namespace FileServer.Core.Endpoints;

/// <summary>
/// Everything a native app needs to decide <em>how</em> to talk to this server: which transport it is
/// on, whether the certificate is acceptable, how to download it, and how discovery works.
/// The certificate download is readable without authentication, because a client must trust the TLS certificate
/// before it is in a position to send a password.
/// </summary>
public sealed class ConnectivityModule : IRouteModule
{
    public string Name => "connectivity";
    public string Description => "Transport details, TLS certificate download and local network discovery.";
    public int Order => 5;

    public void MapRoutes(IEndpointRouteBuilder routes, ServerContext context)
    {
        routes.MapGet("/api/tls/certificate", (ServerContext ctx) =>
        {
            // Without a certificate the download route returns 404 with a JSON error body rather
            // than an empty file.
            if (ctx.Certificate is null)
            {
                return Results.Json(new { error = "no_tls", message = "This server is serving plain HTTP, so there is no certificate." }, statusCode: 404);
            }

            // Only the public certificate is exported, as DER bytes, and it is served with a
            // certificate content type and a .crt file name.
            var der = CertificateManager.ExportPublicCertificate(ctx.Certificate);
            return Results.File(der, "application/x-x509-ca-cert", fileDownloadName: "gloss-media-server.crt");
        });

        routes.MapGet("/api/tls/info", (ServerContext ctx) =>
        {
            if (ctx.Certificate is null)
            {
                // Plain HTTP still gets 200 here, with tls false, unlike the download route's 404,
                // so clients can call this route without checking first.
                return Results.Ok(new { tls = false, message = "Serving plain HTTP." });
            }

            var info = CertificateManager.Describe(ctx.Certificate);
            return Results.Ok(new
            {
                tls = true,
                subject = info.Subject,
                thumbprintSha256 = info.Thumbprint,
                selfSigned = info.SelfSigned,
                notBeforeUtc = info.NotBefore,
                notAfterUtc = info.NotAfter,
                expiresSoon = info.ExpiresSoon,
                subjectAltNames = info.SubjectAltNames,
                downloadUrl = "/api/tls/certificate",
                note = info.SelfSigned
                    ? "This certificate is self-signed, so clients will warn until it is trusted. Install it from the download URL, or supply a certificate from a real CA."
                    : "This certificate was issued by a certificate authority."
            });
        });

        routes.MapGet("/api/connectivity", (HttpContext http, ServerContext ctx) =>
        {
            var tls = ctx.Certificate is not null;
            // The null-forgiving operator is reached only when tls is true, because &&
            // short-circuits.
            var selfSigned = tls && CertificateManager.Describe(ctx.Certificate!).SelfSigned;
            var scheme = tls ? "https" : "http";
            // port comes from settings while host comes from the request's Host header, which may
            // carry its own port, so the two need not agree.
            var port = ctx.Settings.PrimaryPort;

            // Best effort: host as the client sees it, which may be a name they configured themselves.
            var host = http.Request.Host.Value;

            // Both listeners are always reported, HTTPS first, even when disabled. plainHttpPort
            // is null whenever HTTP is off. The native note picks one of three cases: self-signed
            // TLS, CA-issued TLS, or no TLS. selfSigned can be true only when tls is.
            return Results.Ok(new
            {
                scheme,
                port,
                host,
                transports = new object[]
                {
                    DescribeEndpoint("https", ctx.Settings.Https, ctx.HttpsUpnp),
                    DescribeEndpoint("http", ctx.Settings.Http, ctx.HttpUpnp)
                },
                discovery = new
                {
                    advertising = ctx.Mdns.IsAdvertising,
                    serviceType = "_goldenfs._tcp",
                    instance = ctx.Mdns.InstanceName,
                    hostName = ctx.Mdns.HostName,
                    note = "Browse for _goldenfs._tcp on the local network. TXT records carry scheme, api version and whether transcoding is available."
                },
                client = new
                {
                    tlsPinned = tls,
                    selfSigned,
                    certificateDownload = tls ? "/api/tls/certificate" : null,
                    plainHttpEnabled = ctx.Settings.Http.Enabled,
                    plainHttpPort = ctx.Settings.Http.Enabled ? ctx.Settings.Http.Port : (int?)null
                },
                platformNotes = new
                {
                    web = "Every browser, including Safari on iOS, can load this server over plain HTTP from a private address. App Transport Security does not apply to browsers.",
                    native = selfSigned
                        ? "Gloss supports this transport through explicit per-server SHA-256 certificate pinning after the user verifies the fingerprint. Other native clients need an equivalent validation and pinning flow, an installed trust anchor, or a certificate from a recognised authority."
                        : tls
                            ? "This certificate is CA-issued, so native iOS clients can use it directly."
                            : "ATS is not enforced for connections to private addresses, so a native iOS app can use plain HTTP on the LAN. Add NSLocalNetworkUsageDescription to Info.plist; iOS prompts the user before allowing local network access.",
                    android = tls ? "Trust the certificate via a network security config, or use a CA-issued one."
                        : "Android blocks cleartext by default from API 28. Add a networkSecurityConfig permitting cleartext for this address, or enable TLS here."
                }
            });
        });
    }

    /// <summary>
    /// Builds one entry per listener. A warning is attached only for the http scheme, and only when
    /// that listener is both enabled and set to request UPnP.
    /// </summary>
    private static object DescribeEndpoint(string scheme, EndpointSettings endpoint, UpnpManager upnp)
    {
        // External port and address are filled in only in the Mapped state and are null otherwise.
        // The state name and message are always passed through, with the name lower-cased, so
        // Mapped becomes "mapped".
        var mapped = upnp.Status is { State: UpnpState.Mapped };
        return new
        {
            scheme,
            enabled = endpoint.Enabled,
            port = endpoint.Port,
            upnpRequested = endpoint.EnableUpnp,
            upnpState = upnp.Status.State.ToString().ToLowerInvariant(),
            upnpMessage = upnp.Status.Message,
            externalPort = mapped ? upnp.Status.ExternalPort : (int?)null,
            externalAddress = mapped ? upnp.Status.ExternalAddress?.ToString() : (string?)null,
            warning = scheme == "http" && endpoint is { Enabled: true, EnableUpnp: true }
                ? "This cleartext listener is published to the internet. Credentials and file contents are readable by anything on the network path."
                : null
        };
    }

    /// <summary>
    /// Yields three records, one for each route mapped above, in the same order.
    /// </summary>
    public IEnumerable<EndpointDoc> Describe()
    {
        yield return new EndpointDoc("GET", "/api/tls/certificate", "Download the server's public certificate in DER form, for pinning or trusting.", RequiresAuth: false,
            Notes: "Unauthenticated by necessity: a client must trust the certificate before it can complete a handshake and log in. Contains no secret material.");

        yield return new EndpointDoc("GET", "/api/tls/info", "Certificate subject, validity window, alternative names and whether it is self-signed.", RequiresAuth: true);

        yield return new EndpointDoc("GET", "/api/connectivity",
            "How to reach this server: scheme, mDNS discovery details and per-platform client notes.",
            RequiresAuth: true,
            Notes: "Includes the App Transport Security rules that decide whether a native iOS client can connect over each transport.");
    }
}
