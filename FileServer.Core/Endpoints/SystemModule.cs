/*
 * Maps two read-only JSON endpoints that report live server state, taken from the ServerContext
 * given to each handler. The status route combines settings, share, transcoder, UPnP and mDNS
 * values into one nested object. The hardware route turns the transcoder's encoder probe report
 * into a per-encoder list. Describe returns matching documentation entries for the same two paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using FileServer.Core.Media;

namespace FileServer.Core.Endpoints;

public sealed class SystemModule : IRouteModule
{
    public string Name => "system";

    public string Description => "Server status and video hardware diagnostics.";

    public int Order => 50;

    public void MapRoutes(IEndpointRouteBuilder routes, ServerContext context)
    {
        // Each value is read again on every request, so counts and states reflect the moment of
        // the call rather than startup.
        routes.MapGet("/api/system/status", (ServerContext ctx) =>
        {
            var settings = ctx.Settings;
            // Uptime is cut short by the int cast, so 90.9 seconds since StartedUtc reports as 90.
            return Results.Ok(new
            {
                serverName = settings.ServerName,
                installationId = settings.InstallationId,
                startedUtc = ctx.StartedUtc,
                uptimeSeconds = (int)(DateTimeOffset.UtcNow - ctx.StartedUtc).TotalSeconds,
                shareCount = ctx.Shares.All.Count,
                serverAllowsWrite = ctx.Shares.ServerAllowsWrite,
                transcoder = new
                {
                    ready = ctx.Transcoder.IsReady,
                    encoder = ctx.Transcoder.SelectedEncoder?.FfmpegName,
                    encoderDisplayName = ctx.Transcoder.SelectedEncoder?.DisplayName,
                    hardware = ctx.Transcoder.SelectedEncoder?.IsHardware == true,
                    codec = ctx.Transcoder.SelectedEncoder?.Codec,
                    hardwareDecode = ctx.Transcoder.HardwareDecodeEnabled,
                    pipeline = ctx.Transcoder.SelectedEncoder is null
                        ? null
                        : ctx.Transcoder.HardwareDecodeEnabled
                            ? EncoderCatalog.SupportsGpuScaling(ctx.Transcoder.SelectedEncoder.Backend)
                                ? "decode, scale and encode on the GPU"
                                : "decode and encode on the GPU, scaling on the CPU"
                            : ctx.Transcoder.SelectedEncoder.IsHardware
                                ? "encode on the GPU, decode and scaling on the CPU"
                                : "software",
                    container = ctx.Transcoder.SelectedEncoder is { } encoder
                        ? EncoderCatalog.ContainerFor(encoder) == SegmentContainer.FragmentedMp4 ? "fmp4" : "mpegts"
                        : (string?)null,
                    activeSessions = ctx.Transcoder.ActiveSessionCount,
                    activeAudioJobs = ctx.Transcoder.ActiveAudioJobs,
                    activeTotal = ctx.Transcoder.ActiveSessionCount + ctx.Transcoder.ActiveAudioJobs,
                    maxConcurrent = ctx.Transcoder.MaxConcurrent
                },
                portForwarding = new
                {
                    http = new
                    {
                        enabled = settings.Http.Enabled,
                        port = settings.Http.Port,
                        requested = settings.Http.EnableUpnp,
                        state = ctx.HttpUpnp.Status.State.ToString().ToLowerInvariant(),
                        message = ctx.HttpUpnp.Status.Message,
                        externalPort = ctx.HttpUpnp.Status.ExternalPort
                    },
                    https = new
                    {
                        enabled = settings.Https.Enabled,
                        port = settings.Https.Port,
                        requested = settings.Https.EnableUpnp,
                        state = ctx.HttpsUpnp.Status.State.ToString().ToLowerInvariant(),
                        message = ctx.HttpsUpnp.Status.Message,
                        externalPort = ctx.HttpsUpnp.Status.ExternalPort
                    }
                },
                discovery = new
                {
                    mdnsEnabled = settings.EnableMdns,
                    mdnsAdvertising = ctx.Mdns.IsAdvertising,
                    serviceInstance = ctx.Mdns.InstanceName,
                    hostName = ctx.Mdns.HostName
                }
            });
        });

        routes.MapGet("/api/system/hardware", (ServerContext ctx) =>
        {
            var report = ctx.Transcoder.Report;
            // A missing report means no probe ran. The message separates the case where Tools is
            // null, shown as ffmpeg not being installed, from the case where the encoder choice
            // came from an earlier cached selection.
            if (report is null)
            {
                return Results.Ok(new
                {
                    probed = false,
                    message = ctx.Transcoder.Tools is null
                        ? "ffmpeg is not installed."
                        : "Using a cached encoder selection; no probe has run this session.",
                    selected = ctx.Transcoder.SelectedEncoder?.FfmpegName
                });
            }

            // Lists every encoder in the report, including those that failed or were not compiled
            // in, so clients can show why each one was or was not chosen.
            return Results.Ok(new
            {
                probed = true,
                summary = report.Summary,
                gpus = report.Gpus.Select(g => new { name = g.Name, vendor = g.Vendor }),
                selected = ctx.Transcoder.SelectedEncoder?.FfmpegName,
                encoders = report.Encoders.Select(e => new
                {
                    name = e.Encoder.FfmpegName,
                    displayName = e.Encoder.DisplayName,
                    backend = EncoderCatalog.BackendId(e.Encoder.Backend),
                    codec = e.Encoder.Codec,
                    hardware = e.Encoder.IsHardware,
                    compiledIn = e.CompiledIn,
                    working = e.Working,
                    failureReason = e.FailureReason,
                    testSeconds = Math.Round(e.TestDuration.TotalSeconds, 2),
                    notes = e.Encoder.Notes
                })
            });
        });
    }

    /// <summary>
    /// These entries must be kept in step with the paths mapped in MapRoutes, because nothing here
    /// checks that they match.
    /// </summary>
    public IEnumerable<EndpointDoc> Describe() =>
    [
        new EndpointDoc("GET", "/api/system/status", "Uptime, share count, transcoder state and port-forwarding state."),
        new EndpointDoc("GET", "/api/system/hardware", "Result of the encoder probe: detected GPUs and which encoders actually work.",
            Notes: "\"working\" comes from running a real test encode, not from ffmpeg's compiled-in encoder list.")
    ];
}
