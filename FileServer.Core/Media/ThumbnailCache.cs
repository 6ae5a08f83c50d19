/*
 * Produces single-frame JPEG thumbnails of video files and keeps them on disk under a hash of the
 * format tag, lowercased source path, size, modification ticks and width. A request first looks
 * for the finished file; on a miss, concurrent requests for the same key share one generation
 * task, which checks the disk again, asks the caller's factory for fresh media details, runs
 * ffmpeg into a uniquely named temporary file and moves it into place. Hits and generations also
 * request a background maintenance pass, throttled to one per thirty minutes, that removes old
 * temporaries, expired entries and then least recently accessed entries until the size cap is met.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FileServer.Core.Configuration;

namespace FileServer.Core.Media;

/// <summary>
/// SourceModifiedUtc is built from the caller's ticks at offset zero, and CacheHit is false only
/// when the awaited generation task wrote the file itself.
/// </summary>
public sealed record ThumbnailCacheEntry(
    string Path,
    string ETag,
    DateTimeOffset SourceModifiedUtc,
    int RequestedWidth,
    bool CacheHit);

internal sealed class ThumbnailCache
{
    /// <summary>
    /// Part of every hashed key, so changing it leaves existing thumbnails unreachable until
    /// maintenance ages them out or evicts them.
    /// </summary>
    private const string CacheFormatVersion = "thumb-v3";
    private static readonly TimeSpan MaintenanceInterval = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan TemporaryFileLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// Lazy with ExecutionAndPublication matters because GetOrAdd may build two values in a race:
    /// only the stored Lazy is ever evaluated, so ffmpeg runs once per key.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<ThumbnailCacheEntry?>>> _inflight = new();
    private readonly object _maintenanceGate = new();
    /// <summary>
    /// Starts at MinValue so the first request after startup always runs a pass.
    /// </summary>
    private DateTimeOffset _nextMaintenanceUtc = DateTimeOffset.MinValue;

    private static string Root => Path.Combine(SettingsStore.CacheDirectory, "thumbs");

    public async Task<ThumbnailCacheEntry?> GetOrCreateAsync(
        string ffmpegPath,
        string sourcePath,
        long fileSizeBytes,
        long lastWriteTimeUtcTicks,
        int width,
        TranscodeSettings settings,
        Func<Task<MediaInfo?>> mediaFactory,
        CancellationToken cancellationToken)
    {
        // Clamped before hashing, so a request for 40 and one for 80 share the same key and file.
        width = Math.Clamp(width, 80, 1280);
        var identity = BuildIdentity(sourcePath, fileSizeBytes, lastWriteTimeUtcTicks, width);
        var cachePath = Path.Combine(Root, identity.Hash + ".jpg");
        // A file under the final name is always complete, because ffmpeg writes to a temporary
        // name that is only moved here once it succeeds.
        if (File.Exists(cachePath))
        {
            Touch(cachePath);
            ScheduleMaintenance(settings);
            return BuildEntry(cachePath, identity, lastWriteTimeUtcTicks, width, cacheHit: true);
        }

        // WaitAsync lets one caller give up without cancelling the shared task that other callers
        // may still be awaiting.
        return await _inflight.GetOrAdd(identity.Hash, _ => new Lazy<Task<ThumbnailCacheEntry?>>(
                () => GenerateAndRemoveAsync(identity.Hash, ffmpegPath, sourcePath, fileSizeBytes, lastWriteTimeUtcTicks, width, cachePath, identity, settings, mediaFactory),
                LazyThreadSafetyMode.ExecutionAndPublication))
            .Value.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<ThumbnailCacheEntry?> GenerateAndRemoveAsync(
        string cacheKey,
        string ffmpegPath,
        string sourcePath,
        long fileSizeBytes,
        long lastWriteTimeUtcTicks,
        int width,
        string cachePath,
        ThumbnailIdentity identity,
        TranscodeSettings settings,
        Func<Task<MediaInfo?>> mediaFactory)
    {
        try
        {
            // Checked again because a generation that finished just before this task was
            // registered has already left the in-flight map.
            if (File.Exists(cachePath))
            {
                Touch(cachePath);
                return BuildEntry(cachePath, identity, lastWriteTimeUtcTicks, width, cacheHit: true);
            }

            Directory.CreateDirectory(Root);
            // Size and ticks must match the values in the key; if the file changed since the
            // caller read them, nothing is cached under a stale key.
            var mediaInfo = await mediaFactory().ConfigureAwait(false);
            if (mediaInfo is null || !mediaInfo.HasVideo ||
                mediaInfo.FileSizeBytes != fileSizeBytes ||
                mediaInfo.LastWriteTimeUtcTicks != lastWriteTimeUtcTicks)
                return null;

            // Ten per cent of the film, not a fixed three seconds: a double feature or a four-hour
            // talk isn't represented by its first scene. Capped at five minutes so a very long source is
            // still a cheap seek rather than a full-length decode. The one-second floor shrinks to half
            // of a clip shorter than two seconds, so the seek stays inside it.
            double seekSeconds = mediaInfo.Duration > TimeSpan.FromSeconds(30)
                ? Math.Min(mediaInfo.Duration.TotalSeconds * 0.1, 300)
                : Math.Min(Math.Max(mediaInfo.Duration.TotalSeconds * 0.1, Math.Min(1, mediaInfo.Duration.TotalSeconds / 2)), 5);

            // The GUID keeps concurrent writers apart, and the ".tmp-*.jpg" shape is what the
            // cleanup passes match. The seek above gives 300 s for a two-hour film, 2 s for a 20 s
            // clip and 0.75 s for a 1.5 s clip.
            var temporary = cachePath + $".tmp-{Guid.NewGuid():n}.jpg";
            // Putting -ss before -i seeks the input before decoding, and scale with -2 keeps the
            // aspect ratio with an even height.
            var arguments = new[]
            {
                "-hide_banner", "-loglevel", "error", "-nostdin",
                "-ss", seekSeconds.ToString("F3", CultureInfo.InvariantCulture),
                "-i", sourcePath,
                "-map", "0:v:0",
                "-an", "-sn", "-dn",
                "-frames:v", "1",
                "-vf", $"scale={width}:-2",
                "-q:v", "4",
                "-y", temporary
            };

            try
            {
                // Runs with no cancellation token, since the result may be shared by several
                // waiters; the 30-second limit bounds the run instead.
                var result = await ProcessRunner.RunAsync(ffmpegPath, arguments, TimeSpan.FromSeconds(30), CancellationToken.None).ConfigureAwait(false);
                // An empty output file counts as a failure just as a non-zero exit does.
                if (!result.Succeeded || !File.Exists(temporary) || new FileInfo(temporary).Length == 0)
                {
                    TryDelete(temporary);
                    return null;
                }

                // Overwrite lets the move succeed even if an identical file appeared in the
                // meantime.
                File.Move(temporary, cachePath, overwrite: true);
                Touch(cachePath);
                return BuildEntry(cachePath, identity, lastWriteTimeUtcTicks, width, cacheHit: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                // Win32Exception also covers ffmpeg failing to start.
                TryDelete(temporary);
                // Another request may have produced the deterministic file just before this one committed.
                if (File.Exists(cachePath))
                {
                    Touch(cachePath);
                    return BuildEntry(cachePath, identity, lastWriteTimeUtcTicks, width, cacheHit: true);
                }
                return null;
            }
        }
        finally
        {
            // Removing the entry on every outcome means a request after a failure tries again
            // rather than reusing the null result.
            _inflight.TryRemove(cacheKey, out _);
            ScheduleMaintenance(settings);
        }
    }

    private static ThumbnailIdentity BuildIdentity(string sourcePath, long fileSizeBytes, long lastWriteTimeUtcTicks, int width)
    {
        // Case-insensitive: on a case-insensitive volume FileA.mkv and filea.mkv are the same file.
        // The file size and mtime inputs below are what catch an in-place file swap.
        var canonical = string.Join('|', CacheFormatVersion, sourcePath.ToLowerInvariant(),
            fileSizeBytes.ToString(CultureInfo.InvariantCulture), lastWriteTimeUtcTicks.ToString(CultureInfo.InvariantCulture), width.ToString(CultureInfo.InvariantCulture));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
        // Of the 64 hex characters, the file name uses the first 32 and the quoted ETag the first
        // 24, prefixed with "thumb-".
        return new ThumbnailIdentity(hash[..32], "\"thumb-" + hash[..24] + "\"");
    }

    private static ThumbnailCacheEntry BuildEntry(string cachePath, ThumbnailIdentity identity, long lastWriteTimeUtcTicks, int width, bool cacheHit)
        => new(cachePath, identity.ETag, new DateTimeOffset(lastWriteTimeUtcTicks, TimeSpan.Zero), width, cacheHit);

    /// <summary>
    /// Re-applies the thumbnail cache bounds without generating anything. Startup runs this once so a
    /// thumbnail cap (or retention) lowered while the service was stopped takes effect at boot rather
    /// than waiting for the first new thumbnail.
    /// </summary>
    public void RequestMaintenance(TranscodeSettings settings) => ScheduleMaintenance(settings);

    /// <summary>
    /// The lock only claims the next window; a call at 10:00 sets the window to 10:30, and any call
    /// before then returns at once.
    /// </summary>
    private void ScheduleMaintenance(TranscodeSettings settings)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_maintenanceGate)
        {
            if (now < _nextMaintenanceUtc) return;
            _nextMaintenanceUtc = now + MaintenanceInterval;
        }

        // For example, 0 MB clamps to 32 MB, or 33,554,432 bytes; the long multipliers keep 16384
        // MB from overflowing an int.
        var maxBytes = Math.Clamp(settings.ThumbnailCacheMaxMegabytes, 32, 16384) * 1024L * 1024L;
        var maxAge = TimeSpan.FromDays(Math.Clamp(settings.ThumbnailCacheMaxAgeDays, 1, 3650));
        _ = Task.Run(() => MaintainAsync(maxBytes, maxAge));
    }

    private static Task MaintainAsync(long maxBytes, TimeSpan maxAge)
    {
        try
        {
            if (!Directory.Exists(Root)) return Task.CompletedTask;
            var now = DateTime.UtcNow;

            // Ffmpeg is limited to 30 seconds, so a temporary older than an hour has no live
            // writer.
            foreach (var file in Directory.EnumerateFiles(Root, "*.tmp-*.jpg"))
            {
                try { if (now - File.GetLastWriteTimeUtc(file) > TemporaryFileLifetime) File.Delete(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            var files = new List<CacheFile>();
            long total = 0;
            foreach (var path in Directory.EnumerateFiles(Root, "*.jpg"))
            {
                try
                {
                    var info = new FileInfo(path);
                    // Touch stamps the access time on each hit, so the later of the two times
                    // serves as the recency clock for eviction.
                    var access = info.LastAccessTimeUtc > info.LastWriteTimeUtc ? info.LastAccessTimeUtc : info.LastWriteTimeUtc;
                    // Expired entries are deleted and left out of the total.
                    if (now - access > maxAge) { info.Delete(); continue; }
                    total += info.Length;
                    files.Add(new CacheFile(path, info.Length, access));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            if (total <= maxBytes) return Task.CompletedTask;
            // Evicts the oldest first; a failed delete leaves the total unchanged, so the loop
            // moves on to the next file.
            foreach (var file in files.OrderBy(f => f.LastAccessUtc))
            {
                if (total <= maxBytes) break;
                try { File.Delete(file.Path); total -= file.Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies the same one-hour rule as maintenance, but synchronously, without the throttle and
    /// without needing settings.
    /// </summary>
    public static void CleanOrphanedTemporaryFiles()
    {
        try
        {
            if (!Directory.Exists(Root)) return;
            var threshold = DateTime.UtcNow - TemporaryFileLifetime;
            foreach (var file in Directory.EnumerateFiles(Root, "*.tmp-*.jpg"))
            {
                try { if (File.GetLastWriteTimeUtc(file) < threshold) File.Delete(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void Touch(string path)
    {
        try
        {
            var now = DateTime.UtcNow;
            // Skips the write within five minutes of the last stamp, which limits metadata writes
            // on busy thumbnails; at least one day of retention makes that lag negligible.
            if (now - File.GetLastAccessTimeUtc(path) < TimeSpan.FromMinutes(5)) return;
            File.SetLastAccessTimeUtc(path, now);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed record ThumbnailIdentity(string Hash, string ETag);
    private sealed record CacheFile(string Path, long Length, DateTime LastAccessUtc);
}
