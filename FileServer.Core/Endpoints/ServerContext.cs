/*
 * Holds the shared services and settings that route modules read when they answer requests.
 * Everything except the certificate must be supplied at construction, and only this assembly can
 * later replace the module list or the start time.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using FileServer.Core.Configuration;
using FileServer.Core.Diagnostics;
using FileServer.Core.Media;
using FileServer.Core.Networking;
using FileServer.Core.Security;
using FileServer.Core.Shares;

namespace FileServer.Core.Endpoints;

public sealed class ServerContext
{
    public required ServerSettings Settings { get; init; }

    public required ShareRegistry Shares { get; init; }

    public required AuthService Auth { get; init; }

    public required TranscodeManager Transcoder { get; init; }

    public required VideoLibrary VideoLibrary { get; init; }

    public required StreamingMonitor StreamingMonitor { get; init; }

    public required UpnpManager HttpUpnp { get; init; }

    public required UpnpManager HttpsUpnp { get; init; }

    public required MdnsAdvertiser Mdns { get; init; }

    public X509Certificate2? Certificate { get; init; }

    public IReadOnlyList<IRouteModule> Modules { get; internal set; } = Array.Empty<IRouteModule>();

    /// <summary>
    /// Defaults to the moment the context is built, so uptime counts from construction unless code
    /// in this assembly resets it.
    /// </summary>
    public DateTimeOffset StartedUtc { get; internal set; } = DateTimeOffset.UtcNow;
}
