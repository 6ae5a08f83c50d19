using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace FileServer.Core.Media
{
    /// <summary>
    /// Owns a transcoding session: a work directory, a prioritised segment queue and single
    /// supervised ffmpeg worker. The player drives it by asking for the playlist and requesting
    /// individual segments as it plays.
    /// </summary>
    /// <remarks>
    /// Encodes start on the fast profile; a source that fails falls back from GPU towards CPU work
    /// and finally to a slower repair profile. Only one encode owns the output directory at a time,
    /// so neither a seek nor another client can write a second stream over the first.
    /// </remarks>
    public sealed class HlsSession : IAsyncDisposable
    {
        /// <summary>How far past the produced frontier a request may lie and still be served by the running encode.</summary>
        const int LookaheadSegments = 12;
        /// <summary>How far ahead of the newest requested segment FFmpeg may run before it is stopped.</summary>
        const int ReadAheadSegments = 10;
        static readonly TimeSpan ThrottleCheckInterval = TimeSpan.FromSeconds(2);
        /// <summary>How long to wait for a segment to appear before giving up on the request.</summary>
        static readonly TimeSpan SegmentWaitTimeout = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Only Failed triggers a decode step-down or repair; Behind (deadline passed, or the run
        /// was replaced) never changes the pipeline.
        /// </summary>
        enum EncodeOutcome { Produced, Failed, Behind }

        readonly string _ffmpegPath;
        readonly int _audioStreamIndex;
        // Set when the source runs at a constant frame rate, so its timestamps need no resampling.
        readonly bool _constantFrameRate;
        /// <summary>
        /// All changes to the process, its window and the fallback flags happen while this is held.
        /// </summary>
        readonly SemaphoreSlim _processGate = new(1, 1);
        /// <summary>
        /// Guards _lastError and the per-run builder the stderr callback appends to on another
        /// thread.
        /// </summary>
        readonly object _errorGate = new();

        Process? _process;
        Timer? _throttleTimer;
        /// <summary>
        /// First segment index of the running encode; -1 while none runs.
        /// </summary>
        int _windowStart = -1;
        /// <summary>
        /// Backdated start of the running encode; 0 while none runs.
        /// </summary>
        long _runStartedUtcTicks;
        /// <summary>
        /// Highest segment requested while this run lives; the throttle compares production against
        /// it.
        /// </summary>
        int _runHighestRequestedSegment = -1;
        bool _hardwareDecode;
        bool _framesOnGpu;
        bool _aggressiveRepair;
        volatile bool _disposed;
        long _lastAccessUtcTicks;
        StringBuilder? _lastError;

        public HlsSession(string id, string workDirectory, string ffmpegPath, string sourcePath,
                          MediaInfo media, QualityPreset preset, EncoderDefinition encoder, int segmentSeconds,
                          int audioStreamIndex = 0, bool hardwareDecode = true, bool constantFrameRate = false)
        {
            Id = id;
            WorkDirectory = workDirectory;
            SourcePath = sourcePath;
            Media = media;
            Preset = preset;
            Encoder = encoder;
            // Segment length is kept between 2 and 10 seconds.
            SegmentSeconds = Math.Clamp(segmentSeconds, 2, 10);
            _ffmpegPath = ffmpegPath;
            _audioStreamIndex = audioStreamIndex;
            _constantFrameRate = constantFrameRate;
            _hardwareDecode = hardwareDecode && encoder.IsHardware;
            _framesOnGpu = _hardwareDecode && EncoderCatalog.SupportsGpuScaling(encoder.Backend);
            // A 125 s source with 6 s segments gives ceil(20.83) = 21 segments; an unknown or zero
            // duration gives one.
            SegmentCount = Media.Duration > TimeSpan.Zero
                ? Math.Max(1, (int)Math.Ceiling(Media.Duration.TotalSeconds / SegmentSeconds))
                : 1;

            Directory.CreateDirectory(WorkDirectory);
            Touch();

            // The first check runs 2 s after construction and then every 2 s; the callback's task
            // is not awaited.
            _throttleTimer = new Timer(
                state => _ = EnforceReadAheadLimitAsync(),
                null, ThrottleCheckInterval, ThrottleCheckInterval);
        }

        /// <summary>Whether the running encode is decoding on the GPU rather than the CPU.</summary>
        public bool HardwareDecode => _hardwareDecode;
        /// <summary>Whether the GPU decode keeps its frames on the GPU through the scaler.</summary>
        public bool FramesOnGpu => _framesOnGpu;
        /// <summary>Whether this session has fallen back to the slower damaged-source repair profile.</summary>
        public bool AggressiveRepairEnabled => _aggressiveRepair;
        /// <summary>Why the session switched to aggressive repair; null until it happens.</summary>
        public string? RepairFallbackReason { get; private set; }

        public string Id { get; }
        public string WorkDirectory { get; }
        public string SourcePath { get; }
        public MediaInfo Media { get; }
        public QualityPreset Preset { get; }
        public EncoderDefinition Encoder { get; }
        public int SegmentSeconds { get; }
        public int AudioStreamIndex => _audioStreamIndex;
        public int SegmentCount { get; }
        /// <summary>
        /// Read through Interlocked so the 64-bit ticks written by Touch are never seen
        /// half-written.
        /// </summary>
        public DateTimeOffset LastAccessUtc => new(Interlocked.Read(ref _lastAccessUtcTicks), TimeSpan.Zero);

        /// <summary>
        /// What the segments are wrapped in, as chosen for the encoder.
        /// </summary>
        public SegmentContainer Container => EncoderCatalog.ContainerFor(Encoder);
        public string SegmentExtension => EncoderCatalog.SegmentExtension(Container);
        public string SegmentMimeType => EncoderCatalog.SegmentMimeType(Container);
        public bool RequiresInitSegment => Container == SegmentContainer.FragmentedMp4;

        /// <summary>
        /// Shared by every fragmented run of the session. A later run rewriting it would break a
        /// player that already holds the playlist, so a later run writes its own instead.
        /// </summary>
        public string InitSegmentPath => Path.Combine(WorkDirectory, "init.mp4");

        /// <summary>
        /// A zero-length file counts as absent, and an IO error as not usable.
        /// </summary>
        bool HasUsableInitSegment
        {
            get
            {
                try
                {
                    var info = new FileInfo(InitSegmentPath);
                    return info.Exists && info.Length > 0;
                }
                catch (IOException) { return false; }
            }
        }

        /// <summary>
        /// With 125 s and 6 s segments the last entry is 125 - 120 = 5 s. A residual of 0.05 s or
        /// less, say 120.03 s total, reports a full segment instead.
        /// </summary>
        public double SegmentDuration(int index)
        {
            if (index < SegmentCount - 1) return SegmentSeconds;
            var residual = Media.Duration.TotalSeconds - (SegmentCount - 1) * (double)SegmentSeconds;
            return residual > 0.05 ? residual : SegmentSeconds;
        }

        /// <summary>
        /// Lists every segment from the duration alone, so the player can seek to a segment that
        /// does not exist yet. initUrl has to be supplied for fragmented MP4.
        /// </summary>
        public string BuildPlaylist(Func<int, string> segmentUrl, string? initUrl = null)
        {
            var fragmented = Container == SegmentContainer.FragmentedMp4;
            var builder = new StringBuilder();
            builder.AppendLine("#EXTM3U");
            // EXT-X-MAP in an ordinary media playlist needs version 6.
            builder.AppendLine(fragmented ? "#EXT-X-VERSION:6" : "#EXT-X-VERSION:3");
            builder.AppendLine($"#EXT-X-TARGETDURATION:{SegmentSeconds}");
            builder.AppendLine("#EXT-X-MEDIA-SEQUENCE:0");
            builder.AppendLine("#EXT-X-PLAYLIST-TYPE:VOD");
            builder.AppendLine("#EXT-X-INDEPENDENT-SEGMENTS");

            // The header has to be fetched before any media segment, hence it leads the list.
            if (fragmented) builder.AppendLine($"#EXT-X-MAP:URI=\"{initUrl}\"");

            for (var i = 0; i < SegmentCount; i++)
            {
                // Invariant culture keeps the decimal point a dot in every locale.
                builder.Append("#EXTINF:").Append(SegmentDuration(i).ToString("F6", CultureInfo.InvariantCulture)).AppendLine(",");
                builder.AppendLine(segmentUrl(i));
            }

            builder.AppendLine("#EXT-X-ENDLIST");
            return builder.ToString();
        }

        /// <summary>Path of a media segment, named with the container's extension.</summary>
        public string SegmentPath(int index) => Path.Combine(WorkDirectory, $"seg{index}.{SegmentExtension}");

        public async Task<string?> GetInitSegmentAsync(CancellationToken cancellationToken)
        {
            if (_disposed || !RequiresInitSegment) return null;
            Touch();

            // Cached headers are reused when ready, but an old failed run's partial header must
            // not let the player load an incomplete init segment.
            if (HasUsableInitSegment && HighestProducedSegment() >= 0)
                return InitSegmentPath;

            // The header fails on the GPU pipeline for the same reasons a media segment does,
            // so it gets the same step-down.
            var (init, outcome) = await TryGetInitSegmentAsync(cancellationToken).ConfigureAwait(false);
            // Each step-down clears one flag, so this loop retries at most twice.
            while (init is null && outcome == EncodeOutcome.Failed && _hardwareDecode
                   && await StepDownDecodeAsync().ConfigureAwait(false))
            {
                (init, outcome) = await TryGetInitSegmentAsync(cancellationToken).ConfigureAwait(false);
            }

            // Same fallback the media segments get, and the same reason: corruption in the early
            // packets is what stops the codec parameters, which the header is built from, ever
            // being parsed.
            if (init is null && outcome == EncodeOutcome.Failed && !_aggressiveRepair)
            {
                await EnableAggressiveRepairAsync().ConfigureAwait(false);
                (init, _) = await TryGetInitSegmentAsync(cancellationToken).ConfigureAwait(false);
            }

            return init;
        }

        /// <summary>
        /// The header only counts once a media segment is on disk as well, so one left by a run
        /// that died before its first segment is not served.
        /// </summary>
        async Task<(string? Path, EncodeOutcome Outcome)> TryGetInitSegmentAsync(CancellationToken cancellationToken)
        {
            await EnsureProcessCoversAsync(0, cancellationToken).ConfigureAwait(false);
            var deadline = DateTimeOffset.UtcNow + SegmentWaitTimeout;
            while (DateTimeOffset.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (HasUsableInitSegment && HighestProducedSegment() >= 0)
                    return (InitSegmentPath, EncodeOutcome.Produced);

                // Any exit without the header counts as Failed, which drives the caller's
                // fallback.
                if (!IsProcessRunning())
                {
                    await Task.Delay(120, cancellationToken).ConfigureAwait(false);
                    return HasUsableInitSegment && HighestProducedSegment() >= 0
                        ? (InitSegmentPath, EncodeOutcome.Produced)
                        : (null, EncodeOutcome.Failed);
                }
                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            }

            return HasUsableInitSegment && HighestProducedSegment() >= 0
                ? (InitSegmentPath, EncodeOutcome.Produced)
                : (null, EncodeOutcome.Behind);
        }

        /// <summary>
        /// Returns the path of a finished segment, starting or seeking the encode as needed.
        /// Null if it could not be produced before the deadline or before the session went away.
        /// </summary>
        public async Task<string?> GetSegmentAsync(int index, CancellationToken cancellationToken)
        {
            if (_disposed || index < 0 || index >= SegmentCount) return null;
            Touch();

            var path = SegmentPath(index);
            // A finished segment from any run is served from disk without touching the encode; one
            // inside the running encode's window still counts as requested, so the read-ahead
            // throttle follows a player that keeps up with the encode.
            if (File.Exists(path))
            {
                if (_windowStart >= 0 && index >= _windowStart) UpdateRunHighestRequested(index);
                return path;
            }

            await EnsureProcessCoversAsync(index, cancellationToken).ConfigureAwait(false);
            var (segment, outcome) = await WaitForSegmentAsync(index, cancellationToken).ConfigureAwait(false);

            // The GPU pipeline can reject a source that software decodes and plays without trouble,
            // usually a scaling step the driver will not run on those frames. Give the frames back
            // to the CPU and encode again before anything is given back to the player.
            while (segment is null && outcome == EncodeOutcome.Failed && _hardwareDecode
                   && await StepDownDecodeAsync().ConfigureAwait(false))
            {
                // The step-down stopped the process, so the encode is started again for the same
                // index.
                await EnsureProcessCoversAsync(index, cancellationToken).ConfigureAwait(false);
                (segment, outcome) = await WaitForSegmentAsync(index, cancellationToken).ConfigureAwait(false);
            }

            // A software source can still be damaged enough to kill the ordinary faststart encode
            // before its first segment exists. Repair mode is opted into only after that failure,
            // so the common path remains fast.
            if (segment is null && outcome == EncodeOutcome.Failed && !_aggressiveRepair)
            {
                // Repair runs at most once per session and the flag is never cleared, so later
                // encodes stay in the repair profile.
                await EnableAggressiveRepairAsync().ConfigureAwait(false);
                await EnsureProcessCoversAsync(index, cancellationToken).ConfigureAwait(false);
                (segment, _) = await WaitForSegmentAsync(index, cancellationToken).ConfigureAwait(false);
            }

            return segment;
        }

        /// <summary>
        /// Moves the encode one step from GPU towards CPU work, stops it and drops the failed run's
        /// segments. Segments before that run stay on disk, since a player may already be buffering
        /// them; the next request starts the encode again.
        /// </summary>
        async Task<bool> StepDownDecodeAsync()
        {
            await _processGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!_hardwareDecode) return false;
                // A run that is live, or none at all, means another request has already stepped
                // down after the same failure: the caller retries on that pipeline instead.
                if (_process is not { HasExited: true }) return true;

                var reason = LastEncoderError ?? "the hardware pipeline rejected this source";
                if (_framesOnGpu)
                {
                    // Scaling on the CPU while still decoding on the GPU is far cheaper than
                    // decoding the input in software.
                    _framesOnGpu = false;
                    HardwareDecodeFallbackReason = "GPU scaling unavailable for this source, continuing with GPU decode: " + reason;
                }
                else
                {
                    _hardwareDecode = false;
                    HardwareDecodeFallbackReason = "GPU decode unavailable for this source, continuing in software: " + reason;
                }

                // Captured first because StopProcessAsync resets _windowStart to -1, and
                // DiscardWindow(-1) would delete every segment from 0 onwards.
                var failedWindow = _windowStart;
                await StopProcessAsync().ConfigureAwait(false);
                DiscardWindow(failedWindow);
                return true;
            }
            finally { _processGate.Release(); }
        }

        /// <summary>Which decode path the running process uses, for logging and diagnostics.</summary>
        public string DecodePipeline => _hardwareDecode
            ? (_framesOnGpu ? "gpu-decode-gpu-scale" : "gpu-decode-cpu-scale")
            : "software";

        async Task EnableAggressiveRepairAsync()
        {
            await _processGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A second failing request arriving here finds repair already on and restarts
                // nothing.
                if (_aggressiveRepair) return;

                RepairFallbackReason = LastEncoderError ?? "the normal FFmpeg repair profile did not produce media";
                _aggressiveRepair = true;
                var failedWindow = _windowStart;
                await StopProcessAsync().ConfigureAwait(false);
                DiscardWindow(failedWindow);
            }
            finally { _processGate.Release(); }
        }

        /// <summary>
        /// Drops every fragment from the start of the given window onwards, and the header too once
        /// no segment is left. The process has been stopped, so nothing should hold these files;
        /// cleanup failure is already tolerated throughout.
        /// </summary>
        void DiscardWindow(int windowStart)
        {
            // Without a window, every segment is dropped.
            var first = windowStart >= 0 ? windowStart : 0;
            foreach (var file in SafeEnumerate(WorkDirectory, "seg*." + SegmentExtension))
            {
                var idx = SegmentIndexOf(file);
                // Names that do not parse as an index are deleted too; only segments before the
                // window survive.
                if (idx is { } i && i < first) continue;
                TryDelete(file);
            }
            // The header stays while any segment remains, since a player holding those segments
            // still needs it.
            if (HighestProducedSegment() < 0) TryDelete(InitSegmentPath);
        }

        /// <summary>Why the session stepped down from its hardware decode path; null until it happens.</summary>
        public string? HardwareDecodeFallbackReason { get; private set; }

        public bool IsEncoding => IsProcessRunning();

        /// <summary>
        /// Stops the encode once it is ReadAheadSegments past the newest request; with 20
        /// requested, producing 30 stops it. A later request beyond the horizon starts it again.
        /// </summary>
        async Task EnforceReadAheadLimitAsync()
        {
            if (_disposed || _process is null) return;

            // Waits only 200 ms, so a timer tick never queues behind a gate held through a 5 s
            // process stop; the check simply runs on a later tick.
            if (!await _processGate.WaitAsync(TimeSpan.FromMilliseconds(200)).ConfigureAwait(false)) return;
            try
            {
                if (_disposed || _process is null || _process.HasExited) return;
                var highestProduced = HighestProducedSegmentForCurrentRun();
                if (highestProduced < 0) return;
                var highestRequested = Volatile.Read(ref _runHighestRequestedSegment);
                if (highestRequested < 0 || highestProduced < highestRequested + ReadAheadSegments) return;
                await StopProcessAsync().ConfigureAwait(false);
            }
            finally { _processGate.Release(); }
        }

        /// <summary>
        /// Keeps the running encode when the index lies inside its window and at most 12 segments
        /// past the horizon; anything else kills it and starts a new run at the index. With window
        /// 10 and segment 14 produced, a request for 26 is covered, 27 or 5 restarts.
        /// </summary>
        async Task EnsureProcessCoversAsync(int index, CancellationToken cancellationToken)
        {
            await _processGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_disposed) return;
                // Checked again under the gate, since another request may have produced the file
                // while this one waited.
                if (File.Exists(SegmentPath(index))) return;

                var runIsAlive = _process is { HasExited: false };
                var produced = HighestProducedSegmentForCurrentRun();

                // Use the process's actual produced frontier, not the newest request. Replay/rewind
                // requests behind the frontier must not replace an otherwise useful worker.
                var horizon = Math.Max(produced, _windowStart - 1);
                if (runIsAlive && _windowStart >= 0 && index >= _windowStart && index - horizon <= LookaheadSegments)
                {
                    UpdateRunHighestRequested(index);
                    return; // Covered; well behaved players do not request ahead of a missing gap.
                }

                await StopProcessAsync().ConfigureAwait(false);
                StartProcess(index);
            }
            finally
            {
                _processGate.Release();
            }
        }

        /// <summary>
        /// Counts only files at or after the window start written since this run began, so segments
        /// left by an earlier run do not look like progress. Returns -1 when no run is live.
        /// </summary>
        int HighestProducedSegmentForCurrentRun()
        {
            var started = Volatile.Read(ref _runStartedUtcTicks);
            if (started <= 0 || _windowStart < 0) return -1;

            var highest = -1;
            try
            {
                foreach (var file in Directory.EnumerateFiles(WorkDirectory, "seg*." + SegmentExtension))
                {
                    if (SegmentIndexOf(file) is not { } idx || idx < _windowStart) continue;
                    try
                    {
                        // Files from an older run have an older mtime. The small backdating done
                        // when the process started absorbs filesystem timestamp granularity.
                        var modified = File.GetLastWriteTimeUtc(file);
                        if (modified.Ticks >= started && idx > highest) highest = idx;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { return -1; }
            catch (UnauthorizedAccessException) { return -1; }
            return highest;
        }

        int HighestProducedSegment()
        {
            var highest = -1;
            try
            {
                foreach (var file in Directory.EnumerateFiles(WorkDirectory, "seg*." + SegmentExtension))
                {
                    if (SegmentIndexOf(file) is { } index && index > highest) highest = index;
                }
            }
            catch (DirectoryNotFoundException) { return -1; }
            return highest;
        }

        /// <summary>
        /// Reads the index after the three-letter prefix, so seg12 gives 12; shorter or non-numeric
        /// names give null.
        /// </summary>
        static int? SegmentIndexOf(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            return name.Length > 3 && int.TryParse(name.AsSpan(3), out var index) ? index : null;
        }

        void StartProcess(int startSegment)
        {
            // Segment 7 with 6 s segments starts at 42.000 s.
            var startSeconds = startSegment * (double)SegmentSeconds;
            var arguments = BuildFfmpegArguments(startSegment, startSeconds);

            var startInfo = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                RedirectStandardError = true,
                RedirectStandardOutput = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardErrorEncoding = Encoding.UTF8
            };
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);

            var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            var errors = new StringBuilder();
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                lock (_errorGate)
                {
                    // Keep only the tail that can explain a failure.
                    if (errors.Length > 8000) errors.Clear();
                    errors.AppendLine(e.Data);
                }
            };

            // Backdated slightly so a segment written right after start still counts as this run's
            // on a filesystem with coarse timestamps.
            var runStartedUtc = DateTime.UtcNow.AddMilliseconds(-250).Ticks;
            // Window and start time are set only after Start succeeds; if it throws they keep the
            // values StopProcessAsync left (-1 and 0).
            process.Start();
            process.BeginErrorReadLine();
            _process = process;
            _windowStart = startSegment;
            Volatile.Write(ref _runStartedUtcTicks, runStartedUtc);
            Volatile.Write(ref _runHighestRequestedSegment, startSegment);
            // Points LastEncoderError at this run's output. The fallback paths read it after
            // stopping a failed run and before starting the next, so it still holds that run's
            // errors.
            lock (_errorGate) _lastError = errors;
        }

        /// <summary>The most recent ffmpeg diagnostics, trimmed for the log and the status response.</summary>
        public string? LastEncoderError
        {
            get
            {
                string? text;
                lock (_errorGate) text = _lastError?.ToString().Trim();
                if (string.IsNullOrEmpty(text)) return null;
                // Only the last four non-empty lines are kept, joined with " | ".
                var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0);
                return string.Join(" | ", lines.TakeLast(4));
            }
        }

        /// <summary>
        /// Options before -i apply to the input, those after it to the output, so their order here
        /// matters.
        /// </summary>
        List<string> BuildFfmpegArguments(int startSegment, double startSeconds)
        {
            var arguments = new List<string>
            {
                "-hide_banner", "-loglevel", "error", "-nostdin",
                "-fflags", _aggressiveRepair ? "+genpts+discardcorrupt+igndts" : "+genpts+discardcorrupt"
            };

            if (_aggressiveRepair)
            {
                // Final fallback for damaged software decoding. Keep the faststart profile first;
                // repair mode may do more work, but it is the last attempt to make the stream play.
                arguments.Add("-err_detect");
                arguments.Add("ignore_err");
            }

            // Decode on the GPU before -ss/-i so each seek restart decodes there too.
            if (_hardwareDecode)
            {
                arguments.AddRange(EncoderCatalog.BuildDecodeArgs(Encoder.Backend, _framesOnGpu));
            }

            // An input seek, left out when starting at zero.
            if (startSeconds > 0)
            {
                arguments.Add("-ss");
                arguments.Add(startSeconds.ToString("F3", CultureInfo.InvariantCulture));
            }

            arguments.Add("-i");
            arguments.Add(SourcePath);

            // Select one video stream plus one optional audio track. dn/sn keep data tracks and
            // subtitles out of the HLS mux so an invalid non-media stream cannot fail video playback.
            arguments.Add("-map"); arguments.Add("0:v:0");
            // The trailing ? lets the encode run when the chosen audio track is absent.
            arguments.Add("-map"); arguments.Add($"0:a:{_audioStreamIndex}?");
            arguments.Add("-sn"); arguments.Add("-dn"); arguments.Add("-map_chapters"); arguments.Add("-1");

            arguments.Add("-vf");
            arguments.Add(EncoderCatalog.BuildScaleFilter(Preset, Media.Video, Encoder.Backend, _framesOnGpu)
                        + "," + BuildVideoTimeline());
            arguments.AddRange(EncoderCatalog.BuildVideoArgs(Encoder, Preset, SegmentSeconds, _framesOnGpu));

            if (Media.AudioStreams.Count > 0)
            {
                // Audio timestamps are rebuilt from the sample count before and after resampling.
                arguments.Add("-af");
                arguments.Add("asetpts=N/SR/TB,aresample=48000,asetpts=N/SR/TB");
                arguments.AddRange(EncoderCatalog.BuildAudioArgs(Preset));
            }
            else arguments.Add("-an");

            // Stamps the run's media at its seek position, so a run started at segment 7 with 6 s
            // segments begins at 42 s and lines up with segments from earlier runs.
            arguments.Add("-output_ts_offset");
            arguments.Add(startSeconds.ToString("F3", CultureInfo.InvariantCulture));
            arguments.Add("-avoid_negative_ts");
            arguments.Add("make_non_negative");
            // The MPEG-TS muxer's default 0.7 s max-delay can drop media right before a segment
            // cut and overlap the next segment.
            arguments.Add("-muxdelay");
            arguments.Add("0");
            arguments.Add("-f"); arguments.Add("hls");
            // Cuts have to fall on the n * SegmentSeconds grid the served playlist assumes.
            arguments.Add("-hls_time"); arguments.Add(SegmentSeconds.ToString());
            arguments.Add("-hls_list_size"); arguments.Add("0");

            arguments.Add("-hls_segment_type");
            arguments.Add(Container == SegmentContainer.FragmentedMp4 ? "fmp4" : "mpegts");

            if (Container == SegmentContainer.FragmentedMp4)
            {
                // A session that already has a complete header keeps it; the new run writes its
                // own under a unique name instead of rewriting the shared one.
                arguments.Add("-hls_fmp4_init_filename");
                // A hex tick suffix keeps each later run's header name unique.
                arguments.Add(HasUsableInitSegment
                    ? $"init-run{startSegment}-{Environment.TickCount64:x}.mp4"
                    : "init.mp4");
            }

            // temp_file makes the muxer write each segment under a .tmp name and rename it when
            // complete, so a seg file that exists is always finished; every File.Exists check here
            // relies on that.
            arguments.Add("-hls_flags"); arguments.Add("temp_file+independent_segments+omit_endlist");

            // Each run writes its own internal playlist; the player is served the playlist built
            // here, so a seek only waits for a finished segment file.
            arguments.Add("-start_number"); arguments.Add(startSegment.ToString());
            arguments.Add("-hls_segment_filename");
            arguments.Add(ForFfmpeg(Path.Combine(WorkDirectory, "seg%d." + SegmentExtension)));
            // One internal playlist per run; StopProcessAsync removes them.
            arguments.Add(ForFfmpeg(Path.Combine(WorkDirectory, $"internal-{startSegment}-{Environment.TickCount64:x}.m3u8")));

            return arguments;
        }

        /// <summary>
        /// Rebuilds video timestamps on the stream's declared frame rate.
        ///
        /// Sources without a constant frame duration are first resampled to that rate, which gives
        /// the segments a real cadence so the muxer can cut where hls_time asks. Outside a plausible
        /// rate range the timestamps are only shifted to start at zero.
        /// </summary>
        string BuildVideoTimeline()
        {
            var fps = Media.Video?.FrameRate ?? 0;
            // An unknown rate reads as 0 and takes this path too.
            if (fps is < 5 or > 120) return "setpts=PTS-STARTPTS";

            var rate = fps.ToString("0.###", CultureInfo.InvariantCulture);
            // On constant-rate material resampling would only rewrite valid timestamps and drop frames.
            var fps2cfr = _constantFrameRate ? string.Empty : "fps=" + rate + ",";
            // At 23.976 fps a variable-rate source gets "fps=23.976,setpts=N/(23.976*TB)", placing
            // frame N at N/23.976 s.
            return fps2cfr + "setpts=N/(" + rate + "*TB)";
        }

        /// <summary>
        /// FFmpeg's file patterns want forward slashes even on Windows; backslashes would be read
        /// as escape sequences.
        /// </summary>
        static string ForFfmpeg(string path) => path.Replace('\\', '/');

        async Task<(string? Path, EncodeOutcome Outcome)> WaitForSegmentAsync(int index, CancellationToken cancellationToken)
        {
            var path = SegmentPath(index);
            var deadline = DateTimeOffset.UtcNow + SegmentWaitTimeout;
            // A fast CPU can finish the first segment before the first poll. Poll fast at first, then
            // back off so many concurrent clients do not cause avoidable directory/file-system load.
            var delayMs = 40;

            // Keep the FFmpeg instance this request attached to. If the throttle or another request
            // replaces it, an unrelated process exit must not mark this segment as deterministically
            // unavailable and poison the client's normal backward-seek recovery path.
            var run = _process;
            while (DateTimeOffset.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (File.Exists(path)) return (path, EncodeOutcome.Produced);
                if (!IsProcessRunning())
                {
                    // Settle, because the file can land after the process stops.
                    await Task.Delay(120, cancellationToken).ConfigureAwait(false);
                    if (File.Exists(path)) return (path, EncodeOutcome.Produced);
                    // Only our own encode failing is authoritative. A later read-ahead run stopping
                    // is a deliberately indeterminate loss: the player simply asks again and hits a
                    // normal request-ahead-of-the-gap start.
                    return ReferenceEquals(_process, run)
                        ? (null, EncodeOutcome.Failed)
                        : (null, EncodeOutcome.Behind);
                }
                await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
                delayMs = Math.Min(delayMs + 40, 400);
            }

            // A timeout is Behind, so a slow encode never triggers a fallback.
            return File.Exists(path) ? (path, EncodeOutcome.Produced) : (null, EncodeOutcome.Behind);
        }

        async Task StopProcessAsync()
        {
            // State is cleared before the kill, so other waiters see the process gone or replaced
            // at once and report Behind rather than Failed.
            var process = _process;
            _process = null;
            _windowStart = -1;
            Volatile.Write(ref _runStartedUtcTicks, 0);
            Volatile.Write(ref _runHighestRequestedSegment, -1);
            if (process is null) return;

            // Waits up to 5 s for the exit, then disposes the process regardless.
            ProcessRunner.TryKill(process);
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { /* Gave up waiting for the exit. */ }
            process.Dispose();

            // Only files that no player could legitimately be fetching: internal playlists, partial
            // headers and swapped `.tmp` files. A committed `seg{n}.ts` stays on disk, because other
            // clients may still be downloading it; otherwise every watcher on one shared session
            // would re-encode from scratch after any other client seeks.
            foreach (var pattern in new[] { "internal-*.m3u8", "init-run*.mp4", "*.tmp" })
                foreach (var file in SafeEnumerate(WorkDirectory, pattern))
                    TryDelete(file);
        }

        public async ValueTask DisposeAsync()
        {
            if (_disposed) return;
            _disposed = true;

            // The timer goes first so no throttle tick starts during shutdown; the gate then keeps
            // the stop from racing a request that is starting a run.
            if (_throttleTimer is not null)
            {
                var timer = _throttleTimer;
                _throttleTimer = null;
                await timer.DisposeAsync().ConfigureAwait(false);
            }

            await _processGate.WaitAsync().ConfigureAwait(false);
            try { await StopProcessAsync().ConfigureAwait(false); }
            finally { _processGate.Release(); }

            _processGate.Dispose();

            try
            {
                if (Directory.Exists(WorkDirectory))
                    Directory.Delete(WorkDirectory, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* cleanup is best-effort */ }
        }

        static IEnumerable<string> SafeEnumerate(string directory, string pattern)
        {
            // ToList runs the enumeration inside the try and lets callers delete files without
            // changing a directory still being enumerated.
            try { return Directory.EnumerateFiles(directory, pattern).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
        }

        void Touch() => Interlocked.Exchange(ref _lastAccessUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);

        /// <summary>
        /// Only ever raises the value, so concurrent requests leave the maximum in place.
        /// </summary>
        void UpdateRunHighestRequested(int index)
        {
            var observed = Volatile.Read(ref _runHighestRequestedSegment);
            while (index > observed)
            {
                var previous = Interlocked.CompareExchange(ref _runHighestRequestedSegment, index, observed);
                if (previous == observed) return;
                observed = previous;
            }
        }

        bool IsProcessRunning()
        {
            var process = _process;
            if (process is null) return false;
            // HasExited throws when no process is associated; that counts as not running.
            try { return !process.HasExited; }
            catch (InvalidOperationException) { return false; }
        }

        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* file may be in use */ }
        }
    }
}
