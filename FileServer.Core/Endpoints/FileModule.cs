/*
 * Maps five HTTP handlers over the share registry: file download and direct video playback, video
 * thumbnails, multipart upload, folder creation and deletion. Every handler first resolves the
 * share and relative path through ctx.Shares.TryResolve and answers 404 when that fails; the three
 * write handlers then require the resolved share's AllowWrite. Upload and delete call
 * ctx.VideoLibrary.Invalidate after changing files on disk. Describe returns one documentation
 * entry per mapped route, and most error responses are JSON bodies with error and message fields
 * built by NotFound and Forbidden.
 */
using FileServer.Core.Media;
using FileServer.Core.Shares;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace FileServer.Core.Endpoints;

/// <summary>
/// Downloads, uploads, folders, deletion.
///
/// Downloads go through <c>Results.File</c> so range processing, ETag and Last-Modified
/// support come free. A linear download of an 8 GB file must only ever hold buffers
/// proportional to the send window; do not read whole files into memory.
/// </summary>
public sealed class FileModule : IRouteModule
{
    // Cap for one upload request, checked for each file and for the sum of all files.
    // Uploads are streamed to a temp file in the destination folder and moved into place
    // only after a successful copy, so a large upload does not spike memory or leave a
    // half-written target.
    internal const long MaxUploadBytes = 20L * 1024 * 1024 * 1024; // 20 GiB

    public string Name => "files";

    public string Description => "Download files with range support, plus optional upload and delete.";

    /// <summary>
    /// Overrides the interface's default order of 100.
    /// </summary>
    public int Order => 30;

