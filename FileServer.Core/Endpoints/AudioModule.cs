using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using FileServer.Core.Media;
using Microsoft.Net.Http.Headers;

namespace FileServer.Core.Endpoints;

/// <summary>
/// Pull the audio track out of a video on its own, without the video.
///
/// Intended for clients feeding speech to a speech model. Copying the track verbatim keeps that
/// lossless, and pcm16k (16 kHz mono signed 16-bit WAV) is the native input format for such speech
/// models, so there is no client-side resampling or channel mixing to get wrong.
/// </summary>
public sealed class AudioModule : IRouteModule
{
    public string Name => "audio";
    public string Description => "Extract or stream the audio track of a video on its own.";
    public int Order => 45;

    public void MapRoutes(IEndpointRouteBuilder routes, ServerContext context)
    {
        routes.MapGet("/api/audio/formats", () =>
            Results.Ok(new
            {
                formats = AudioExtractor.Formats.Select(f => new
                {
                    id = f.Id,
                    name = f.DisplayName,
                    mime = f.MimeType,
                    extension = f.Extension,
                    purpose = f.Purpose,
                    streamable = f.IsStreamable,
                }),
                recommendedForSpeech = "pcm16k",
                recommendedForDownload = "opus",
            }));

        routes.MapGet("/api/audio/info", async (string share, string path, ServerContext ctx, CancellationToken cancellationToken) =>
        {
            // TryResolve maps share plus relative path to a physical file; any failure, or a path
            // that is not an existing file, is a 404.
            if (!ctx.Shares.TryResolve(share, path, out _, out string? physical) || !File.Exists(physical))
                return NotFound();

            MediaInfo? info = await ctx.Transcoder.Probe.ProbeAsync(physical, cancellationToken);
            if (info is null)
                return TranscoderUnavailable(ctx);

            // give a rough size so a client can warn before pulling a very long file
            return Results.Ok(new
            {
                file = Path.GetFileName(physical),
                durationSeconds = Math.Round(info.Duration.TotalSeconds, 3),
                tracks = info.AudioStreams.Select((a, i) => new
                {
                    track = i,
                    streamIndex = a.Index,
                    codec = a.Codec,
                    channels = a.Channels,
                    bitrateBps = a.BitrateBps,
                    language = a.Language,
                    title = a.Title,
                    isDefault = a.IsDefault,
                    url = $"/api/audio/stream?share={Uri.EscapeDataString(share)}&path={Uri.EscapeDataString(path)}&track={i}",
                }),
                estimatedBytes = new
                {
                    pcm16k = (long)(info.Duration.TotalSeconds * 16000 * 2),
                    opus = (long)(info.Duration.TotalSeconds * 8000),
                    mp3 = (long)(info.Duration.TotalSeconds * 24000),
                },
            });
        });

        routes.MapGet("/api/audio/stream", async (HttpContext http, string share, string path, string? format, int? track,
            double? start, double? duration, bool? download, ServerContext ctx, CancellationToken cancellationToken) =>
        {
            if (!ctx.Shares.TryResolve(share, path, out _, out string? physical) || !File.Exists(physical))
                return NotFound();

            if (ctx.Transcoder.Tools is not { } tools)
                return TranscoderUnavailable(ctx);

            MediaInfo? info = await ctx.Transcoder.Probe.ProbeAsync(physical, cancellationToken);
            if (info is null)
                return TranscoderUnavailable(ctx);

            if (info.AudioStreams.Count == 0)
                return Results.Json(new { error = "no_audio", message = "This file has no audio track." }, statusCode: 404);

            if (format is not null && !AudioExtractor.Exists(format))
                return Results.BadRequest(new
                {
                    error = "unknown_format",
                    message = $"Unknown format '{format}'.",
                    available = AudioExtractor.Formats.Select(f => f.Id),
                });

            AudioFormat selectedFormat = AudioExtractor.Get(format);
            // An out-of-range track is clamped rather than rejected; track 9 on a two-track file
            // yields track 1, and a negative one yields track 0.
            int audioTrack = Math.Clamp(track ?? 0, 0, info.AudioStreams.Count - 1);

            // start may equal the full duration; duration is capped at one hour per request so a
            // long file is pulled as windows.
            if (start is { } s && (!double.IsFinite(s) || s < 0 || s > info.Duration.TotalSeconds))
                return Results.BadRequest(new { error = "invalid_start", message = "start must be a finite, non-negative position within the media." });

            if (duration is { } d && (!double.IsFinite(d) || d <= 0 || d > 3600))
                return Results.BadRequest(new { error = "invalid_duration", message = "duration must be greater than zero and no more than 3600 seconds." });

            // The lease must be released on every path: handed to FfmpegStreamResult for piped
            // formats, disposed here by the using for the temp-file path.
            if (!ctx.Transcoder.TryAcquireAudioSlot(out IDisposable? capacityLease))
                return Results.Json(new { error = "transcode_capacity", message = "The server is at its configured FFmpeg capacity. Try again shortly." }, statusCode: 503);

            List<string> arguments = AudioExtractor.BuildArguments(physical, selectedFormat, audioTrack, start, duration);
            string fileName = Path.ChangeExtension(Path.GetFileName(physical), selectedFormat.Extension);

            // Set before the result runs so it survives into both the piped and the temp-file
            // response.
            if (download == true)
                http.Response.Headers.ContentDisposition = $"attachment; filename=\"{SanitiseHeaderValue(fileName)}\"";

            // Piped formats start ffmpeg only when the result executes; the handler returns
            // immediately and the process lifetime is tied to the response.
            if (AudioExtractor.CanStreamToPipe(selectedFormat))
                return new FfmpegStreamResult(tools.FfmpegPath, arguments, selectedFormat.MimeType, capacityLease);

            using (capacityLease)
                return await RenderToTempFileAsync(tools.FfmpegPath, arguments, selectedFormat, cancellationToken);
        });
    }

