using System.Globalization;

namespace FileServer.Core.Media;

public static class AudioExtractor
{
    /// <summary>
    /// Order matters: Get falls back to the first entry, so an unknown or null-safe miss yields 16
    /// kHz WAV rather than failing.
    /// </summary>
    public static readonly IReadOnlyList<AudioFormat> Formats = new[]
    {
        new AudioFormat("pcm16k", "16 kHz mono WAV (PCM)", "audio/wav", "wav",
            "Speech recognition and dubbing pipelines. This is the native input " +
            "format for Whisper-class models, so no further conversion is needed."),
        new AudioFormat("opus", "Opus 64 kbps mono", "audio/ogg", "ogg",
            "Smallest useful download for speech. Good when bandwidth matters " +
            "more than fidelity."),
        new AudioFormat("mp3", "MP3 192 kbps", "audio/mpeg", "mp3",
            "Universally readable by older tools and editors."),
        new AudioFormat("m4a", "AAC 192 kbps", "audio/mp4", "m4a",
            "Best quality per byte for general listening; plays natively on Apple devices."),
        new AudioFormat("copy", "Original track, unmodified", "audio/octet-stream", "mka",
            "Stream copy with no re-encoding. Fastest and lossless, but the codec " +
            "is whatever the source used, so the caller must be able to handle it."),
    };

    /// <summary>
    /// Never returns null; any id not in Formats, case-insensitively, silently maps to Formats[0].
    /// </summary>
    public static AudioFormat Get(string id) =>
        Formats.FirstOrDefault(f => f.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? Formats[0];

    /// <summary>
    /// Use this before Get when an unknown id must be rejected instead of falling back to WAV.
    /// </summary>
    public static bool Exists(string id) =>
        Formats.Any(f => f.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds the ffmpeg argument vector. The output always goes to "pipe:1"
    /// (stdout) so it can be streamed to the HTTP response.
    /// </summary>
    public static List<string> BuildArguments(
        string sourcePath,
        AudioFormat format,
        int audioStreamIndex,
        double? startSeconds = null,
        double? durationSeconds = null)
    {
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin" };

        // Placed before -i so ffmpeg seeks the input rather than decoding and discarding up to the
        // start; null, zero and negative starts skip the flag entirely.
        if (startSeconds is > 0)
        {
            args.Add("-ss");
            // Invariant culture with three decimals keeps a dot separator, e.g. 12.5 becomes
            // "12.500" on any server locale.
            args.Add(startSeconds.Value.ToString("F3", CultureInfo.InvariantCulture));
        }

        args.Add("-i");
        args.Add(sourcePath);

        // Placed after -i so -t limits output duration counted from the seek point; null, zero or
        // negative means the rest of the file.
        if (durationSeconds is > 0)
        {
            args.Add("-t");
            args.Add(durationSeconds.Value.ToString("F3", CultureInfo.InvariantCulture));
        }

        args.Add("-vn");   // no video
        args.Add("-sn");   // no subtitles that got mapped along
        args.Add("-dn");   // no data streams

        // Map only the explicitly chosen source track and do not carry
        // chapter markers into the caller-selected output format.
        args.Add("-map");
        // The index counts audio streams only, so 0 is the first audio track even if video comes
        // first in the file.
        args.Add("0:a:" + audioStreamIndex);
        args.Add("-map_chapters");
        args.Add("-1");

        // An id not matched here adds no codec or -f flags, leaving ffmpeg to guess the container
        // for pipe:1.
        switch (format.Id)
        {
            case "pcm16k":
                args.AddRange(new[] { "-acodec", "pcm_s16le", "-ar", "16000", "-ac", "1", "-f", "wav" });
                break;
            case "opus":
                // -vbr on + -application voip tuning targets the speech use case
                // the format description already advertises.
                args.AddRange(new[] { "-acodec", "libopus", "-b:a", "64k", "-ac", "1", "-vbr", "on", "-application", "voip", "-f", "ogg" });
                break;
            case "mp3":
                args.AddRange(new[] { "-acodec", "libmp3lame", "-b:a", "192k", "-f", "mp3" });
                break;
            case "m4a":
                // movflags=+faststart needs a seekable output. Live HTTP pipe:1
                // streaming cannot rewrite the MP4 index afterwards, so callers
                // must avoid m4a there.
                args.AddRange(new[] { "-acodec", "aac", "-b:a", "192k", "-f", "ipod", "-movflags", "+faststart" });
                break;
            case "copy":
                // Matroska can hold any codec ffmpeg supports; MP4 cannot
                // reliably hold arbitrary lossless or uncommon codecs.
                args.AddRange(new[] { "-acodec", "copy", "-f", "matroska" });
                break;
        }

        // Output name must stay last; ffmpeg treats arguments after it as belonging to a further
        // output.
        args.Add("pipe:1");
        return args;
    }

    /// <summary>
    /// The stream-to-pipe flags depend on knowing the container up front.
    /// MP4 with faststart needs a seekable output, so it can't go to a pipe.
    /// </summary>
    public static bool CanStreamToPipe(AudioFormat format) => format.Id != "m4a";
}
