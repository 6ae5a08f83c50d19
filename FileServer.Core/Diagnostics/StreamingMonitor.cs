/*
 * Tracks live media playback per client and file for diagnostics, using bounded concurrent maps
 * that are pruned as activity arrives. Stream entries are keyed by client identity plus share and
 * path. A second map ties HLS session ids to those keys, so later init and segment requests that
 * carry only the session still land on the right entry. Each entry's mutable fields change only
 * under that entry's own lock. Direct requests must be closed through the returned handle, because
 * an entry with open requests is never pruned. Snapshot forces a prune and then copies clamped
 * values for display.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FileServer.Core.Media;
using FileServer.Core.Security;
using Microsoft.AspNetCore.Http;

namespace FileServer.Core.Diagnostics;

/// <summary>
/// Lightweight, bounded diagnostics for the media endpoints. It intentionally stores
/// identifiers and counters only—never media bodies, auth headers, cookies, or tokens.
/// </summary>
public sealed class StreamingMonitor
{
    /// <summary>
    /// An entry becomes stale only when it has no open requests and has been idle longer than the
    /// grace for its delivery type; HLS gets the longer grace because players fetch segments in
    /// bursts.
    /// </summary>
    private static readonly TimeSpan DirectIdleGrace = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan HlsIdleGrace = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan PruneInterval = TimeSpan.FromSeconds(2);
    private readonly ConcurrentDictionary<string, MutableStream> _streams = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps "identity|hlsSessionId" to a stream key in _streams; entries are removed when Prune
    /// drops the stream they point to.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _hlsBindings = new(StringComparer.Ordinal);
    /// <summary>
    /// Zero means no prune has run yet, so the next MaybePrune call prunes right away.
    /// </summary>
    private long _lastPruneUtcTicks;

    public int StaleAfterSeconds => (int)Math.Max(DirectIdleGrace.TotalSeconds, HlsIdleGrace.TotalSeconds);
    public int DirectIdleGraceSeconds => (int)DirectIdleGrace.TotalSeconds;
    public int HlsIdleGraceSeconds => (int)HlsIdleGrace.TotalSeconds;

    public void Clear()
    {
        _streams.Clear();
        _hlsBindings.Clear();
        Interlocked.Exchange(ref _lastPruneUtcTicks, 0);
    }

    public void ObserveAdaptiveMaster(HttpContext http, string share, string path, string physicalPath, MediaInfo media, int audioOrdinal, string? maxQuality)
    {
        var client = DescribeClient(http);
        var key = ResourceKey(client.IdentityKey, share, path);
        var item = GetOrCreate(key, client, share, path, physicalPath, media);
        lock (item.Gate)
        {
            item.Delivery = "hls";
            item.DirectPlay = false;
            item.Adaptive = true;
            item.Quality = "adaptive";
            item.MaxQuality = string.IsNullOrWhiteSpace(maxQuality) ? null : maxQuality;
            item.AudioTrack = audioOrdinal;
            TouchLocked(item);
        }
        MaybePrune();
    }

    public void ObserveHlsPlaylist(HttpContext http, string share, string path, HlsSession hls, int audioOrdinal, bool adaptive)
    {
        var client = DescribeClient(http);
        var key = ResourceKey(client.IdentityKey, share, path);
        var item = GetOrCreate(key, client, share, path, hls.SourcePath, hls.Media);
        lock (item.Gate)
        {
            item.Delivery = "hls";
            item.DirectPlay = false;
            item.Adaptive = adaptive;
            item.Quality = hls.Preset.Id;
            item.VideoBitrateKbps = hls.Preset.VideoBitrateKbps;
            item.PeakBandwidthBps = hls.Preset.PeakBandwidthBps;
            item.AudioTrack = audioOrdinal;
            item.HlsSessionId = hls.Id;
            item.SegmentSeconds = hls.SegmentSeconds;
            item.Encoder = hls.Encoder.FfmpegName;
            item.Container = hls.Container.ToString();
            TouchLocked(item);
        }
        // Binds the session after the entry exists, so init and segment requests for this session
        // from the same client find this file's entry.
        _hlsBindings[HlsBindingKey(client.IdentityKey, hls.Id)] = key;
        MaybePrune();
    }

    public void ObserveHlsInit(HttpContext http, HlsSession hls)
    {
        var client = DescribeClient(http);
        // An init request without a prior playlist binding is ignored rather than creating an
        // entry.
        if (!TryFindHlsStream(client.IdentityKey, hls.Id, out var item)) return;
        lock (item.Gate)
        {
            item.HlsSessionId = hls.Id;
            item.Encoder = hls.Encoder.FfmpegName;
            TouchLocked(item);
        }
    }

    public void ObserveHlsSegment(HttpContext http, HlsSession hls, int segmentIndex, long bytes)
    {
        var client = DescribeClient(http);
        if (!TryFindHlsStream(client.IdentityKey, hls.Id, out var item))
        {
            // When no playlist was seen for this session, a fallback entry keyed by session is
            // created and bound, with an empty share and the source file name as the path.
            var key = "hls:" + client.IdentityKey + ":" + hls.Id;
            item = GetOrCreate(key, client, "", Path.GetFileName(hls.SourcePath), hls.SourcePath, hls.Media);
            _hlsBindings[HlsBindingKey(client.IdentityKey, hls.Id)] = key;
        }

        lock (item.Gate)
        {
            item.Delivery = "hls";
            item.DirectPlay = false;
            // Playback details are updated only for the session already recorded, or when none is
            // recorded; bytes and activity are still counted for any other session.
            if (string.IsNullOrEmpty(item.HlsSessionId) || item.HlsSessionId == hls.Id)
            {
                item.Quality = hls.Preset.Id;
                item.VideoBitrateKbps = hls.Preset.VideoBitrateKbps;
                item.PeakBandwidthBps = hls.Preset.PeakBandwidthBps;
                item.HlsSessionId = hls.Id;
                item.SegmentSeconds = hls.SegmentSeconds;
                item.LastSegmentIndex = segmentIndex;
                // For example, segment 12 with 6-second segments estimates 72 s, clamped to the
                // media duration; a zero duration clamps the estimate to 0.
                item.EstimatedPositionSeconds = Math.Clamp((double)segmentIndex * hls.SegmentSeconds, 0, Math.Max(0, hls.Media.Duration.TotalSeconds));
                item.PositionSource = "hls-segment-request";
                item.PositionApproximate = true;
                item.Encoder = hls.Encoder.FfmpegName;
                item.Encoding = hls.IsEncoding;
            }
            if (bytes > 0) item.BytesServed += bytes;
            TouchLocked(item);
        }
        MaybePrune();
    }

    public DirectRequestHandle BeginDirectRequest(HttpContext http, string share, string path, string physicalPath, MediaInfo media, long? rangeStart, long? rangeLength)
    {
        var client = DescribeClient(http);
        var key = ResourceKey(client.IdentityKey, share, path);
        var item = GetOrCreate(key, client, share, path, physicalPath, media);
        lock (item.Gate)
        {
            item.Delivery = "direct";
            item.DirectPlay = true;
            item.Adaptive = false;
            item.Quality = "original";
            // For example, an overall bitrate of 8,000,000 bps is stored as 8000 kbps; values at
            // or below zero leave it null.
            item.VideoBitrateKbps = media.OverallBitrateBps <= 0 ? null : (int)Math.Min(int.MaxValue, media.OverallBitrateBps / 1000);
            item.PeakBandwidthBps = null;
            item.HlsSessionId = null;
            item.SegmentSeconds = null;
            item.LastSegmentIndex = null;
            item.Encoder = null;
            item.Encoding = false;
            item.OpenRequests++;
            item.LastRangeStartByte = rangeStart;
            // Position is estimated by byte offset. For example, a range start of 500,000,000 in a
            // 1,000,000,000-byte file lasting 7200 s gives 3600 s.
            if (rangeStart is { } start && media.FileSizeBytes > 0 && media.Duration > TimeSpan.Zero)
            {
                var fraction = Math.Clamp((double)start / media.FileSizeBytes, 0, 1);
                item.EstimatedPositionSeconds = fraction * media.Duration.TotalSeconds;
                item.PositionSource = "byte-range";
                item.PositionApproximate = true;
            }
            TouchLocked(item);
        }
        MaybePrune();
        return new DirectRequestHandle(this, key, rangeLength);
    }

    private void EndDirectRequest(string id, long? requestedBytes)
    {
        if (!_streams.TryGetValue(id, out var item)) return;
        lock (item.Gate)
        {
            if (item.OpenRequests > 0) item.OpenRequests--;
            // Adds the length the range asked for, as computed by ParseRange; when that length is
            // null, no bytes are counted.
            if (requestedBytes is > 0) item.BytesServed += requestedBytes.Value;
            TouchLocked(item);
        }
    }

    public IReadOnlyList<StreamActivitySnapshot> Snapshot()
    {
        Prune(force: true);
        var now = DateTimeOffset.UtcNow;
        var result = new List<StreamActivitySnapshot>();
        foreach (var item in _streams.Values)
        {
            lock (item.Gate)
            {
                var duration = Math.Max(0, item.DurationSeconds);
                // When the duration is unknown (0), the upper bound is the position itself, so
                // only negative values are clipped.
                var position = item.EstimatedPositionSeconds is { } p ? Math.Clamp(p, 0, duration > 0 ? duration : p) : (double?)null;
                var percent = duration > 0 && position is { } pos ? Math.Clamp(pos / duration, 0, 1) : (double?)null;
                result.Add(new StreamActivitySnapshot(
                    item.Id, item.File, item.Share, item.Path, item.Delivery, item.DirectPlay, item.Adaptive,
                    item.Quality, item.MaxQuality, item.VideoBitrateKbps, item.PeakBandwidthBps, item.AudioTrack,
                    position, duration, percent, item.PositionApproximate, item.PositionSource,
                    item.LastSegmentIndex, item.SegmentSeconds, item.LastRangeStartByte, item.FileSizeBytes,
                    item.ClientIp, item.ClientType, item.UserAgent, item.Authentication,
                    item.StartedUtc, item.LastActivityUtc, Math.Max(0, (int)(now - item.LastActivityUtc).TotalSeconds),
                    item.OpenRequests, item.BytesServed, item.HlsSessionId, item.Encoder, item.Container, item.Encoding));
            }
        }
        // Most recently active streams come first, and ties are broken by file name without regard
        // to case.
        return [.. result.OrderByDescending(s => s.LastActivityUtc).ThenBy(s => s.File, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Identity fields are fixed by whichever call creates the entry first; later observers only
    /// change its mutable fields under Gate.
    /// </summary>
    private MutableStream GetOrCreate(string resourceKey, ClientDescriptor client, string share, string path, string physicalPath, MediaInfo media) =>
        _streams.GetOrAdd(resourceKey, _ => new MutableStream
        {
            Id = ShortId(resourceKey),
            File = Path.GetFileName(physicalPath),
            Share = share,
            Path = path,
            FileSizeBytes = media.FileSizeBytes,
            DurationSeconds = Math.Max(0, media.Duration.TotalSeconds),
            ClientIp = client.Ip,
            ClientType = client.Type,
            UserAgent = client.UserAgent,
            Authentication = client.Authentication,
            StartedUtc = DateTimeOffset.UtcNow,
            LastActivityUtc = DateTimeOffset.UtcNow
        });

    private bool TryFindHlsStream(string clientIdentity, string hlsSessionId, out MutableStream stream)
    {
        stream = null!;
        return _hlsBindings.TryGetValue(HlsBindingKey(clientIdentity, hlsSessionId), out var key)
            && _streams.TryGetValue(key, out stream!);
    }

    private static void TouchLocked(MutableStream stream) => stream.LastActivityUtc = DateTimeOffset.UtcNow;

    /// <summary>
    /// The compare-exchange lets only one caller claim each 2-second window. A concurrent caller
    /// that read the same old tick value fails the exchange and skips the prune.
    /// </summary>
    private void MaybePrune()
    {
        var now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
        var last = Interlocked.Read(ref _lastPruneUtcTicks);
        if (last != 0 && now - last < PruneInterval.Ticks) return;
        if (Interlocked.CompareExchange(ref _lastPruneUtcTicks, now, last) != last) return;
        Prune(force: false);
    }

    /// <summary>
    /// A forced prune also resets the interval clock, so calls to MaybePrune just after a Snapshot
    /// skip pruning.
    /// </summary>
    private void Prune(bool force)
    {
        var now = DateTimeOffset.UtcNow;
        if (force) Interlocked.Exchange(ref _lastPruneUtcTicks, now.UtcDateTime.Ticks);

        var removedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in _streams)
        {
            var item = pair.Value;
            bool stale;
            TimeSpan grace;
            lock (item.Gate)
            {
                grace = string.Equals(item.Delivery, "direct", StringComparison.Ordinal) ? DirectIdleGrace : HlsIdleGrace;
                stale = item.OpenRequests == 0 && now - item.LastActivityUtc > grace;
            }
            // Each key is removed under its own check, and only successfully removed keys are
            // collected for binding cleanup.
            if (stale && _streams.TryRemove(pair.Key, out _)) removedKeys.Add(pair.Key);
        }
        if (removedKeys.Count == 0) return;
        foreach (var binding in _hlsBindings)
            if (removedKeys.Contains(binding.Value)) _hlsBindings.TryRemove(binding.Key, out _);
    }

    private static ClientDescriptor DescribeClient(HttpContext http)
    {
        var remote = http.Connection.RemoteIpAddress;
        // IPv4 clients seen over a dual-stack socket are mapped back to IPv4, so the same client
        // gets one identity key either way.
        if (remote?.IsIPv4MappedToIPv6 == true) remote = remote.MapToIPv4();
        var ip = remote?.ToString() ?? "unknown";
        var userAgent = http.Request.Headers.UserAgent.ToString();
        // The user agent is capped at 512 characters because it is stored per entry and forms part
        // of the identity key.
        if (userAgent.Length > 512) userAgent = userAgent[..512];
        var authentication = http.Items.ContainsKey(AuthenticationGate.PlaybackTokenItem) ? "playback-token" : "session";
        var type = ClassifyClient(userAgent);
        // The identity key is IP plus user agent, so two players behind one address with different
        // agents are tracked separately.
        return new ClientDescriptor(ip, type, userAgent, authentication, ip + "|" + userAgent);
    }

    /// <summary>
    /// Order matters because agents overlap: Edge agents also contain "Chrome/", and Chrome agents
    /// contain "Safari/". Edge is therefore tested before Chrome, and Safari also requires
    /// "Version/".
    /// </summary>
    private static string ClassifyClient(string userAgent)
    {
        if (string.IsNullOrWhiteSpace(userAgent)) return "Unknown client";
        if (Contains(userAgent, "CrKey") || Contains(userAgent, "Chromecast")) return "Chromecast";
        if (Contains(userAgent, "AppleCoreMedia")) return "Apple AVPlayer";
        if (Contains(userAgent, "VLC")) return "VLC";
        if (Contains(userAgent, "Lavf") || Contains(userAgent, "FFmpeg")) return "FFmpeg";
        if (Contains(userAgent, "iPhone")) return "iPhone browser";
        if (Contains(userAgent, "iPad")) return "iPad browser";
        if (Contains(userAgent, "Android") && Contains(userAgent, "wv")) return "Android WebView";
        if (Contains(userAgent, "Edg/")) return "Microsoft Edge";
        if (Contains(userAgent, "Chrome/")) return "Chrome";
        if (Contains(userAgent, "Firefox/")) return "Firefox";
        if (Contains(userAgent, "Safari/") && Contains(userAgent, "Version/")) return "Safari";
        return "HTTP media client";
    }

    private static bool Contains(string value, string needle) => value.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Share and path are lowercased and backslashes become slashes. For example, share "Movies"
    /// with path "\Films\A.mkv" becomes "file:{identity}|movies|films/a.mkv".
    /// </summary>
    private static string ResourceKey(string clientIdentity, string share, string path) =>
        $"file:{clientIdentity}|{share.ToLowerInvariant()}|{NormalizePath(path)}";

    private static string HlsBindingKey(string clientIdentity, string hlsSessionId) => clientIdentity + "|" + hlsSessionId;
    private static string NormalizePath(string path) => (path ?? string.Empty).Replace('\\', '/').Trim('/').ToLowerInvariant();
    /// <summary>
    /// Takes the first 8 bytes of the SHA-256 of the key and gives 16 lowercase hex characters, so
    /// raw client identity is not exposed as the id.
    /// </summary>
    private static string ShortId(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)).AsSpan(0, 8)).ToLowerInvariant();

    /// <summary>
    /// Reads only the first range of a bytes= header and returns (start, length) clamped to the
    /// file. With fileSize 1000, "bytes=-500" gives (500, 500), "bytes=100-" gives (100, 900), and
    /// "bytes=100-199" gives (100, 100). Malformed input gives (null, null), or (start, null) when
    /// only the end is bad.
    /// </summary>
    public static (long? Start, long? Length) ParseRange(HttpRequest request, long fileSize)
    {
        var header = request.Headers.Range.ToString();
        if (string.IsNullOrWhiteSpace(header) || !header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            return (null, null);
        var spec = header["bytes=".Length..].Split(',', 2)[0].Trim();
        var dash = spec.IndexOf('-');
        if (dash < 0) return (null, null);
        var rawStart = spec[..dash].Trim();
        var rawEnd = spec[(dash + 1)..].Trim();
        if (string.IsNullOrEmpty(rawStart))
        {
            // NumberStyles.None rejects signs, so a suffix like "-+5" fails. A suffix longer than
            // the file is cut to the whole file.
            if (!long.TryParse(rawEnd, NumberStyles.None, CultureInfo.InvariantCulture, out var suffix) || suffix <= 0)
                return (null, null);
            var suffixLength = Math.Min(fileSize, suffix);
            return (Math.Max(0, fileSize - suffixLength), suffixLength);
        }
        if (!long.TryParse(rawStart, NumberStyles.None, CultureInfo.InvariantCulture, out var start) || start < 0)
            return (null, null);
        // A start past the end is pulled back to the last byte; for example, "bytes=5000-" on a
        // 1000-byte file starts at 999.
        start = Math.Min(start, Math.Max(0, fileSize - 1));
        long end;
        if (string.IsNullOrEmpty(rawEnd)) end = Math.Max(start, fileSize - 1);
        else if (!long.TryParse(rawEnd, NumberStyles.None, CultureInfo.InvariantCulture, out end)) return (start, null);
        else end = Math.Min(end, Math.Max(0, fileSize - 1));
        if (end < start) return (start, null);
        return (start, end - start + 1);
    }

    /// <summary>
    /// Returned by BeginDirectRequest; calling Complete closes the open request so the entry can
    /// become stale.
    /// </summary>
    public sealed class DirectRequestHandle
    {
        private readonly StreamingMonitor _owner;
        private readonly string _id;
        private readonly long? _requestedBytes;
        private int _completed;
        internal DirectRequestHandle(StreamingMonitor owner, string id, long? requestedBytes) { _owner = owner; _id = id; _requestedBytes = requestedBytes; }
        /// <summary>
        /// The exchange makes Complete idempotent, so a second call cannot decrement OpenRequests
        /// or add bytes twice.
        /// </summary>
        public void Complete() { if (Interlocked.Exchange(ref _completed, 1) == 0) _owner.EndDirectRequest(_id, _requestedBytes); }
    }

    /// <summary>
    /// Per-file, per-client state. Init-only fields describe the file and client, and settable
    /// fields are read and written only while holding Gate.
    /// </summary>
    private sealed class MutableStream
    {
        public required string Id { get; init; }
        public required string File { get; init; }
        public required string Share { get; init; }
        public required string Path { get; init; }
        public required long FileSizeBytes { get; init; }
        public required double DurationSeconds { get; init; }
        public required string ClientIp { get; init; }
        public required string ClientType { get; init; }
        public required string UserAgent { get; init; }
        public required string Authentication { get; init; }
        public required DateTimeOffset StartedUtc { get; init; }
        public required DateTimeOffset LastActivityUtc { get; set; }
        public string Delivery { get; set; } = "unknown";
        public bool DirectPlay { get; set; }
        public bool Adaptive { get; set; }
        public string? Quality { get; set; }
        public string? MaxQuality { get; set; }
        public int? VideoBitrateKbps { get; set; }
        public int? PeakBandwidthBps { get; set; }
        public int? AudioTrack { get; set; }
        public double? EstimatedPositionSeconds { get; set; }
        public bool PositionApproximate { get; set; }
        public string? PositionSource { get; set; }
        public int? LastSegmentIndex { get; set; }
        public int? SegmentSeconds { get; set; }
        public long? LastRangeStartByte { get; set; }
        public int OpenRequests { get; set; }
        public long BytesServed { get; set; }
        public string? HlsSessionId { get; set; }
        public string? Encoder { get; set; }
        public string? Container { get; set; }
        public bool Encoding { get; set; }
        public object Gate { get; } = new();
    }

    /// <summary>
    /// IdentityKey is "ip|userAgent"; the other fields are copied into new entries for display.
    /// </summary>
    private sealed record ClientDescriptor(string Ip, string Type, string UserAgent, string Authentication, string IdentityKey);
}