    /// <summary>
    /// m4a (mp4) cannot be written to a non-seekable pipe, so transcode to a temp file and stream
    /// that, deleted once the response is finished with. Slower to start than the piped formats but
    /// still bounded by how long the transcode takes, which is roughly realtime.
    /// </summary>
    private static async Task<IResult> RenderToTempFileAsync(string ffmpegPath, List<string> arguments, AudioFormat format, CancellationToken cancellationToken)
    {
        // A fresh GUID per request keeps concurrent extractions of the same file from sharing an
        // output path.
        string tempPath = Path.Combine(Path.GetTempPath(), $"gfs-audio-{Guid.NewGuid():n}.{format.Extension}");
        // the output file is the last argument, so swap it in place
        arguments[^1] = tempPath;
        // and let ffmpeg overwrite rather than prompt, just in case the unique name somehow collides
        arguments.Insert(arguments.Count - 1, "-y");

        try
        {
            // A 30-minute ceiling; with roughly realtime transcoding, the one-hour duration cap
            // can still produce a longer run than this.
            ProcessResult result = await ProcessRunner.RunAsync(ffmpegPath, arguments, TimeSpan.FromMinutes(30), cancellationToken)
                .ConfigureAwait(false);

            // A zero exit code alone is not trusted; the output file must exist too.
            if (!result.Succeeded || !File.Exists(tempPath))
            {
                TryDelete(tempPath);
                return Results.Json(new { error = "extraction_failed", message = FirstLine(result.StandardError) }, statusCode: 500);
            }

            // DeleteOnClose unlinks the file once the response stream is disposed, so no cleanup
            // handler is needed and an abandoned download still does not leak a temp file.
            FileStreamOptions options = new()
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                BufferSize = 65536,
                Options = FileOptions.DeleteOnClose | FileOptions.Asynchronous,
            };

            // Range requests work here because the output is a complete seekable file, unlike the
            // piped formats.
            return Results.Stream(new FileStream(tempPath, options), format.MimeType, enableRangeProcessing: true);
        }
        catch (Exception ex) when (ex is IOException or Win32Exception)
        {
            // Covers failures before the stream is handed off, so the temp file is removed when
            // nothing will ever open it.
            TryDelete(tempPath);
            return Results.Json(new { error = "extraction_failed", message = ex.Message }, statusCode: 500);
        }
    }

    /// <summary>
    /// Keep the attachment name safe for a header: no quotes, backslashes, or control characters,
    /// which would otherwise let a file name alter the response header.
    /// </summary>
    private static string SanitiseHeaderValue(string value) =>
        new(value.Where(c => c >= ' ' && c != '"' && c != '\\' && c < 0x7F).ToArray());

    private static string FirstLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "ffmpeg failed.";

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static IResult NotFound() =>
        Results.Json(new { error = "not_found", message = "No such share or path." }, statusCode: 404);

    private static IResult TranscoderUnavailable(ServerContext ctx) =>
        Results.Json(new
        {
            error = "transcoder_unavailable",
            message = ctx.Transcoder.Tools is null
                ? "ffmpeg is not installed, so audio cannot be extracted."
                : "This file could not be read.",
        }, statusCode: 503);

    public IEnumerable<EndpointDoc> Describe()
    {
        yield return new EndpointDoc("GET", "/api/audio/formats",
            "List the available audio output formats and what each is good for.", RequiresAuth: true,
            ResponseExample: """{"formats":[{"id":"pcm16k","name":"16 kHz mono WAV (PCM)",...}],"recommendedForSpeech":"pcm16k"}""");

        yield return new EndpointDoc("GET", "/api/audio/info",
            "Audio tracks in a video, with a per-format size estimate.", RequiresAuth: true,
            Parameters: [
                new ParamDoc("share", "query", "string", "Share id.", true),
                new ParamDoc("path", "query", "string", "Path relative to the share root.", true),
            ],
            Notes: "Use the size estimate to decide whether to pull the whole track or a window of it.");

        yield return new EndpointDoc("GET", "/api/audio/stream",
            "Stream or download one audio track on its own, with no video.", RequiresAuth: true,
            Parameters: [
                new ParamDoc("share", "query", "string", "Share id.", true),
                new ParamDoc("path", "query", "string", "Path relative to the share root.", true),
                new ParamDoc("format", "query", "string", "pcm16k (default), opus, mp3, m4a or copy. See /api/audio/formats.", false),
                new ParamDoc("track", "query", "int", "Zero-based audio track index. Default 0.", false),
                new ParamDoc("start", "query", "double", "Offset in seconds, for fetching part of a long file.", false),
                new ParamDoc("duration", "query", "double", "Length in seconds to extract.", false),
                new ParamDoc("download", "query", "bool", "Send Content-Disposition: attachment.", false),
            ],
            Notes: "pcm16k produces 16 kHz mono signed 16-bit WAV, the native input format for Whisper-class "
                 + "speech models, so no client-side resampling is needed. All formats except m4a stream as they "
                 + "are encoded, so the first bytes arrive immediately; use start and duration to window into a "
                 + "long file rather than range requests.");
    }
}

