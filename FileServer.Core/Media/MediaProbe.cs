using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace FileServer.Core.Media;

/// <summary>
/// Reads a media file's container and streams with ffprobe. Results are kept per path and reused
/// while the file's size and modification time are unchanged.
/// </summary>
public sealed class MediaProbe
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

    private readonly ConcurrentDictionary<string, MediaInfo> _cache = new(StringComparer.Ordinal);
    private string? _ffprobePath;

    public bool IsAvailable => _ffprobePath != null;

    public void SetFfprobePath(string? path) => _ffprobePath = path;

    /// <summary>
    /// Null when ffprobe is unavailable or cannot read the file; a value ffprobe leaves out is
    /// empty or zero.
    /// </summary>
    public async Task<MediaInfo?> ProbeAsync(string path, CancellationToken cancellationToken)
    {
        var ffprobe = _ffprobePath;
        if (ffprobe is null) return null;

        FileInfo file;
        try
        {
            file = new FileInfo(path);
            if (!file.Exists) return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }

        // The size and write time are read before ffprobe runs, so a file changed while it is
        // probed is probed again on the next call rather than cached under its new identity.
        var size = file.Length;
        var ticks = file.LastWriteTimeUtc.Ticks;
        if (_cache.TryGetValue(path, out var cached) &&
            cached.FileSizeBytes == size && cached.LastWriteTimeUtcTicks == ticks)
            return cached;

        ProcessResult result;
        try
        {
            result = await ProcessRunner.RunAsync(ffprobe,
                ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", path],
                ProbeTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
        if (!result.Succeeded) return null;

        MediaInfo info;
        try
        {
            info = Parse(path, size, ticks, result.StandardOutput);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
        _cache[path] = info;
        return info;
    }

    /// <summary>
    /// Turns ffprobe's JSON (-show_format -show_streams) into a MediaInfo. The video is the first
    /// video stream that is not an attached cover picture.
    /// </summary>
    private static MediaInfo Parse(string path, long size, long lastWriteTicks, string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var format = root.TryGetProperty("format", out var f) && f.ValueKind == JsonValueKind.Object ? f : default;

        VideoStreamInfo? video = null;
        var audio = new List<AudioStreamInfo>();
        var subtitles = new List<SubtitleStreamInfo>();
        if (root.TryGetProperty("streams", out var streams) && streams.ValueKind == JsonValueKind.Array)
        {
            foreach (var stream in streams.EnumerateArray())
            {
                var index = (int)Number(stream, "index");
                var codec = Text(stream, "codec_name");
                switch (Text(stream, "codec_type"))
                {
                    case "video" when video is null && Disposition(stream, "attached_pic") == 0:
                        var rate = Rate(Text(stream, "avg_frame_rate"));
                        video = new VideoStreamInfo(index, codec,
                            (int)Number(stream, "width"), (int)Number(stream, "height"),
                            rate > 0 ? rate : Rate(Text(stream, "r_frame_rate")),
                            (long)Number(stream, "bit_rate"), Text(stream, "pix_fmt"), Text(stream, "profile"),
                            (int)Number(stream, "level"), Text(stream, "codec_tag_string"));
                        break;
                    case "audio":
                        audio.Add(new AudioStreamInfo(index, codec, (int)Number(stream, "channels"),
                            (long)Number(stream, "bit_rate"), Tag(stream, "language"), Tag(stream, "title"),
                            Disposition(stream, "default") == 1));
                        break;
                    case "subtitle":
                        subtitles.Add(new SubtitleStreamInfo(index, codec, Tag(stream, "language"), Tag(stream, "title")));
                        break;
                }
            }
        }

        return new MediaInfo(path, size, lastWriteTicks,
            TimeSpan.FromSeconds(Number(format, "duration")), Text(format, "format_name"),
            (long)Number(format, "bit_rate"), video, audio, subtitles);
    }

    /// <summary>
    /// Whether the video's packets advance by one fixed duration, that of its declared frame rate,
    /// over the first 30 seconds; anything unknown is false.
    /// </summary>
    public async Task<bool> HasConstantFrameRateAsync(string path, MediaInfo media, CancellationToken cancellationToken)
    {
        if (_ffprobePath is not { } ffprobe || media.Video is not { FrameRate: > 0 } video) return false;
        ProcessResult result;
        try
        {
            result = await ProcessRunner.RunAsync(ffprobe,
                ["-v", "error", "-select_streams", video.Index.ToString(CultureInfo.InvariantCulture),
                 "-read_intervals", "%+30", "-show_entries", "packet=pts_time", "-of", "csv=p=0", path],
                ProbeTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
        if (!result.Succeeded) return false;

        // Packets come in decode order, so B-frames are put back in presentation order first.
        var times = result.StandardOutput
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => double.TryParse(line.TrimEnd(','), NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : double.NaN)
            .Where(double.IsFinite)
            .Order()
            .ToList();
        if (times.Count < 2) return false;

        // A millisecond of slack absorbs containers that store times in whole milliseconds,
        // where 23.976 fps alternates 41 and 42 ms steps.
        var step = 1 / video.FrameRate;
        for (var i = 1; i < times.Count; i++)
            if (Math.Abs(times[i] - times[i - 1] - step) > 0.0011) return false;
        return true;
    }

    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    /// <summary>ffprobe writes some numbers as JSON numbers and others (bit rates, durations) as strings.</summary>
    private static double Number(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number) return value.GetDouble();
        return value.ValueKind == JsonValueKind.String &&
               double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) &&
               double.IsFinite(parsed) ? parsed : 0;
    }

    private static string Tag(JsonElement stream, string name) =>
        stream.TryGetProperty("tags", out var tags) ? Text(tags, name) : string.Empty;

    private static int Disposition(JsonElement stream, string name) =>
        stream.TryGetProperty("disposition", out var disposition) ? (int)Number(disposition, name) : 0;

    /// <summary>A rate fraction such as "24000/1001"; "0/0" and anything unreadable give 0.</summary>
    private static double Rate(string fraction)
    {
        var parts = fraction.Split('/');
        return parts.Length == 2 &&
               double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator) &&
               double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator) &&
               denominator > 0 ? numerator / denominator : 0;
    }
}
