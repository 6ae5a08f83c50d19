/*
 * Serves the video HTTP API: a paged library listing, per-file media inspection, playback-token
 * URL minting, subtitle conversion to WebVTT, and HLS delivery through master playlists, media
 * playlists, init segments and media segments. Most routes resolve a share and relative path to a
 * physical file through ctx.Shares.TryResolve and then probe it through ctx.Transcoder.Probe. The
 * JSON routes describe the probe result, and the HLS routes turn it into a transcode session via
 * ResolveSessionAsync. A player is expected to walk master.m3u8, then index.m3u8, then init and
 * segment URLs. The later steps find their work only through the session id that index.m3u8 writes
 * into them, and an id the transcoder no longer knows yields 410. Playback tokens flow along the
 * same chain: the file-scoped token from /api/playback/url is copied into variant URLs, and the
 * media playlist swaps it for a session-scoped token.
 */
using System.Globalization;
using System.Text;
using FileServer.Core.Media;
using FileServer.Core.Security;
using FileServer.Core.Shares;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FileServer.Core.Endpoints;

/// <summary>
/// Video library, media inspection, playback tokens and the HLS stream itself.
/// </summary>
public sealed class VideoModule : IRouteModule
{
    /// <summary>
    /// Case-insensitive set of subtitle codec names that are handed to ffmpeg for WebVTT
    /// conversion. An embedded stream whose codec is not listed is refused with 415 by the subtitle
    /// route and is left out of the Cast track list altogether.
    /// </summary>
    private static readonly HashSet<string> WebVttConvertibleCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "subrip", "srt", "ass", "ssa", "webvtt", "mov_text", "text", "tx3g"
    };

    /// <summary>
    /// Sidecar extensions that the subtitle route accepts, compared with the leading dot and
    /// ignoring case. FindSidecarSubtitles also filters directory listings with this set, so both
    /// places stay in step.
    /// </summary>
    private static readonly HashSet<string> ConvertibleSidecarExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".vtt", ".srt", ".ass", ".ssa"
    };

    /// <inheritdoc />
    public string Name => "video";

    /// <inheritdoc />
    public string Description => "Discover video files, inspect them and stream them over HLS.";

    /// <inheritdoc />
    public int Order => 40;

    /// <inheritdoc />
    public void MapRoutes(IEndpointRouteBuilder routes, ServerContext context)
    {
        // Library page. Missing query values become offset 0, limit 100 and sort "name" before
        // Query sees them. Each item gets a relative thumbnail URL only when ffmpeg tools are
        // configured. The thumbnail URL ends in the file's modification ticks, so a changed file
        // produces a different URL.
        routes.MapGet(
            "/api/video/library",
            (string? share, string? search, int? offset, int? limit, string? sort, ServerContext ctx) =>
            {
                // Any further validation of paging or sort values is left to Query; this line only
                // substitutes defaults for absent parameters.
                var page = ctx.VideoLibrary.Query(share, search, offset ?? 0, limit ?? 100, sort ?? "name");
                // Projects each library item into a flat JSON shape. The v value is the UTC
                // modification time in ticks, for example 638400000000000000, so two versions of
                // one file never share a thumbnail URL.
                return Results.Ok(new
                {
                    page.TotalCount,
                    page.Offset,
                    page.Limit,
                    Items = page.Items.Select(v => new
                    {
                        v.ShareId,
                        v.ShareName,
                        v.RelativePath,
                        v.Name,
                        v.SizeBytes,
                        v.ModifiedUtc,
                        ThumbnailUrl = ctx.Transcoder.Tools is null
                            ? null
                            : $"/api/thumbnail?share={Uri.EscapeDataString(v.ShareId)}&path={Uri.EscapeDataString(v.RelativePath)}&width=400" +
                              $"&v={v.ModifiedUtc.UtcDateTime.Ticks}"
                    })
                });
            });

        // Mints one playback token for the file and builds absolute URLs that carry it. The
        // response covers direct play, single-rung HLS, adaptive HLS, audio-only stream, thumbnail
        // and subtitle tracks, for receivers that cannot send credentials.
        routes.MapGet(
            "/api/playback/url",
            async Task<IResult> (HttpContext http, string share, string path, string? quality, string? maxQuality, int? audio, ServerContext ctx, CancellationToken cancellationToken) =>
            {
                // An unknown share, a path outside it and a missing file all return the same
                // NotFound body.
                if (!ctx.Shares.TryResolve(share, path, out _, out var physical) || !File.Exists(physical))
                    return NotFound();

                // The probe happens before any token is issued, so a file that cannot be inspected
                // ends with 503 and no token is minted.
                var info = await ctx.Transcoder.Probe.ProbeAsync(physical, cancellationToken);
                if (info is null)
                {
                    return Results.Json(
                        new { error = "probe_failed", message = "This file could not be inspected, so no playback URL was produced." },
                        statusCode: 503);
                }

                // The token is bound to FileResource(share, path). Every URL below reuses it
                // through the shared query string, so all of them unlock only this file.
                var token = ctx.Auth.IssuePlaybackToken(AuthService.FileResource(share, path));
                var lifetime = ctx.Auth.PlaybackTokenLifetime;
                // The base URL is taken from the incoming request's scheme and Host header, so the
                // returned links point at whatever address the caller used.
                var scheme = $"{http.Request.Scheme}://{http.Request.Host}";
                var query = $"share={Uri.EscapeDataString(share)}&path={Uri.EscapeDataString(path)}&pt={Uri.EscapeDataString(token)}";
                // Picks the audio ordinal. An explicit value is clamped into range, and no value
                // means the container default. Example with three tracks and the default flag on
                // ordinal 1: audio=7 gives 2, audio=-2 gives 0, and no audio gives 1. With no
                // audio tracks the ordinal is 0 and no audio parameter is added anywhere.
                var selectedAudio = info.AudioStreams.Count == 0
                    ? 0
                    : Math.Clamp(audio ?? DefaultAudioOrdinal(info), 0, info.AudioStreams.Count - 1);
                // Direct play requires the container default track, because a progressive load
                // cannot pick another track. A file with no audio counts as default.
                var defaultAudio = info.AudioStreams.Count == 0 || selectedAudio == DefaultAudioOrdinal(info);
                // The Cast assessment supplies a pass flag, a reason code and a human reason. The
                // final direct-play flag also requires defaultAudio, and a non-default track
                // replaces the reason with selected_audio_not_default.
                var directPlay = info.AssessChromecastUltraDirectPlay();
                var directPlayable = directPlay.Safe && defaultAudio;
                var directPlayReasonCode = defaultAudio ? directPlay.ReasonCode : "selected_audio_not_default";
                var directPlayReason = defaultAudio
                    ? directPlay.Reason
                    : "The selected audio track is not the container default. The current " +
                      "progressive Cast LOAD does not describe/select alternate embedded " +
                      "audio tracks, so use HLS for this selection.";
                // Single-rung media playlist URL. The quality parameter is appended only for a
                // known preset id, so an unknown value is dropped silently and the index route
                // falls back to DefaultQuality.
                var hlsUrl = $"{scheme}/api/video/hls/index.m3u8?{query}";
                if (!string.IsNullOrWhiteSpace(quality) && QualityPresets.Exists(quality))
                    hlsUrl += "&quality=" + Uri.EscapeDataString(quality);
                // Keeps the chosen track for the transcoder, so HLS can honour a non-default track
                // even though direct play cannot.
                if (info.AudioStreams.Count > 0) hlsUrl += $"&audio={selectedAudio}";

                // Builds the response. directPlayUrl is always present, while hlsUrl and masterUrl
                // are null when the transcoder is not ready. contentType is the file's own MIME
                // type when direct play passes, and the HLS playlist type otherwise. Sidecar
                // subtitle entries carry their own tokens, built in BuildCastSubtitleTracks.
                return Results.Ok(new
                {
                    token,
                    expiresInSeconds = (int)lifetime.TotalSeconds,
                    expiresAtUtc = DateTimeOffset.UtcNow.Add(lifetime),
                    scope = "one video; this token grants nothing else",
                    baseUrl = scheme,

                    // A token-mode player needs exactly one of these.
                    browserDirectPlayable = info.AssessBrowserDirectPlay().Safe,
                    directPlayable,
                    directPlayUrl = $"{scheme}/api/file?{query}",
                    // Never hard-code video/mp4 for a direct-play response. Chromecast
                    // Ultra needs the real muxer type (for example video/x-matroska).
                    directPlayContentType = FileTypes.GetMimeType(physical),
                    directPlay = new
                    {
                        available = true,
                        safe = directPlayable,
                        status = directPlayable ? "compatible" : directPlayReasonCode,
                        reason = directPlayable ? directPlay.Reason : directPlayReason,
                        targetProfile = "chromecast-ultra",
                        audioOrdinal = selectedAudio,
                        defaultAudio
                    },
                    hlsUrl = ctx.Transcoder.IsReady ? hlsUrl : null,
                    masterUrl = ctx.Transcoder.IsReady
                        ? $"{scheme}/api/video/hls/master.m3u8?{query}" +
                          (string.IsNullOrWhiteSpace(maxQuality) || !QualityPresets.Exists(maxQuality)
                              ? string.Empty
                              : "&maxQuality=" + Uri.EscapeDataString(maxQuality)) +
                          (info.AudioStreams.Count == 0 ? string.Empty : $"&audio={selectedAudio}")
                        : null,
                    // An external receiver generally decodes the container directly and
                    // does not select embedded audio tracks through a progressive LOAD.
                    // Keep the browser's selected track here to preserve old behaviour.
                    audioUrl = $"{scheme}/api/audio/stream?{query}" +
                               (info.AudioStreams.Count == 0 ? string.Empty : $"&track={selectedAudio}"),
                    thumbnailUrl = ctx.Transcoder.Tools is null
                        ? null
                        : $"{scheme}/api/thumbnail?{query}&width=640&v={info.LastWriteTimeUtcTicks}",
                    thumbnail = ctx.Transcoder.Tools is null
                        ? null
                        : new
                        {
                            url = $"{scheme}/api/thumbnail?{query}&width=640&v={info.LastWriteTimeUtcTicks}",
                            width = 640,
                            contentType = "image/jpeg",
                            version = info.LastWriteTimeUtcTicks.ToString(CultureInfo.InvariantCulture)
                        },
                    subtitleTracks = BuildCastSubtitleTracks(ctx, scheme, share, path, physical, info, token),
                    contentType = directPlayable ? FileTypes.GetMimeType(physical) : "application/vnd.apple.mpegurl",
                    durationSeconds = Math.Round(info.Duration.TotalSeconds, 3),
                    title = Path.GetFileName(physical),
                    notes = new[]
                    {
                        "The token is bound to this share and path. Presenting it for any other file, or for browsing, is refused.",
                        "Playlists fetched with this token come back with their segment URLs already tokenised, so a player needs no further credentials.",
                        "If the caller reaches this server on a different address than the casting device will, substitute the host in these URLs; the token does not depend on it.",
                        "Changing the shared password invalidates every outstanding playback URL."
                    }
                });
            });

        // Returns a WebVTT track in one of two modes. With stream, path names a video and stream
        // is an ffprobe stream index inside it. Without stream, path names a sidecar subtitle
        // file. Playback tokens issued by BuildCastSubtitleTracks point at this route.
        routes.MapGet(
            "/api/video/subtitle.vtt",
            async Task<IResult> (string share, string path, int? stream, ServerContext ctx, CancellationToken cancellationToken) =>
            {
                if (!ctx.Shares.TryResolve(share, path, out _, out var physical) || !File.Exists(physical))
                    return NotFound();

                // A .vtt sidecar is sent unchanged before the ffmpeg check, so it works without
                // ffmpeg. This matches FindSidecarSubtitles, which offers only .vtt files when
                // ffmpeg is absent.
                if (stream is null && Path.GetExtension(physical).Equals(".vtt", StringComparison.OrdinalIgnoreCase))
                    return Results.File(physical, "text/vtt; charset=utf-8");

                // Every remaining case needs ffmpeg to convert the subtitle, so no configured
                // tools means 503.
                var ffmpeg = ctx.Transcoder.Tools;
                if (ffmpeg is null)
                {
                    return Results.Json(new
                    {
                        error = "transcoder_unavailable",
                        message = "ffmpeg is required to convert this subtitle to WebVTT."
                    }, statusCode: 503);
                }

                string[] arguments;
                // stream is matched against the probed stream Index, not against an ordinal among
                // subtitle streams. The same number is then used as an absolute input stream in
                // -map.
                if (stream is { } embeddedStream)
                {
                    // Only a file that FileTypes recognises as video may be asked for an embedded
                    // stream; anything else is a 400.
                    if (!FileTypes.IsVideo(physical))
                    {
                        return Results.BadRequest(new
                        {
                            error = "stream_requires_video",
                            message = "An embedded subtitle stream belongs to a video file."
                        });
                    }

                    // A failed probe gives null info, the null-conditional makes selected null,
                    // and the request ends as 404 just like an unknown index.
                    var info = await ctx.Transcoder.Probe.ProbeAsync(physical, cancellationToken);
                    var selected = info?.SubtitleStreams.FirstOrDefault(s => s.Index == embeddedStream);
                    if (selected is null)
                        return NotFound();
                    // Codecs outside WebVttConvertibleCodecs, such as bitmap formats, get 415
                    // rather than a conversion attempt.
                    if (!IsWebVttConvertibleCodec(selected.Codec))
                    {
                        return Results.Json(new
                        {
                            error = "unsupported_subtitle",
                            message = $"Subtitle codec '{selected.Codec}' cannot be represented as a Cast WebVTT text track."
                        }, statusCode: 415);
                    }

                    // The -v error setting keeps stderr to real errors for the failure detail
                    // below, and -nostdin stops ffmpeg reading the request's console. Output goes
                    // to stdout as "-" in WebVTT format, so the result is read back as one string.
                    arguments =
                    [
                        "-v", "error", "-nostdin",
                        "-i", physical,
                        "-map", $"0:{embeddedStream}",
                        "-c:s", "webvtt",
                        "-f", "webvtt", "-"
                    ];
                }
                else
                {
                    // A .vtt file without stream already returned above, so only .srt, .ass and
                    // .ssa reach the conversion. Any other file gets 415.
                    if (!IsConvertibleSidecar(physical))
                    {
                        return Results.Json(new
                        {
                            error = "unsupported_subtitle",
                            message = "Only WebVTT, SRT, ASS and SSA sidecar subtitles can be sent as Cast text tracks."
                        }, statusCode: 415);
                    }

                    // A sidecar is opened as its own input, and 0:s:0 takes the first subtitle
                    // stream ffmpeg finds in it.
                    arguments =
                    [
                        "-v", "error", "-nostdin",
                        "-i", physical,
                        "-map", "0:s:0",
                        "-c:s", "webvtt",
                        "-f", "webvtt", "-"
                    ];
                }

                // Subtitle conversion draws from the same slot pool as audio transcodes. When none
                // is free the request ends with 503 and ffmpeg is not started.
                if (!ctx.Transcoder.TryAcquireAudioSlot(out var slot))
                {
                    return Results.Json(new
                    {
                        error = "transcode_capacity",
                        message = "The server is at its configured FFmpeg capacity. Try the subtitle again shortly."
                    }, statusCode: 503);
                }

                ProcessResult result;
                // The slot is disposed as soon as ffmpeg exits, before the response is built, so
                // it is held only for the process lifetime.
                using (slot)
                {
                    // ffmpeg gets a 30-second limit and the request's cancellation token. Its
                    // whole stdout is captured in memory as text.
                    result = await ProcessRunner.RunAsync(ffmpeg.FfmpegPath, arguments, TimeSpan.FromSeconds(30), cancellationToken);
                }

                // A zero exit with empty or whitespace output still counts as a failure, because
                // an empty track is no usable result.
                if (!result.Succeeded || string.IsNullOrWhiteSpace(result.StandardOutput))
                {
                    var tail = result.StandardError.Trim();
                    // Keeps only the last 600 characters of stderr. For example, 1000 characters
                    // of stderr shrink to characters 400 through 999, where the final error
                    // usually is.
                    if (tail.Length > 600) tail = tail[^600..];
                    return Results.Json(new
                    {
                        error = "subtitle_conversion_failed",
                        message = "ffmpeg could not convert this subtitle to WebVTT.",
                        detail = tail
                    }, statusCode: 422);
                }

                // Sent with an explicit UTF-8 charset so receivers decode non-ASCII cues
                // correctly.
                return Results.Text(result.StandardOutput, "text/vtt; charset=utf-8", Encoding.UTF8);
            });

        // Only marks the library cache invalid; no share is walked during this request.
        routes.MapPost(
            "/api/video/rescan",
            (ServerContext ctx) =>
            {
                // The rebuild is deferred to the next library query.
                ctx.VideoLibrary.Invalidate();
                return Results.Ok(new { ok = true, message = "The library will be rebuilt on the next request." });
            });

        // Full inspection for the logged-in player. URLs here are relative and carry no token,
        // unlike /api/playback/url.
        routes.MapGet(
            "/api/video/info",
            async Task<IResult> (string share, string path, ServerContext ctx, CancellationToken cancellationToken) =>
            {
                // Same resolve-and-exists gate as the other file routes, with the same 404 body.
                if (!ctx.Shares.TryResolve(share, path, out _, out var physical) || !File.Exists(physical))
                    return NotFound();

                var info = await ctx.Transcoder.Probe.ProbeAsync(physical, cancellationToken);
                // The 503 message tells apart a missing ffprobe from a file ffprobe could not
                // read, using Probe.IsAvailable.
                if (info is null)
                {
                    return Results.Json(new
                    {
                        error = "probe_failed",
                        message = ctx.Transcoder.Probe.IsAvailable
                            ? "ffprobe could not read this file."
                            : "ffmpeg is not installed, so media cannot be inspected."
                    }, statusCode: 503);
                }

                // Builds the quality ladder from the source height, capped by the transcoder's
                // maximum. An audio-only file passes height 0.
                var ladder = QualityPresets.LadderFor(info.Video?.Height ?? 0, ctx.Transcoder.MaxLadderHeight);
                // Both assessments are reported side by side: the Cast result drives
                // directPlayable, and the browser result drives browserDirectPlayable.
                var castDirectPlay = info.AssessChromecastUltraDirectPlay();
                var browserDirectPlay = info.AssessBrowserDirectPlay();
                var ultraDirectPlayable = castDirectPlay.Safe;
                var browserDirectPlayable = browserDirectPlay.Safe;

                // recommendedQuality comes from DefaultQuality, which is capped by the configured
                // default preset. bestSupportedQuality comes from RecommendQuality, which is
                // capped at 1080 lines. The two can differ. Audio streams expose both their
                // position as ordinal, used by the audio parameters, and their ffprobe index.
                return Results.Ok(new
                {
                    id = Path.GetFileName(physical),
                    share,
                    relativePath = path,
                    fileSizeBytes = info.FileSizeBytes,
                    durationSeconds = Math.Round(info.Duration.TotalSeconds, 3),
                    container = info.ContainerFormat,
                    overallBitrateBps = info.OverallBitrateBps,
                    video = info.Video is null ? null : new
                    {
                        codec = info.Video.Codec,
                        width = info.Video.Width,
                        height = info.Video.Height,
                        frameRate = info.Video.FrameRate,
                        bitrateBps = info.Video.BitrateBps,
                        pixelFormat = info.Video.PixelFormat,
                        profile = info.Video.Profile,
                        level = info.Video.Level,
                        codecTag = info.Video.CodecTag
                    },
                    audioStreams = info.AudioStreams.Select((a, i) => new
                    {
                        ordinal = i,
                        index = a.Index,
                        codec = a.Codec,
                        channels = a.Channels,
                        language = a.Language,
                        title = a.Title,
                        isDefault = a.IsDefault
                    }),
                    subtitleStreams = info.SubtitleStreams.Select(s => new
                    {
                        index = s.Index,
                        codec = s.Codec,
                        language = s.Language,
                        title = s.Title
                    }),

                    directStreamAvailable = true,
                    directPlayable = ultraDirectPlayable,
                    browserDirectPlayable,
                    directPlayUrl = $"/api/file?share={Uri.EscapeDataString(share)}&path={Uri.EscapeDataString(path)}",
                    contentType = FileTypes.GetMimeType(physical),
                    directPlay = new
                    {
                        available = true,
                        targetProfile = "chromecast-ultra",
                        ultraDirectPlayable,
                        browserDirectPlayable,
                        reasonCode = castDirectPlay.ReasonCode,
                        reason = castDirectPlay.Reason,
                        browserReasonCode = browserDirectPlay.ReasonCode,
                        browserReason = browserDirectPlay.Reason
                    },
                    hlsAvailable = ctx.Transcoder.IsReady,
                    hlsUrl = ctx.Transcoder.IsReady
                        ? $"/api/video/hls/index.m3u8?share={Uri.EscapeDataString(share)}&path={Uri.EscapeDataString(path)}"
                        : null,
                    masterUrl = ctx.Transcoder.IsReady
                        ? $"/api/video/hls/master.m3u8?share={Uri.EscapeDataString(share)}&path={Uri.EscapeDataString(path)}"
                        : null,
                    thumbnailUrl = ctx.Transcoder.Tools is null
                        ? null
                        : $"/api/thumbnail?share={Uri.EscapeDataString(share)}&path={Uri.EscapeDataString(path)}&width=640&v={info.LastWriteTimeUtcTicks}",
                    thumbnail = ctx.Transcoder.Tools is null
                        ? null
                        : new
                        {
                            url = $"/api/thumbnail?share={Uri.EscapeDataString(share)}&path={Uri.EscapeDataString(path)}&width=640&v={info.LastWriteTimeUtcTicks}",
                            width = 640,
                            contentType = "image/jpeg",
                            version = info.LastWriteTimeUtcTicks.ToString(CultureInfo.InvariantCulture)
                        },
                    qualities = ladder.Select(p => new
                    {
                        id = p.Id,
                        name = p.DisplayName,
                        height = p.Height,
                        videoBitrateKbps = p.VideoBitrateKbps,
                        guidance = p.Guidance
                    }),
                    recommendedQuality = DefaultQuality(info, ctx.Transcoder).Id,
                    bestSupportedQuality = RecommendQuality(info, ctx.Transcoder.MaxLadderHeight).Id,
                    hardwareDecode = ctx.Transcoder.SelectedEncoder is { } encoder ? new
                    {
                        encoder = encoder.FfmpegName,
                        label = encoder.DisplayName,
                        hardware = encoder.IsHardware,
                        backend = EncoderCatalog.BackendId(encoder.Backend)
                    } : null
                });
            });

        // Adaptive master playlist. Each listed rung becomes a variant pointing at index.m3u8 with
        // a fixed quality, the same audio ordinal and adaptive=true. Requesting this playlist
        // starts no transcode.
        routes.MapGet(
            "/api/video/hls/master.m3u8",
            async Task<IResult> (HttpContext http, string share, string path, string? maxQuality, int? audio, ServerContext ctx, CancellationToken cancellationToken) =>
            {
                if (!ctx.Shares.TryResolve(share, path, out _, out var physical) || !File.Exists(physical))
                    return NotFound();
                var info = await ctx.Transcoder.Probe.ProbeAsync(physical, cancellationToken);
                // A file without a video stream cannot have rungs, so it is 404 here rather than
                // an empty playlist.
                if (info?.Video is null) return NotFound();
                // The ladder is built from source height, then cut at maxQuality, then passed with
                // 4 to AdaptiveSubset, which yields the rungs listed below.
                var ladder = QualityPresets.AdaptiveSubset(
                    QualityPresets.CapTo(QualityPresets.LadderFor(info.Video.Height, ctx.Transcoder.MaxLadderHeight), maxQuality), 4);
                // Same clamping rule as the playback URL route, so every variant asks for the same
                // track.
                var audioOrdinal = info.AudioStreams.Count == 0
                    ? 0
                    : Math.Clamp(audio ?? DefaultAudioOrdinal(info), 0, info.AudioStreams.Count - 1);
                // The master is where the programme the viewer chose is recorded; the
                // media playlist is what reports the watch itself.
                ctx.StreamingMonitor.ObserveAdaptiveMaster(http, share, path, physical, info, audioOrdinal, maxQuality);

                var builder = new StringBuilder();
                // The header declares protocol version 3 and independent segments, so a player may
                // start decoding any segment on its own.
                builder.AppendLine("#EXTM3U");
                builder.AppendLine("#EXT-X-VERSION:3");
                builder.AppendLine("#EXT-X-INDEPENDENT-SEGMENTS");

                // Width example: a 1920x1080 source at a 720 rung gives 1920*720/1080 = 1280,
                // halved to 640, rounded and doubled back to 1280. A 1918-wide source gives
                // 1278.67/2 = 639.33, so 639*2 = 1278. The result is always even, and a height of
                // 0 leaves width 0.
                foreach (var preset in ladder)
                {
                    // Height is what the user reasons about; width follows the source's aspect.
                    var width = info.Video.Height > 0
                        ? (int)Math.Round(info.Video.Width * (double)preset.Height / info.Video.Height / 2.0) * 2
                        : 0;
                    // What a device checks before it starts downloading.
                    var codecs = EncoderCatalog.CodecsAttribute(
                        ctx.Transcoder.SelectedEncoder?.Codec ?? "h264",
                        width, preset.Height, info.Video.FrameRate,
                        info.AudioStreams.Count > 0);
                    // BANDWIDTH takes the preset's peak rate and AVERAGE-BANDWIDTH its average
                    // rate, both in bits per second.
                    builder.Append("#EXT-X-STREAM-INF:BANDWIDTH=").Append(preset.PeakBandwidthBps);
                    builder.Append(",AVERAGE-BANDWIDTH=").Append(preset.AverageBandwidthBps);
                    // RESOLUTION is written only when a width could be computed.
                    if (width > 0) builder.Append(",RESOLUTION=").Append(width).Append('x').Append(preset.Height);
                    builder.Append(",CODECS=\"").Append(codecs).AppendLine("\"");
                    // Variant URLs are relative, so a player resolves them against the master's
                    // location under /api/video/hls/.
                    builder.Append("index.m3u8?share=").Append(Uri.EscapeDataString(share))
                           .Append("&path=").Append(Uri.EscapeDataString(path))
                           .Append("&quality=").Append(preset.Id)
                           // Marks every variant as part of one adaptive viewing.
                           .Append("&adaptive=true");
                    if (info.AudioStreams.Count > 0) builder.Append("&audio=").Append(audioOrdinal);
                    // When the request itself came with a playback token, that token is copied
                    // into every variant URL. A cookie session adds nothing, and the index route
                    // then mints a session-scoped token from it.
                    if (http.Items.TryGetValue(AuthenticationGate.PlaybackTokenItem, out var playbackValue) &&
                        playbackValue is string playbackToken)
                    {
                        builder.Append('&').Append("pt").Append('=')
                               .Append(Uri.EscapeDataString(playbackToken));
                    }
                    // Ends the variant URL line that follows each STREAM-INF line.
                    builder.AppendLine();
                }

                return PlaylistResult(builder.ToString());
            });

        // Media playlist for one rung. It finds or starts a transcode session, records the watch,
        // and writes segment and init URLs naming that session.
        routes.MapGet(
            "/api/video/hls/index.m3u8",
            async Task<IResult> (HttpContext http, string share, string path, string? quality, int? audio, bool? adaptive, ServerContext ctx, CancellationToken cancellationToken) =>
            {
                var lookup = await ResolveSessionAsync(ctx, share, path, quality, audio, cancellationToken);
                // Any error from ResolveSessionAsync goes back unchanged: 404, 422 or 503
                // depending on where the lookup stopped.
                if (lookup.Error is not null) return lookup.Error;

                // ResolveSessionAsync returns exactly one non-null field, so a null Error means
                // Session is set.
                var hls = lookup.Session!;
                var id = hls.Id;
                // Captured outside the lambda so every segment line uses the session's own suffix,
                // ts or m4s, which the segment route's constraint accepts.
                var extension = hls.SegmentExtension;
                // This is the watch event; the media playlist speaks for the segments
                // that follow it.
                ctx.StreamingMonitor.ObserveHlsPlaylist(
                    http, share, path, hls, hls.AudioStreamIndex, adaptive ?? false);
                // Segment URLs are built below against the session's own output format,
                // whose suffix is exactly what the callback's `extension` must be.
                // Playback tokens are minted per resource, so the URLs handed out here
                // have to name this exact session. No-op for session cookies.
                var segmentSuffix = string.Empty;
                var tokenSuffix = string.Empty;
                // A session token is minted only for token-authenticated requests. Segment URLs
                // already have ?session= and so append with &, while the init URL has no query and
                // so starts with ?.
                if (http.Items.ContainsKey(AuthenticationGate.PlaybackTokenItem))
                {
                    var escaped = Uri.EscapeDataString(ctx.Auth.IssuePlaybackToken(AuthService.SessionResource(id)));
                    segmentSuffix = $"&pt={escaped}";
                    tokenSuffix = $"?pt={escaped}";
                }

                // Example URLs for session abc, m4s output and index 5:
                // "segment/5.m4s?session=abc&pt=..." and "init/abc.mp4?pt=...". Both are relative
                // to index.m3u8.
                return PlaylistResult(hls.BuildPlaylist(
                    index => $"segment/{index}.{extension}?session={id}{segmentSuffix}",
                    $"init/{id}.mp4{tokenSuffix}"));
            });

        // Serves the fMP4 init segment for a live session. An unknown id is 410, and a TS session
        // is 404 because TS segments have no init segment.
        routes.MapGet(
            "/api/video/hls/init/{session}.mp4",
            async Task<IResult> (HttpContext http, string session, ServerContext ctx, CancellationToken cancellationToken) =>
            {
                var hls = ctx.Transcoder.FindSession(session);
                if (hls is null) return SessionExpired();
                // The monitor records the init fetch before the applicability check, so TS
                // sessions are recorded too.
                ctx.StreamingMonitor.ObserveHlsInit(http, hls);
                if (!hls.RequiresInitSegment)
                {
                    return Results.Json(
                        new { error = "not_applicable", message = "This stream uses MPEG-TS segments, which need no init segment." },
                        statusCode: 404);
                }

                string? initPath;
                // 499 is not a standard status; it marks a request abandoned by the client while
                // waiting on the encoder.
                try { initPath = await hls.GetInitSegmentAsync(cancellationToken); }
                catch (OperationCanceledException) { return Results.StatusCode(499); }
                // A null path means the encoder gave up or timed out, and the last encoder error
                // travels back as detail.
                return initPath is null
                    ? Results.Json(
                        new { error = "init_unavailable", message = "The encoder did not produce an init segment in time.", detail = hls.LastEncoderError },
                        statusCode: 503)
                    : Results.File(initPath, contentType: "video/mp4");
            });

        // The route constraint accepts only .ts and .m4s. Beyond that the extension is not read,
        // and the content type comes from the session itself. session arrives as a query
        // parameter.
        routes.MapGet(
            "/api/video/hls/segment/{index:int}.{extension:regex(^(ts|m4s)$)}",
            async Task<IResult> (HttpContext http, int index, string session, ServerContext ctx, CancellationToken cancellationToken) =>
            {
                var hls = ctx.Transcoder.FindSession(session);
                // Unknown or reclaimed session ids get 410, which tells the player to fetch the
                // playlist again and thus get a fresh session.
                if (hls is null) return SessionExpired();

                string? fileSystemPath;
                try
                {
                    // Waits until the encoder has written the requested segment, or gives up and
                    // returns null.
                    fileSystemPath = await hls.GetSegmentAsync(index, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // The client moved elsewhere; the session stays warm for it.
                    return Results.StatusCode(499);
                }

                // A segment not produced in time is a 503 with the encoder's last error, so a
                // player may retry.
                if (fileSystemPath is null)
                {
                    return Results.Json(
                        new { error = "segment_unavailable", message = "The encoder did not produce that segment in time.", detail = hls.LastEncoderError },
                        statusCode: 503);
                }

                // The size feeds only the monitor. A file that cannot be measured counts as 0
                // bytes and is still served.
                var size = 0L;
                try { size = new FileInfo(fileSystemPath).Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                ctx.StreamingMonitor.ObserveHlsSegment(http, hls, index, size);
                return Results.File(fileSystemPath, contentType: hls.SegmentMimeType);
            });

        // Diagnostic snapshot of live transcode sessions. idleSeconds is whole seconds since the
        // last access, truncated toward zero.
        routes.MapGet(
            "/api/video/sessions",
            (ServerContext ctx) => Results.Ok(new
            {
                activeSessions = ctx.Transcoder.ActiveSessionCount,
                maxConcurrent = ctx.Transcoder.MaxConcurrent,
                sessions = ctx.Transcoder.ActiveSessions.Select(s => new
                {
                    id = s.Id,
                    file = Path.GetFileName(s.SourcePath),
                    quality = s.Preset.Id,
                    encoder = s.Encoder.FfmpegName,
                    hardwareDecode = s.HardwareDecode,
                    framesOnGpu = s.FramesOnGpu,
                    hardwareDecodeFallback = s.HardwareDecodeFallbackReason,
                    decodePipeline = s.DecodePipeline,
                    aggressiveRepair = s.AggressiveRepairEnabled,
                    repairFallback = s.RepairFallbackReason,
                    encoding = s.IsEncoding,
                    lastEncoderError = s.LastEncoderError,
                    segments = s.SegmentCount,
                    idleSeconds = (int)(DateTimeOffset.UtcNow - s.LastAccessUtc).TotalSeconds
                })
            }));
    }

    /// <summary>The probe/preset lookup shared by the playlist and segment routes.</summary>
    private readonly record struct SessionLookup(HlsSession? Session, IResult? Error);

    /// <summary>
    /// The lookup behind the media playlist runs its checks in a fixed order: resolve the path,
    /// require a ready transcoder, require a video stream, require a positive duration, then pick
    /// preset and audio and ask for a session. Each failure returns its own error, and a null
    /// session means capacity.
    /// </summary>
    private static async Task<SessionLookup> ResolveSessionAsync(
        ServerContext ctx, string share, string path, string? quality, int? audio, CancellationToken token)
    {
        if (!ctx.Shares.TryResolve(share, path, out _, out var physical) || !File.Exists(physical))
            return new SessionLookup(null, NotFound());
        // Checked before probing, so a server without ffmpeg answers 503 without running a probe.
        if (!ctx.Transcoder.IsReady)
        {
            return new SessionLookup(null, Results.Json(
                new { error = "transcoder_unavailable", message = "ffmpeg is not configured, so transcoding is unavailable. Use the direct play URL instead." },
                statusCode: 503));
        }

        var info = await ctx.Transcoder.Probe.ProbeAsync(physical, token);
        // A failed probe and an audio-only file both end as 404.
        if (info?.Video is null) return new SessionLookup(null, NotFound());
        // A playlist covers the whole duration, so zero or negative duration gives 422.
        if (info.Duration <= TimeSpan.Zero)
        {
            return new SessionLookup(null, Results.Json(
                new { error = "unknown_duration", message = "This file has no readable duration, so an HLS playlist cannot be built. Use direct play." },
                statusCode: 422));
        }

        // An unknown or missing quality id falls back to DefaultQuality instead of failing.
        var preset = quality is not null && QualityPresets.Exists(quality)
            ? QualityPresets.Get(quality)
            : DefaultQuality(info, ctx.Transcoder);
        var audioOrdinal = info.AudioStreams.Count == 0
            ? 0
            : Math.Clamp(audio ?? DefaultAudioOrdinal(info), 0, info.AudioStreams.Count - 1);
        // A null session is reported as every transcode slot being busy, quoting MaxConcurrent in
        // the message.
        var hls = await ctx.Transcoder.GetOrCreateSessionAsync(physical, info, preset, audioOrdinal, token);
        return hls is null
            ? new SessionLookup(null, Results.Json(
                new { error = "at_capacity", message = $"All {ctx.Transcoder.MaxConcurrent} transcode slots are busy. Try again shortly." },
                statusCode: 503))
            : new SessionLookup(hls, null);
    }

    /// <summary>
    /// A null codec becomes an empty string, which is never in the set.
    /// </summary>
    private static bool IsWebVttConvertibleCodec(string codec)
        => WebVttConvertibleCodecs.Contains(codec ?? string.Empty);

    private static bool IsConvertibleSidecar(string path)
        => ConvertibleSidecarExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Builds the Cast text track list. Embedded tracks come first, and only when ffmpeg exists,
    /// since they always need conversion; sidecars follow. Ids run 1, 2, 3 across both groups.
    /// Embedded URLs reuse the video's token because their path is the video. Each sidecar gets its
    /// own token bound to its own file.
    /// </summary>
    private static IReadOnlyList<CastSubtitleTrackResponse> BuildCastSubtitleTracks(
        ServerContext ctx, string baseUrl, string share, string relativeVideoPath,
        string physicalVideoPath, MediaInfo media, string videoToken)
    {
        var tracks = new List<CastSubtitleTrackResponse>();
        var nextId = 1;

        if (ctx.Transcoder.Tools is not null)
        {
            // The ordinal is taken before filtering, so it is the position among all subtitle
            // streams. For streams [pgs, subrip], only subrip is kept, with SourceOrdinal 1 and Id
            // 1.
            var embedded = media.SubtitleStreams
                .Select((subtitle, ordinal) => (subtitle, ordinal))
                .Where(pair => IsWebVttConvertibleCodec(pair.subtitle.Codec));
            foreach (var (subtitle, ordinal) in embedded)
            {
                // Embedded tracks take their language only from the stream tag; there is no file
                // name to fall back on.
                var language = NormaliseCastLanguage(subtitle.Language, null);
                // The display name prefers the title, then the raw language tag, then "Subtitle N"
                // where N is the Id about to be assigned.
                var name = !string.IsNullOrWhiteSpace(subtitle.Title) ? subtitle.Title.Trim()
                    : !string.IsNullOrWhiteSpace(subtitle.Language) ? subtitle.Language.Trim()
                    : $"Subtitle {nextId}";
                var query = $"share={Uri.EscapeDataString(share)}&path={Uri.EscapeDataString(relativeVideoPath)}" +
                            $"&stream={subtitle.Index}&pt={Uri.EscapeDataString(videoToken)}";
                tracks.Add(new CastSubtitleTrackResponse(
                    Id: nextId++,
                    Url: $"{baseUrl}/api/video/subtitle.vtt?{query}",
                    ContentType: "text/vtt",
                    Name: name,
                    Language: language,
                    Source: "embedded",
                    SourceOrdinal: ordinal));
            }
        }

        // Whether ffmpeg is configured decides whether non-.vtt sidecars are offered at all.
        foreach (var subtitle in FindSidecarSubtitles(relativeVideoPath, physicalVideoPath, ctx.Transcoder.Tools is not null))
        {
            var subtitleToken = ctx.Auth.IssuePlaybackToken(
                AuthService.FileResource(share, subtitle.RelativePath));
            // Sidecars have no tag, so the language comes from a trailing file-name segment such
            // as .en.
            var language = NormaliseCastLanguage(null, subtitle.Name);
            var query = $"share={Uri.EscapeDataString(share)}" +
                        $"&path={Uri.EscapeDataString(subtitle.RelativePath)}" +
                        $"&pt={Uri.EscapeDataString(subtitleToken)}";
            tracks.Add(new CastSubtitleTrackResponse(
                Id: nextId++,
                Url: $"{baseUrl}/api/video/subtitle.vtt?{query}",
                ContentType: "text/vtt",
                Name: subtitle.Name,
                Language: language,
                Source: "sidecar",
                SourceOrdinal: null));
        }

        return tracks;
    }

    /// <summary>
    /// Listing failures from IO or permissions yield an empty list, so a locked folder means no
    /// sidecars rather than a failed playback request.
    /// </summary>
    private static List<string> SafeList(string directory)
    {
        try { return Directory.EnumerateFiles(directory).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return []; }
    }

    /// <summary>
    /// One entry of subtitleTracks in the playback URL response. SourceOrdinal is set only for
    /// embedded tracks.
    /// </summary>
    private sealed record CastSubtitleTrackResponse(
        int Id, string Url, string ContentType, string Name, string Language, string Source, int? SourceOrdinal);

    /// <summary>
    /// RelativePath is share-relative with forward slashes; Name is the bare file name used as the
    /// track label.
    /// </summary>
    private sealed record SidecarSubtitle(string RelativePath, string Name);

    /// <summary>
    /// Finds sidecar subtitles in the video's own directory. Subtitles whose name
    /// does not match the video are returned only when that folder holds exactly
    /// one video, an unambiguous release layout.
    /// </summary>
    private static IReadOnlyList<SidecarSubtitle> FindSidecarSubtitles(
        string relativeVideoPath, string physicalVideoPath, bool ffmpegAvailable)
    {
        // A video at a drive or volume root may have no directory name, and then no sidecars are
        // searched.
        var directory = Path.GetDirectoryName(physicalVideoPath);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            return [];

        // Keeps files with a convertible extension. Without ffmpeg only .vtt is kept, since
        // nothing else could be served.
        var files = SafeList(directory);
        var subtitles = files
            .Where(file => ConvertibleSidecarExtensions.Contains(Path.GetExtension(file)))
            .Where(file => ffmpegAvailable ||
                Path.GetExtension(file).Equals(".vtt", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (subtitles.Count == 0) return [];

        // Match example for video "Movie.mkv", giving target "movie": "Movie.srt" matches,
        // "movie.EN.forced.ass" matches through the "movie." prefix, and "Movie2.srt" does not.
        var target = Path.GetFileNameWithoutExtension(physicalVideoPath).ToLowerInvariant();
        var related = subtitles
            .Where(file =>
            {
                var stem = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                return stem == target || stem.StartsWith(target + ".", StringComparison.Ordinal);
            })
            .ToList();
        // The folder fallback counts every file the listing returned, not only subtitles, and
        // applies only when nothing matched by name.
        if (related.Count == 0 && files.Count(FileTypes.IsVideo) == 1)
            related = subtitles;

        // Example: "Films\\A\\Movie.mkv" gives "Films/A", so a sidecar becomes
        // "Films/A/Movie.en.srt". A video at the share root gives an empty folder and a bare file
        // name.
        var relativeFolder = Path.GetDirectoryName(relativeVideoPath)?.Replace('\\', '/').Trim('/');
        // Sorted by file name ignoring case, so track ids stay stable between calls.
        return related
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .Select(file =>
            {
                var fileName = Path.GetFileName(file);
                return new SidecarSubtitle(
                    string.IsNullOrEmpty(relativeFolder) ? fileName : relativeFolder + "/" + fileName,
                    fileName);
            })
            .ToList();
    }

    /// <summary>
    /// Returns a BCP-47 subtag or the Cast "und" sentinel. ffprobe and file
    /// naming are allowed to disagree; do not put an arbitrary ISO 639-2 label
    /// into a Cast locale field and present it as a language.
    /// </summary>
    private static string NormaliseCastLanguage(string? taggedLanguage, string? fileName)
    {
        // The stream tag wins when it parses. Otherwise the last dot segment of the file name is
        // tried, and "und" is the fallback.
        if (AsLanguageTag(taggedLanguage) is { } tagged)
            return tagged;
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            // Example: "Movie.pt_BR.srt" gives "Movie.pt_BR", then parts [Movie, pt_BR], then
            // "pt-BR". "Movie.srt" has one part and ends as "und".
            var parts = Path.GetFileNameWithoutExtension(fileName)
                .Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length > 1 && AsLanguageTag(parts[^1]) is { } suffix)
                return suffix;
        }
        return "und";
    }

    private static string? AsLanguageTag(string? candidate)
    {
        // Input is trimmed, underscores become hyphens and everything is lowercased before
        // matching, so "ZH_cn" reaches the first alias check as "zh-cn".
        if (string.IsNullOrWhiteSpace(candidate)) return null;
        var value = candidate.Trim().Replace('_', '-').ToLowerInvariant();
        if (value is "chs" or "sc" or "zh-cn" or "zh-hans") return "zh-Hans";
        if (value is "cht" or "tc" or "zh-tw" or "zh-hant") return "zh-Hant";
        // Bare two- or three-letter alphabetic codes pass through lowercase, for example "en" or
        // "eng"; "forced" is too long and falls through.
        if (value.Length is 2 or 3 && value.All(char.IsLetter)) return value;
        // Only a two-part tag is accepted, with a two- or three-letter alphabetic primary subtag.
        var parts = value.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2 && parts[0].Length is 2 or 3 && parts[0].All(char.IsLetter))
        {
            // A four-letter second part is title-cased as a script, for example "sr-latn" to
            // "sr-Latn". A shorter one is uppercased as a region, for example "en-us" to "en-US".
            var region = parts[1].Length == 4 ? char.ToUpperInvariant(parts[1][0]) + parts[1][1..] : parts[1].ToUpperInvariant();
            // Validated after formatting: the second part must be 2 to 4 letters, so "es-419" is
            // rejected and returns null.
            if (parts[1].Length is >= 2 and <= 4 && parts[1].All(char.IsLetter))
                return $"{parts[0]}-{region}";
        }
        return null;
    }

    /// <summary>
    /// Returns the first audio ordinal flagged default, or 0 when none is flagged. Flags [no, yes,
    /// yes] give 1.
    /// </summary>
    private static int DefaultAudioOrdinal(MediaInfo media)
    {
        for (int i = 0; i < media.AudioStreams.Count; i++)
            if (media.AudioStreams[i].IsDefault) return i;
        return 0;
    }

    /// <summary>Default rung: the highest admitted rung the source can actually fill.</summary>
    private static QualityPreset DefaultQuality(MediaInfo media, TranscodeManager transcoder)
    {
        // The source-height ladder is cut at the configured default preset, and its top remaining
        // rung is returned. A 720-line source with a 1080 default yields the 720 rung.
        var ladder = QualityPresets.CapTo(
            QualityPresets.LadderFor(media.Video?.Height ?? 0, transcoder.MaxLadderHeight),
            transcoder.DefaultQualityId);
        return ladder[^1];
    }

    /// <summary>The rung a viewer would normally be steered to: at most 1080p.</summary>
    private static QualityPreset RecommendQuality(MediaInfo media, int maxHeight)
    {
        // Takes the highest rung at or under 1080 lines. For a ladder of 480, 720, 1080 and 2160
        // that is 1080. If every rung is taller, the first rung is used.
        var ladder = QualityPresets.LadderFor(media.Video?.Height ?? 0, maxHeight);
        return ladder.LastOrDefault(p => p.Height <= 1080) ?? ladder[0];
    }

    /// <summary>
    /// Every playlist response uses the HLS MIME type with UTF-8 text.
    /// </summary>
    private static IResult PlaylistResult(string playlist)
        => Results.Text(playlist, "application/vnd.apple.mpegurl", Encoding.UTF8);

    /// <summary>
    /// Shared 404 body for an unresolvable share or path, a missing file or a file without a video
    /// stream.
    /// </summary>
    private static IResult NotFound()
        => Results.Json(new { error = "not_found", message = "No such share, path or video." }, statusCode: 404);

    /// <summary>
    /// 410 tells the player to reload the playlist, which creates a session through
    /// ResolveSessionAsync.
    /// </summary>
    private static IResult SessionExpired()
        => Results.Json(new { error = "session_expired", message = "That transcode session has expired. Reload the playlist." }, statusCode: 410);

    /// <inheritdoc />
    public IEnumerable<EndpointDoc> Describe()
    {
        // Static documentation entries for this module's routes. They do not take part in routing,
        // so route behaviour is decided only by MapRoutes above and the two must be kept in step
        // by hand.
        yield return new EndpointDoc(
            "GET",
            "/api/video/library",
            "List every video file found across the shares.",
            RequiresAuth: true,
            Parameters: new[]
            {
                new ParamDoc("share", "query", "string", "Restrict to one share id.", Required: false),
                new ParamDoc("search", "query", "string", "Filter by name; all space-separated terms must match.", Required: false),
                new ParamDoc("offset", "query", "int", "Paging offset. Default 0.", Required: false),
                new ParamDoc("limit", "query", "int", "Page size, 1-500. Default 100.", Required: false),
                new ParamDoc("sort", "query", "string", "name, newest, oldest, largest or smallest.", Required: false)
            },
            Notes: "Results are cached for two minutes. Files under 1 MB are skipped. Each item includes a versioned thumbnailUrl when ffmpeg is available.");
        // Documents the token-minting route, including that the audio parameter is an ordinal
        // rather than an ffprobe stream index.
        yield return new EndpointDoc(
            "GET",
            "/api/playback/url",
            "Mint a self-authenticating URL for one video, for a device that cannot log in.",
            RequiresAuth: true,
            Parameters: new[]
            {
                new ParamDoc("share", "query", "string", "Share id.", Required: true),
                new ParamDoc("path", "query", "string", "Path relative to the share root.", Required: true),
                new ParamDoc("quality", "query", "string", "Pins the single-rung hlsUrl to this preset.", Required: false),
                new ParamDoc("maxQuality", "query", "string", "Caps the adaptive masterUrl at this preset, leaving the player free to adapt below it.", Required: false),
                new ParamDoc("audio", "query", "int", "Zero-based audio track index.", Required: false)
            },
            ResponseExample: "{\"token\":\"...\",\"expiresInSeconds\":43200,\"directPlayUrl\":\"http://host:8420/api/file?share=..&path=..&pt=..\",\"hlsUrl\":\"...\",\"thumbnailUrl\":\".../api/thumbnail?...\",\"contentType\":\"video/mp4\",\"subtitleTracks\":[{\"id\":1,\"url\":\"...subtitle.vtt...\",\"contentType\":\"text/vtt\"}]}",
            Notes: "The returned URLs carry a token bound to this one file, so they can be " +
                   "handed to a Chromecast, a smart TV or an external player that will not " +
                   "attach headers. directPlayUrl is always returned for a resolved video; " +
                   "directPlayable means the original file fits the Chromecast Ultra " +
                   "direct-play profile. The token unlocks that video and nothing else: it " +
                   "cannot browse, cannot read other files and is not a session. Playlists " +
                   "fetched with it come back with their segment URLs already tokenised. " +
                   "subtitleTracks contains receiver-fetchable WebVTT text tracks; sidecar " +
                   "tracks carry their own equally scoped token. Requires a real session to " +
                   "mint; a playback token cannot mint another. thumbnailUrl is an absolute, " +
                   "tokenised poster-frame URL that external receivers can fetch without " +
                   "logging in. Changing the shared password invalidates every outstanding " +
                   "playback URL.");
        yield return new EndpointDoc(
            "POST",
            "/api/video/rescan",
            "Drop the cached library so the next query re-walks the shares.",
            RequiresAuth: true);
        yield return new EndpointDoc(
            "GET",
            "/api/video/info",
            "Full media details, available qualities and the URLs to play it.",
            RequiresAuth: true,
            Parameters: new[]
            {
                new ParamDoc("share", "query", "string", "Share id.", Required: true),
                new ParamDoc("path", "query", "string", "Path relative to the share root.", Required: true)
            },
            ResponseExample: "{\"durationSeconds\":5400.2,\"video\":{\"codec\":\"h264\",\"width\":1920,\"height\":1080},\"directStreamAvailable\":true,\"directPlayable\":true,\"directPlayUrl\":\"/api/file?...\",\"hlsUrl\":\"/api/video/hls/index.m3u8?...\",\"qualities\":[...]}",
            Notes: "directPlayUrl is always exposed for a resolved video. directPlayable " +
                   "says whether the original file fits the Chromecast Ultra direct-play " +
                   "profile; directPlay.reasonCode explains why not. browserDirectPlayable " +
                   "remains the conservative flag used by the built-in HTML5 player. " +
                   "thumbnailUrl is versioned with the source modification time so client " +
                   "caches invalidate automatically.");
        yield return new EndpointDoc(
            "GET",
            "/api/video/hls/master.m3u8",
            "Adaptive HLS playlist listing the quality rungs.",
            RequiresAuth: true,
            Parameters: new[]
            {
                new ParamDoc("share", "query", "string", "Share id.", Required: true),
                new ParamDoc("path", "query", "string", "Path relative to the share root.", Required: true),
                new ParamDoc("maxQuality", "query", "string", "Highest preset id to advertise. Everything above it is omitted, so a receiver cannot select a rung the link to it cannot carry.", Required: false),
                new ParamDoc("audio", "query", "int", "Zero-based audio track index preserved in every adaptive variant. Defaults to the container default track.", Required: false)
            },
            Notes: "All rungs share keyframe positions, so a player may switch quality at any segment boundary.");
        // Documents the single-rung playlist. Its audio parameter is clamped in
        // ResolveSessionAsync, and without one the container default track is used.
        yield return new EndpointDoc(
            "GET",
            "/api/video/hls/index.m3u8",
            "HLS media playlist for a single quality.",
            RequiresAuth: true,
            Parameters: new[]
            {
                new ParamDoc("share", "query", "string", "Share id.", Required: true),
                new ParamDoc("path", "query", "string", "Path relative to the share root.", Required: true),
                new ParamDoc("quality", "query", "string", "Quality preset id from /api/video/info.", Required: false),
                new ParamDoc("audio", "query", "int", "Zero-based audio track index. Default 0.", Required: false)
            },
            Notes: "The playlist covers the whole file from the first request, so seeking is immediate; segments are encoded on demand as the player asks for them.");
        yield return new EndpointDoc(
            "GET",
            "/api/video/hls/segment/{index}.ts",
            "One MPEG-TS segment, transcoded on demand.",
            RequiresAuth: true,
            Parameters: new[]
            {
                new ParamDoc("index", "path", "int", "Zero-based segment index.", Required: true),
                new ParamDoc("session", "query", "string", "Session id embedded in the playlist.", Required: true)
            },
            Notes: "Returns 410 when the session has been reclaimed; fetch the playlist again to get a new one.");
        // Documents both subtitle modes. Here stream is the ffprobe index that
        // BuildCastSubtitleTracks writes into embedded track URLs.
        yield return new EndpointDoc(
            "GET",
            "/api/video/subtitle.vtt",
            "WebVTT text track for Chromecast or another external player.",
            RequiresAuth: true,
            Parameters: new[]
            {
                new ParamDoc("share", "query", "string", "Share id.", Required: true),
                new ParamDoc("path", "query", "string", "Video path for an embedded stream, or sidecar subtitle path.", Required: true),
                new ParamDoc("stream", "query", "int", "ffprobe stream index for an embedded text subtitle.", Required: false)
            },
            Notes: "Playback-token capable. Text subtitles are converted to WebVTT; bitmap subtitle codecs are not offered.");
        yield return new EndpointDoc(
            "GET",
            "/api/video/sessions",
            "List transcode sessions currently in flight.",
            RequiresAuth: true);
    }
}