/// <summary>
/// Streams ffmpeg's stdout as the response body, killing the process and reaping it when the
/// client disconnects.
/// </summary>
internal sealed class FfmpegStreamResult(string ffmpegPath, List<string> arguments, string contentType, IDisposable capacityLease) : IResult
{
    public async Task ExecuteAsync(HttpContext httpContext)
    {
        ProcessStartInfo startInfo = new()
        {
            FileName = ffmpegPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (string argument in arguments)
            startInfo.ArgumentList.Add(argument);

        using Process process = new() { StartInfo = startInfo };

        try { process.Start(); }
        catch (Exception ex) when (ex is IOException or Win32Exception)
        {
            // Released here because the finally below, which normally releases the lease, is never
            // reached when the start fails.
            capacityLease.Dispose();
            httpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await httpContext.Response.WriteAsJsonAsync(new
            {
                error = "ffmpeg_failed",
                message = ex.Message,
            });
            return;
        }

        // stderr is drained concurrently from the start; leaving it unread could fill the pipe and
        // stall ffmpeg while stdout is being copied.
        Task<string> stderr = process.StandardError.ReadToEndAsync();

        httpContext.Response.ContentType = contentType;
        httpContext.Response.Headers.CacheControl = "no-store";
        // Asks a fronting nginx-style proxy not to buffer, so audio reaches the client as it is
        // encoded.
        httpContext.Response.Headers["X-Accel-Buffering"] = "no";

        try
        {
            try
            {
                // Headers go out with the first copied bytes, so any later ffmpeg failure shows
                // only as a truncated body, never as an error status.
                await process.StandardOutput.BaseStream.CopyToAsync(
                    httpContext.Response.Body, bufferSize: 64 * 1024, httpContext.RequestAborted).ConfigureAwait(false);
                await process.WaitForExitAsync(httpContext.RequestAborted).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
        }
        finally
        {
            // Kill *before* waiting for stderr. ReadToEndAsync never completes while the process
            // still holds the pipe's write end, so waiting first would block for the full timeout
            // and mean the process had been running on long after the connection dropped.
            try
            {
                ProcessRunner.TryKill(process);
                await stderr.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch (TimeoutException) { }
            finally { capacityLease.Dispose(); }
        }
    }
}
