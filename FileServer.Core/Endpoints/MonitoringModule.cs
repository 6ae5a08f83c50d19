/*
 * Serves a live report of the video streams the server is delivering or has recently delivered.
 * The GET handler takes one snapshot from the streaming monitor and builds one JSON row per
 * stream. For rows tied to an HLS session, it overlays encoder and container details from the
 * transcoder's live session. It returns those rows with summary counts and the monitor's grace
 * settings. Describe publishes matching documentation for the same route.
 */
using Microsoft.AspNetCore.Http;

namespace FileServer.Core.Endpoints;

public sealed class MonitoringModule : IRouteModule
{
    public string Name => "monitoring";
    public string Description => "Live streaming activity: client, file, route, quality and approximate play position.";
    public int Order => 90;

    public void MapRoutes(Microsoft.AspNetCore.Routing.IEndpointRouteBuilder routes, ServerContext context)
    {
        routes.MapGet("/api/monitor/streams", (ServerContext ctx) =>
        {
            // The snapshot is read once, so every count below is computed from the same list as
            // the returned rows.
            var streams = ctx.StreamingMonitor.Snapshot();
            var generated = DateTimeOffset.UtcNow;
            var rows = streams.Select(s =>
            {
                // Only rows with an HLS session id look up a transcoder session. If there is no id
                // or FindSession returns null, encoder, encoding and container fall back to the
                // values stored on the stream, and decodePipeline is null.
                var session = string.IsNullOrEmpty(s.HlsSessionId)
                    ? null
                    : ctx.Transcoder.FindSession(s.HlsSessionId);
                // Position and progress keep null when unknown and are otherwise rounded, to 2 and
                // 4 decimals. For state, direct-play rows are "serving" while OpenRequests > 0.
                // HLS rows are "requesting" if idle for 2 seconds or less, so an idle time of 3
                // gives "buffer-gap".
                return new
                {
                    id = s.Id,
                    file = s.File,
                    share = s.Share,
                    path = s.Path,
                    delivery = s.Delivery,
                    directPlay = s.DirectPlay,
                    adaptive = s.Adaptive,
                    quality = s.Quality,
                    maxQuality = s.MaxQuality,
                    videoBitrateKbps = s.VideoBitrateKbps,
                    peakBandwidthBps = s.PeakBandwidthBps,
                    audioTrack = s.AudioTrack,
                    positionSeconds = s.PositionSeconds is { } p ? Math.Round(p, 2) : (double?)null,
                    durationSeconds = Math.Round(s.DurationSeconds, 2),
                    progress = s.Progress is { } prog ? Math.Round(prog, 4) : (double?)null,
                    positionApproximate = s.PositionApproximate,
                    positionSource = s.PositionSource,
                    lastSegmentIndex = s.LastSegmentIndex,
                    segmentSeconds = s.SegmentSeconds,
                    lastRangeStartByte = s.LastRangeStartByte,
                    fileSizeBytes = s.FileSizeBytes,
                    clientIp = s.ClientIp,
                    clientType = s.ClientType,
                    userAgent = s.UserAgent,
                    authentication = s.Authentication,
                    startedUtc = s.StartedUtc,
                    lastActivityUtc = s.LastActivityUtc,
                    idleSeconds = s.IdleSeconds,
                    state = s.DirectPlay
                        ? (s.OpenRequests > 0 ? "serving" : "request-ended")
                        : (s.IdleSeconds <= 2 ? "requesting" : "buffer-gap"),
                    openRequests = s.OpenRequests,
                    bytesServed = s.BytesServed,
                    hlsSessionId = s.HlsSessionId,
                    encoder = session?.Encoder.FfmpegName ?? s.Encoder,
                    encoding = session?.IsEncoding ?? s.Encoding,
                    decodePipeline = session?.DecodePipeline,
                    container = session?.Container.ToString() ?? s.Container
                };
            }).ToList();
            // ToList runs each session lookup once before counting. Every row is either direct or
            // HLS, so direct plus hls always equals active.
            return Results.Ok(new
            {
                generatedUtc = generated,
                active = rows.Count,
                direct = rows.Count(s => s.directPlay),
                hls = rows.Count(s => !s.directPlay),
                adaptive = rows.Count(s => s.adaptive),
                staleAfterSeconds = ctx.StreamingMonitor.StaleAfterSeconds,
                directIdleGraceSeconds = ctx.StreamingMonitor.DirectIdleGraceSeconds,
                hlsIdleGraceSeconds = ctx.StreamingMonitor.HlsIdleGraceSeconds,
                transcodeSessions = ctx.Transcoder.ActiveSessionCount,
                transcodeSlots = ctx.Transcoder.MaxConcurrent,
                streams = rows
            });
        });
    }

    public IEnumerable<EndpointDoc> Describe()
    {
        // The example and notes are fixed text and are not generated from live data.
        yield return new EndpointDoc("GET", "/api/monitor/streams",
            "List video streams the server is currently/recently serving.",
            RequiresAuth: true,
            ResponseExample: "{\"active\":1,\"streams\":[{\"file\":\"Movie.mp4\",\"delivery\":\"hls\",\"adaptive\":true,\"quality\":\"1080p-6000\",\"positionSeconds\":615.0,\"clientIp\":\"192.168.1.50\",\"clientType\":\"Chromecast\"}]}",
            Notes: "This is a delivery monitor, not a receiver-playback monitor. Direct rows expire about 5 seconds after the last Range response closes; HLS rows expire after about 20 seconds without segment/playlist activity. Position is an estimate of what the server is serving, not the receiver decoder clock. Playback/session credentials are never exposed.");
    }
}