    public void MapRoutes(IEndpointRouteBuilder routes, ServerContext context)
    {
        // --- download ----------------------------------------------------
        routes.MapGet("/api/file", async (
            HttpContext http, string share, string path, bool? download, ServerContext ctx,
            CancellationToken cancellationToken) =>
        {
            // File.Exists is false for directories, so a path naming a folder also gets 404 here.
            if (!ctx.Shares.TryResolve(share, path, out var resolved, out var physical) || !File.Exists(physical))
                return NotFound();

            var fileName = Path.GetFileName(physical);
            var contentType = FileTypes.GetMimeType(physical);

            // Direct playback of a video is reported to the streaming monitor; downloads are not.
            if (!download.GetValueOrDefault() && FileTypes.IsVideo(physical))
            {
                // A probe cancelled by the client answers 499; any other probe failure is
                // swallowed and the fallback below is used.
                MediaInfo? direct = null;
                try { direct = await ctx.Transcoder.Probe.ProbeAsync(physical, cancellationToken); }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                { return Results.StatusCode(StatusCodes.Status499ClientClosedRequest); }
                catch { /* size still enables range reporting */ }
                // The fallback carries the file's length and last-write ticks, so the monitor can
                // still work out range start and length.
                if (direct is null)
                {
                    var file = new FileInfo(physical);
                    direct = new MediaInfo(physical, file.Length, file.LastWriteTimeUtc.Ticks,
                        TimeSpan.Zero, Path.GetExtension(physical).TrimStart('.'), 0,
                        null, Array.Empty<AudioStreamInfo>(), Array.Empty<SubtitleStreamInfo>());
                }
                // The parsed range is only reported to the monitor; the bytes actually sent are
                // chosen by Results.File's own range handling.
                var range = Diagnostics.StreamingMonitor.ParseRange(http.Request, direct.FileSizeBytes);
                var handle = ctx.StreamingMonitor.BeginDirectRequest(
                    http, share, path, physical, direct, range.Start, range.Length);
                // Complete is hooked both to response completion and to client abort, so the
                // direct-play entry is ended on either path.
                http.Response.OnCompleted(() => { handle.Complete(); return Task.CompletedTask; });
                http.RequestAborted.Register(handle.Complete);
            }

            // A download=true request gets a download name, which makes Results.File send
            // Content-Disposition: attachment; otherwise the file is served inline.
            return Results.File(physical, contentType,
                fileDownloadName: download.GetValueOrDefault() ? fileName : null,
                enableRangeProcessing: true);
        });

        // --- thumbnail ----------------------------------------------------
        // Cached JPEG poster for a video; the image itself for pictures. 404 if ffmpeg
        // cannot produce one (audio files, unsupported codecs).
        routes.MapGet("/api/thumbnail", async (
            HttpContext http, string share, string path, int? width, long? v, ServerContext ctx,
            CancellationToken cancellationToken) =>
        {
            if (!ctx.Shares.TryResolve(share, path, out _, out var physical) || !File.Exists(physical))
                return NotFound();

            // Non-video files never go to the transcoder: images are returned as-is and everything
            // else is 404.
            if (!FileTypes.IsVideo(physical))
            {
                // Serve originals directly and let the browser cache them.
                return FileTypes.Classify(physical) == FileKind.Image
                    ? Results.File(physical, FileTypes.GetMimeType(physical), enableRangeProcessing: true)
                    : NotFound();
            }

            // Width defaults to 320 and is clamped to 80..1280, so width=50 asks for 80 and
            // width=4000 for 1280.
            var entry = await ctx.Transcoder.GetThumbnailAsync(
                physical, Math.Clamp(width ?? 320, 80, 1280), cancellationToken);
            if (entry is null) return NotFound();
            // Headers are set before Results.File runs, so they are on the response it writes.
            ApplyThumbnailCacheHeaders(http, entry, v, ctx.Auth.PlaybackTokenLifetime);
            // The entry's modification time and ETag let Results.File answer conditional requests
            // with 304; range processing is off for thumbnails.
            return Results.File(
                entry.Path, "image/jpeg",
                lastModified: entry.SourceModifiedUtc,
                entityTag: new EntityTagHeaderValue(entry.ETag),
                enableRangeProcessing: false);
        });

        // --- upload ------------------------------------------------------
        // The route opts out of Minimal API's implicit antiforgery validation; write access
        // is checked against the share.
        routes.MapPost("/api/upload", async (
            HttpRequest request, string share, string path,
            ServerContext ctx, CancellationToken cancellationToken) =>
        {
            if (!ctx.Shares.TryResolve(share, path, out var resolved, out var physical))
                return NotFound();
            if (!resolved.AllowWrite)
                return Forbidden("This share is read-only.");
            // The target path must be an existing directory; files are placed inside it.
            if (!Directory.Exists(physical))
                return NotFound();
            // Checked first because ReadFormAsync throws on a request that is not form-encoded.
            if (!request.HasFormContentType)
                return Results.BadRequest(new { error = "expected_multipart", message = "Send multipart/form-data." });

            var form = await request.ReadFormAsync(cancellationToken);
            if (form.Files.Count == 0)
                return Results.BadRequest(new { error = "no_files", message = "No files in the request." });

            // All files are validated into this list before any byte is written, so one rejected
            // name or size fails the whole request with nothing on disk.
            var pending = new List<(IFormFile File, string Name, string Target)>();
            long totalBytes = 0;
            foreach (var file in form.Files)
            {
                // Subtracting instead of adding keeps the check from overflowing. Two 12 GiB
                // files: the first passes, the second fails because 12 GiB > 20 − 12 GiB.
                if (file.Length > MaxUploadBytes || totalBytes > MaxUploadBytes - file.Length)
                    return Results.BadRequest(new { error = "too_large", message = $"{file.FileName} exceeds the size limit." });
                totalBytes += file.Length;

                // Strips directory parts from the client-supplied name, so "a/b/c.txt" becomes
                // "c.txt".
                var name = Path.GetFileName(file.FileName);
                // Blank names are skipped without error, but their length has already been added
                // to totalBytes.
                if (string.IsNullOrWhiteSpace(name)) continue;

                // Validate every destination before any temp file is created, and never let a
                // malformed browser filename point outside the selected directory.
                var relativeTarget = string.IsNullOrEmpty(path) ? name : $"{path.Trim('/')}/{name}";
                // The combined name goes back through TryResolve, so any name the registry rejects
                // fails the request with 403 before anything is written.
                if (!ctx.Shares.TryResolve(share, relativeTarget, out _, out var targetPhysical))
                    return Forbidden("That filename is not allowed.");

                pending.Add((file, name, targetPhysical));
            }

            var written = new List<object>();
            // Files are written in order; if one copy throws or is cancelled, the exception
            // propagates and files already moved stay in place.
            foreach (var upload in pending)
            {
                // The dot-prefixed name sits in the target's own directory, so the later move is a
                // rename there. "clip.mp4" becomes ".clip.mp4.<32 hex digits>.uploading".
                var temporaryPath = Path.Combine(Path.GetDirectoryName(upload.Target)!,
                    $".{Path.GetFileName(upload.Target)}.{Guid.NewGuid():n}.uploading");
                // The finally block runs on success too; the temp file is gone after a successful
                // move, so TryDelete finds nothing to delete.
                try
                {
                    // CreateNew throws if that name already exists, and FileShare.None keeps other
                    // openers out while the copy runs through a 1 MiB buffer.
                    await using (var destination = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    {
                        await upload.File.CopyToAsync(destination, cancellationToken);
                        await destination.FlushAsync(cancellationToken);
                    }

                    // Same-directory rename replaces the target only after a complete copy.
                    File.Move(temporaryPath, upload.Target, overwrite: true);
                }
                finally
                {
                    // Move consumes the source on success; this only removes failed/cancelled temps.
                    TryDelete(temporaryPath);
                }

                // The reported path is relative to the share root and the byte count is the form
                // part's length.
                written.Add(new
                {
                    name = upload.Name,
                    path = ShareRegistry.ToRelative(resolved, upload.Target),
                    bytes = upload.File.Length,
                });
            }

            // Runs once after all files are in place, and only when the loop finished without
            // throwing.
            ctx.VideoLibrary.Invalidate();
            return Results.Ok(new { uploaded = written });
        }).DisableAntiforgery();

        // --- mkdir -------------------------------------------------------
        routes.MapPost("/api/mkdir", (string share, string path, ServerContext ctx) =>
        {
            if (!ctx.Shares.TryResolve(share, path, out var resolved, out var physical))
                return NotFound();
            if (!resolved.AllowWrite)
                return Forbidden("This share is read-only.");

            try
            {
                // CreateDirectory also creates missing parent folders and succeeds if the folder
                // already exists.
                Directory.CreateDirectory(physical);
                return Results.Ok(new { path = ShareRegistry.ToRelative(resolved, physical) });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // I/O and permission failures are both reported as 403 with the system message.
                return Forbidden(exception.Message);
            }
        });

        // --- delete ------------------------------------------------------
        routes.MapDelete("/api/file", (string share, string path, ServerContext ctx) =>
        {
            // The root check comes before the write check, so a root request on a read-only share
            // gets the root refusal.
            if (!ctx.Shares.TryResolve(share, path, out var resolved, out var physical))
                return NotFound();
            // Checked on the resolved path, so "", "." and "a/." alike never make the root a
            // delete target.
            if (ShareRegistry.ToRelative(resolved, physical).Length == 0)
                return Forbidden("Refusing to delete a share root.");
            if (!resolved.AllowWrite)
                return Forbidden("This share is read-only.");

            try
            {
                // Files are tried before directories; a path matching neither is 404.
                if (File.Exists(physical))
                    File.Delete(physical);
                else if (Directory.Exists(physical))
                    Directory.Delete(physical, recursive: false); // non-recursive: refuse to nuke a populated tree
                else
                    return NotFound();

                ctx.VideoLibrary.Invalidate();
                return Results.Ok(new { path });
            }
            catch (IOException exception)
            {
                // Every IOException is reported as 409 not_empty, including a non-empty folder
                // refused by the non-recursive delete.
                return Results.Json(new { error = "not_empty", message = "Could not delete: " + exception.Message },
                    statusCode: StatusCodes.Status409Conflict);
            }
            catch (UnauthorizedAccessException exception)
            {
                return Forbidden(exception.Message);
            }
        });
    }

    private static IResult NotFound() =>
        Results.Json(new { error = "not_found", message = "No such share or path." }, statusCode: StatusCodes.Status404NotFound);

    /// <summary>
    /// Caching is immutable only when the client's v equals the source modification ticks; a null
    /// or stale v always gets 300 seconds with must-revalidate.
    /// </summary>
    private static void ApplyThumbnailCacheHeaders(
        HttpContext http, ThumbnailCacheEntry thumbnail,
        long? requestedVersion, TimeSpan playbackTokenLifetime)
    {
        http.Response.Headers["X-Thumbnail-Cache"] = thumbnail.CacheHit ? "HIT" : "MISS";
        var immutable = requestedVersion == thumbnail.SourceModifiedUtc.UtcDateTime.Ticks;
        // Immutable lifetime follows the playback token lifetime clamped to 300..86400 seconds: 2
        // hours gives 7200, 1 minute gives 300, 3 days gives 86400.
        var seconds = immutable
            ? Math.Clamp((int)playbackTokenLifetime.TotalSeconds, 300, 86_400)
            : 300;
        http.Response.Headers["Cache-Control"] = immutable
            ? $"private, max-age={seconds}, immutable"
            : $"private, max-age={seconds}, must-revalidate";
    }

    private static IResult Forbidden(string message) =>
        Results.Json(new { error = "forbidden", message }, statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// Swallows only I/O and permission errors; any other exception escapes to the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Yields one entry per route mapped above, in the same order.
    /// </summary>
    public IEnumerable<EndpointDoc> Describe()
    {
        yield return new EndpointDoc("GET", "/api/file",
            "Download or stream a file.",
            Parameters: new[] { new ParamDoc("share", "query", "string", "Share id.", true), new ParamDoc("path", "query", "string", "Path relative to the share root.", true), new ParamDoc("download", "query", "bool", "Send Content-Disposition: attachment.") },
            Notes: "Supports HTTP Range, ETag and If-Modified-Since. This is the direct-play path for video.");
        yield return new EndpointDoc("GET", "/api/thumbnail",
            "Poster frame for a video, or the image itself for pictures.",
            Parameters: new[] { new ParamDoc("share", "query", "string", "Share id.", true), new ParamDoc("path", "query", "string", "Path relative to the share root.", true), new ParamDoc("width", "query", "int", "Target width in pixels, 80-1280. Default 320."), new ParamDoc("v", "query", "long", "Optional file-version ticks supplied by video APIs. Matching versions receive immutable client caching.") },
            Notes: "Frames are extracted once and cached on disk. Concurrent misses are coalesced into one ffmpeg job. Responses include ETag, Last-Modified and cache headers; the disk cache is bounded by transcode settings.");
        yield return new EndpointDoc("POST", "/api/upload",
            "Upload one or more files into a writable share.",
            Parameters: new[] { new ParamDoc("share", "query", "string", "Share id.", true), new ParamDoc("path", "query", "string", "Destination folder relative to the share root.") },
            Notes: "multipart/form-data. Only available when both the server and the share allow writes.");
        yield return new EndpointDoc("POST", "/api/mkdir",
            "Create a folder in a writable share.",
            Parameters: new[] { new ParamDoc("share", "query", "string", "Share id.", true), new ParamDoc("path", "query", "string", "Folder path to create.", true) });
        yield return new EndpointDoc("DELETE", "/api/file",
            "Delete a file, or an empty folder.",
            Parameters: new[] { new ParamDoc("share", "query", "string", "Share id.", true), new ParamDoc("path", "query", "string", "Path relative to the share root.", true) },
            Notes: "Folder deletion is non-recursive and returns 409 if the folder is not empty.");
    }
}
