/*
 * Runs HLS transcoding for the server. InitialiseAsync locates ffmpeg and picks an encoder, either
 * by reusing a cached selection or by running a hardware probe and a 4K test encode. Until it
 * succeeds, GetOrCreateSessionAsync returns null. Sessions live in a concurrent dictionary keyed
 * by a hash of the source, its file metadata, the preset, the audio stream and the encoder.
 * Sessions and audio-job leases share one MaxConcurrent budget, checked under a lock. Abandoned
 * rungs and the oldest idle session are evicted when space is needed, and a one-minute timer
 * removes sessions idle for five minutes.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using FileServer.Core.Configuration;

namespace FileServer.Core.Media;

/// <summary>
/// Owns the transcoding lifecycle: tool discovery, encoder probing, session
/// creation, reuse and reaping.
/// </summary>
public sealed class TranscodeManager : IAsyncDisposable
{
    /// <summary>
    /// The timer sweep removes any session whose LastAccessUtc is older than this.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Keys are the 24-character ids from BuildSessionId. Lookups take no lock, but inserts happen
    /// only while holding both _createGate and _capacityGate.
    /// </summary>
    private readonly ConcurrentDictionary<string, HlsSession> _sessions = new();
    /// <summary>
    /// Serialises session creation, so two requests for the same id cannot both build a session.
    /// The second TryGetValue inside the gate depends on this.
    /// </summary>
    private readonly SemaphoreSlim _createGate = new(1, 1);
    /// <summary>
    /// Guards _activeAudioJobs and the combined count check, so a session and an audio job cannot
    /// both take the last free slot.
    /// </summary>
    private readonly object _capacityGate = new();
    private readonly Timer _cleanupTimer;
    private readonly MediaProbe _probe = new();
    private readonly ThumbnailCache _thumbnailCache = new();
    /// <summary>
    /// InitialiseAsync replaces this. MaxConcurrent, SegmentSeconds and DefaultQualityId read it on
    /// every access.
    /// </summary>
    private TranscodeSettings _settings = new();

    private FfmpegTools? _tools;
    private EncoderDefinition? _encoder;
    private HardwareReport? _report;
    /// <summary>
    /// Every full probe resets this to 1080. It rises to 2160 only for a hardware encoder that
    /// passes the 4K test.
    /// </summary>
    private int _maxLadderHeight = 1080;
    private int _activeAudioJobs;

    public TranscodeManager()
    {
        _cleanupTimer = new Timer(_ =>
        {
            // The sweep's task is discarded, so the timer does not wait for it to finish.
            _ = CleanupIdleAsync();
        }, null,
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(1));
    }

    public MediaProbe Probe => _probe;
    public FfmpegTools? Tools => _tools;
    public EncoderDefinition? SelectedEncoder => _encoder;
    public HardwareReport? Report => _report;

    /// <summary>
    /// Both fields are set only by InitialiseAsync. Until then sessions are refused and thumbnails
    /// return null.
    /// </summary>
    public bool IsReady => _tools is not null && _encoder is not null;

    public int ActiveSessionCount => _sessions.Count;

    /// <summary>
    /// A setting of 0 yields 1, and a setting of 40 yields 16.
    /// </summary>
    public int MaxConcurrent => Math.Clamp(_settings.MaxConcurrentTranscodes, 1, 16);

    public string DefaultQualityId => QualityPresets.Exists(_settings.DefaultQuality)
        ? _settings.DefaultQuality : QualityPresets.DefaultId;

    /// <summary>
    /// Hardware decoding follows the encoder choice. It is false when no encoder is selected.
    /// </summary>
    public bool HardwareDecodeEnabled => SelectedEncoder?.IsHardware ?? false;

    /// <summary>
    /// A configured length of 1 becomes 2, and 30 becomes 10.
    /// </summary>
    public int SegmentSeconds => Math.Clamp(_settings.SegmentSeconds, 2, 10);

    /// <summary>Tallest rung the ladder will run: 2160 when this encoder passed a 4K test encode, 1080 otherwise.</summary>
    public int MaxLadderHeight => _maxLadderHeight;

    public static string SessionRoot =>
        Path.Combine(SettingsStore.CacheDirectory, "hls");

    // ── Initialisation ──────────────────────────────────────────────────

    /// <summary>
    /// Shuts down existing sessions, locates ffmpeg and selects an encoder,
    /// reusing the stored selection when it still fits the preferences.
    /// </summary>
    /// <param name="forceReprobe">
    /// Ignore the stored encoder selection and run the full probe again.
    /// </param>
    public async Task<HardwareReport?> InitialiseAsync(
        TranscodeSettings settings,
        IProgress<string>? progress = null,
        bool forceReprobe = false,
        CancellationToken cancellationToken = default)
    {
        _settings = settings;
        _thumbnailCache.RequestMaintenance(settings);
        // Running sessions were built with the previous encoder and settings, so all of them are
        // removed before anything is reprobed.
        await ShutdownSessionsAsync().ConfigureAwait(false);

        var tools = await new FfmpegLocator().LocateAsync(settings, cancellationToken).ConfigureAwait(false);
        _tools = tools;
        // When ffmpeg is not found, the probe receives a null ffprobe path.
        _probe.SetFfprobePath(tools?.FfprobePath);

        if (tools is null)
        {
            _encoder = null;
            _report = null;
            progress?.Report("ffmpeg was not found. Video transcoding is unavailable.");
            return null;
        }

        // Fast path: reuse the previous selection when it still satisfies the
        // preferences. A forced reprobe or a change of preference forces the
        // full probe, which is also what pays the 4K encode test for hardware.
        if (!forceReprobe)
        {
            var cached = settings.CachedEncoder;
            if (!string.IsNullOrEmpty(cached))
            {
                var cachedEncoder = EncoderCatalog.Find(cached);
                // A cached software encoder needs no ceiling. A cached hardware encoder is trusted
                // only with a stored ceiling between 1080 and 2160, so a missing value or 720
                // forces the full probe.
                if (cachedEncoder is not null && MatchesPreferences(cachedEncoder, settings) &&
                    (!cachedEncoder.IsHardware || (settings.CachedEncoderMaxHeight is { } h && h >= 1080 && h <= 2160)))
                {
                    _encoder = cachedEncoder;
                    _maxLadderHeight = cachedEncoder.IsHardware
                        ? Math.Clamp(settings.CachedEncoderMaxHeight ?? 1080, 1080, 2160) : 1080;
                    progress?.Report($"Using cached encoder selection: {cachedEncoder.DisplayName} " +
                                     $"(tested ladder ceiling {_maxLadderHeight}p)");
                    // On this path _report is not refreshed. It is null in a freshly constructed
                    // manager, or still holds the report from an earlier full probe.
                    return _report;
                }
            }
        }

        var preferredBackend = EncoderCatalog.ParseBackend(settings.PreferredHardware);
        var report = await new HardwareProbe().RunAsync(
            tools, preferredBackend, settings.PreferredCodec, progress, cancellationToken)
            .ConfigureAwait(false);

        _report = report;
        _encoder = HardwareProbe.Recommend(report.Encoders, preferredBackend, settings.PreferredCodec);

        // If Recommend disagrees with the report's own Recommended entry, the report wins, so the
        // summary and the selection name the same encoder.
        if (!string.Equals(_report.Recommended?.FfmpegName, _encoder?.FfmpegName, StringComparison.Ordinal))
        {
            progress?.Report($"Internal inconsistency: the report recommends {_report.Recommended?.FfmpegName ?? "none"} " +
                             $"but {_encoder?.FfmpegName ?? "none"} was selected. Using the reported one.");
            _encoder = _report.Recommended;
        }

        // Decide the ladder's achievable ceiling now, so the status line can say why
        // 4K was or wasn't eligible and the browser hides 2160p before the first play.
        _maxLadderHeight = 1080;
        var selected = _encoder;
        if (selected is not null && selected.IsHardware)
        {
            progress?.Report($"Testing {selected.DisplayName} at 4K...");
            // Only hardware encoders pay for this test. A failure or a false result leaves the
            // ceiling at 1080.
            var fourK = await HardwareProbe.TestEncodeAtResolutionAsync(
                tools.FfmpegPath, selected, 3840, 2160, cancellationToken).ConfigureAwait(false);
            _maxLadderHeight = fourK ? 2160 : 1080;
            progress?.Report(fourK
                ? $"  {selected.DisplayName}: 4K encode test passed."
                : $"  {selected.DisplayName}: 4K encode test failed; ladder capped at 1080p.");
        }

        // The selection is written back onto the settings object so the next non-forced
        // InitialiseAsync can take the fast path. A null encoder clears both fields.
        settings.CachedEncoder = _encoder?.FfmpegName;
        settings.CachedEncoderMaxHeight = _encoder is not null ? _maxLadderHeight : null;
        progress?.Report(_report.Summary);
        return _report;
    }

    /// <summary>
    /// An unparsed backend preference accepts any backend. A blank codec preference accepts any
    /// codec, and otherwise the codec is compared case-insensitively.
    /// </summary>
    private static bool MatchesPreferences(EncoderDefinition encoder, TranscodeSettings settings)
    {
        var preferredBackend = EncoderCatalog.ParseBackend(settings.PreferredHardware);
        if (preferredBackend is { } pref && encoder.Backend != pref)
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(settings.PreferredCodec) ||
               encoder.Codec.Equals(settings.PreferredCodec, StringComparison.OrdinalIgnoreCase);
    }

    // ── Sessions ────────────────────────────────────────────────────────

    /// <summary>
    /// Returns an existing session for this source and options, or creates one.
    /// Returns null when the concurrency limit is reached.
    /// </summary>
    public async Task<HlsSession?> GetOrCreateSessionAsync(
        string sourcePath, MediaInfo media, QualityPreset preset, int audioStreamIndex,
        CancellationToken cancellationToken = default)
    {
        if (_tools is null || _encoder is null)
        {
            return null;
        }

        // The id includes the current encoder, so sessions from different encoders never match.
        var id = BuildSessionId(sourcePath, media, preset, audioStreamIndex, _encoder);

        // Existing sessions are returned without taking the gate and without a capacity check.
        if (_sessions.TryGetValue(id, out var existing))
        {
            return existing;
        }

        await _createGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // This check is repeated because another caller may have created the same session
            // while this one waited on the gate.
            if (_sessions.TryGetValue(id, out existing))
            {
                return existing;
            }

            // Abandoned rungs are reclaimed before the capacity check, so the slots they held
            // count as free.
            await ReclaimAbandonedRungsAsync(sourcePath, id).ConfigureAwait(false);

            // When the budget is full, only the least recently used session is evicted, and only
            // if it has been idle for at least 30 seconds. For example, with MaxConcurrent 2 and
            // both sessions touched 10 seconds ago, the call returns null.
            if (_sessions.Count + ActiveAudioJobs >= MaxConcurrent)
            {
                var oldest = _sessions.Values.OrderBy(s => s.LastAccessUtc).FirstOrDefault();
                if (oldest is null || DateTimeOffset.UtcNow - oldest.LastAccessUtc < TimeSpan.FromSeconds(30))
                {
                    return null;
                }

                await RemoveSessionAsync(oldest.Id).ConfigureAwait(false);
            }

            // This probe runs while the create gate is held, so other creations wait for it.
            bool constantFrameRate = await Probe.HasConstantFrameRateAsync(sourcePath, media, cancellationToken)
                .ConfigureAwait(false);
            var session = new HlsSession(
                id,
                Path.Combine(SessionRoot, id),
                _tools.FfmpegPath,
                sourcePath,
                media,
                preset,
                _encoder,
                SegmentSeconds,
                audioStreamIndex,
                HardwareDecodeEnabled,
                constantFrameRate);

            // Audio slots can be taken while the session is being built outside the lock, so
            // capacity is checked again here. A session that no longer fits is disposed instead of
            // registered.
            bool admitted = false;
            lock (_capacityGate)
            {
                if (_sessions.Count + _activeAudioJobs < MaxConcurrent)
                {
                    _sessions[id] = session;
                    admitted = true;
                }
            }
            if (!admitted)
            {
                await session.DisposeAsync().ConfigureAwait(false);
                return null;
            }
            return session;
        }
        finally
        {
            _createGate.Release();
        }
    }

    // A player switching to a new rung leaves the previous playlist unrequested but
    // still registered. Reclaim the other rungs of this source once they are clearly
    // abandoned.
    private async Task ReclaimAbandonedRungsAsync(string sourcePath, string exceptId)
    {
        // This 20-second cutoff is much shorter than IdleTimeout. It applies only to other
        // sessions of the same source path, compared case-insensitively.
        var cutoff = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(20);
        var abandoned = _sessions.Values
            .Where(s => s.Id != exceptId
                && s.LastAccessUtc < cutoff
                && string.Equals(s.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var session in abandoned)
        {
            await RemoveSessionAsync(session.Id).ConfigureAwait(false);
        }
    }

    public HlsSession? FindSession(string id) => _sessions.GetValueOrDefault(id);

    /// <summary>
    /// Returns a snapshot copy, so callers may enumerate it while sessions change.
    /// </summary>
    public IReadOnlyList<HlsSession> ActiveSessions => _sessions.Values.ToList();

    public int ActiveAudioJobs
    {
        get { lock (_capacityGate) { return _activeAudioJobs; } }
    }

    /// <summary>
    /// A successful call counts one audio job against MaxConcurrent until the returned lease is
    /// disposed. On failure the lease is null.
    /// </summary>
    public bool TryAcquireAudioSlot(out IDisposable? lease)
    {
        lock (_capacityGate)
        {
            if (_sessions.Count + _activeAudioJobs >= MaxConcurrent)
            {
                lease = null;
                return false;
            }
            _activeAudioJobs++;
            lease = new CapacityLease(this);
            return true;
        }
    }

    private void ReleaseAudioSlot()
    {
        lock (_capacityGate)
        {
            // This guard keeps the counter from going below zero.
            if (_activeAudioJobs > 0)
            {
                _activeAudioJobs--;
            }
        }
    }

    private sealed class CapacityLease(TranscodeManager owner) : IDisposable
    {
        private TranscodeManager? _owner = owner;

        /// <summary>
        /// Interlocked.Exchange makes Dispose idempotent: only the first call releases the slot.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.ReleaseAudioSlot();
    }

    /// <summary>
    /// The path is lowercased, so paths that differ only in case share an id. The size, write time
    /// and duration change the id when the file is replaced.
    /// </summary>
    private static string BuildSessionId(string sourcePath, MediaInfo media, QualityPreset preset,
        int audioStreamIndex, EncoderDefinition encoder)
    {
        // The encoder's FFmpeg name is part of the fingerprint, so sessions
        // produced by different encoders never share an id.
        var fingerprint = string.Join('|',
            sourcePath.ToLowerInvariant(),
            media.FileSizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
            media.LastWriteTimeUtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            media.Duration.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            preset.Id,
            audioStreamIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
            encoder.FfmpegName);

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint));
        // The first 24 hex characters (96 bits) of the SHA-256 hash are lowercased. The result
        // also serves as the session's directory name under SessionRoot.
        return Convert.ToHexString(hash)[..24].ToLowerInvariant();
    }

    // ── Artwork ─────────────────────────────────────────────────────────

    public Task<ThumbnailCacheEntry?> GetThumbnailAsync(
        string sourcePath, int width = 320, CancellationToken cancellationToken = default)
    {
        if (_tools is null)
        {
            // Without ffmpeg no thumbnail can be produced.
            return Task.FromResult<ThumbnailCacheEntry?>(null);
        }

        try
        {
            var info = new FileInfo(sourcePath);
            if (!info.Exists)
            {
                return Task.FromResult<ThumbnailCacheEntry?>(null);
            }

            // Width is clamped, so 2000 becomes 1280 and 40 becomes 80. The probe delegate ignores
            // the caller's cancellation token.
            return _thumbnailCache.GetOrCreateAsync(
                _tools.FfmpegPath, sourcePath, info.Length, info.LastWriteTimeUtc.Ticks,
                Math.Clamp(width, 80, 1280), _settings,
                () => _probe.ProbeAsync(sourcePath, CancellationToken.None), cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only errors thrown while reading the file information or starting the call are
            // caught here. Errors inside the returned task still reach the awaiting caller.
            return Task.FromResult<ThumbnailCacheEntry?>(null);
        }
    }

    // ── Lifecycle ───────────────────────────────────────────────────────

    private async Task CleanupIdleAsync()
    {
        var cutoff = DateTimeOffset.UtcNow - IdleTimeout;
        // The session list is copied before any removal, so removing entries does not disturb the
        // enumeration.
        foreach (var session in _sessions.Values.Where(s => s.LastAccessUtc < cutoff).ToList())
        {
            await RemoveSessionAsync(session.Id).ConfigureAwait(false);
        }
    }

    private async Task RemoveSessionAsync(string id)
    {
        // TryRemove lets only one caller dispose a session, even when the timer and session
        // creation race to remove it.
        if (_sessions.TryRemove(id, out var session))
        {
            await session.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async Task ShutdownSessionsAsync()
    {
        // The keys are copied before removal for the same reason as in the idle sweep.
        foreach (var id in _sessions.Keys.ToList())
        {
            await RemoveSessionAsync(id).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes orphaned scratch material from an unclean shutdown.
    /// </summary>
    public static void CleanOrphanedScratch()
    {
        ThumbnailCache.CleanOrphanedTemporaryFiles();
        try
        {
            if (!Directory.Exists(SessionRoot))
            {
                return;
            }
            // Every directory under SessionRoot is deleted, because at startup no session is
            // registered yet.
            foreach (var dir in Directory.EnumerateDirectories(SessionRoot))
            {
                try
                {
                    // A directory that cannot be deleted is skipped, and the rest are still tried.
                    Directory.Delete(dir, recursive: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The timer is stopped first, so no new sweep starts while sessions are being shut down.
        await _cleanupTimer.DisposeAsync().ConfigureAwait(false);
        await ShutdownSessionsAsync().ConfigureAwait(false);
        _createGate.Dispose();
    }
}
