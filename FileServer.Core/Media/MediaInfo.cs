/*
 * Decides whether a probed media file can be played in its original form, either on a Chromecast
 * Ultra or in the built-in browser player. Each public assessment picks a path by file extension
 * and video codec. It then runs a per-codec video check covering profile, pixel format, level,
 * resolution and frame rate. Only if that passes does it judge the default audio track through
 * AssessDefaultAudio. Every step returns a DirectPlayAssessment with a pass flag, a short code and
 * a readable message, and the first failing rule decides the result.
 */
using System.Globalization;

namespace FileServer.Core.Media;

public sealed record MediaInfo(
    string Path,
    long FileSizeBytes,
    long LastWriteTimeUtcTicks,
    TimeSpan Duration,
    string ContainerFormat,
    long OverallBitrateBps,
    VideoStreamInfo? Video,
    IReadOnlyList<AudioStreamInfo> AudioStreams,
    IReadOnlyList<SubtitleStreamInfo> SubtitleStreams)
{
    public bool HasVideo => Video is not null;
    /// <summary>
    /// Reflects only the Chromecast Ultra verdict, not the browser one, and reruns the whole
    /// assessment on every read.
    /// </summary>
    public bool IsDirectPlayable => AssessChromecastUltraDirectPlay().Safe;

    /// <summary>
    /// The container is judged from the path's extension, not from ContainerFormat. MP4/M4V allow
    /// H.264 or HEVC with AAC/MP3 audio, WebM allows VP8/VP9 with Vorbis, and transport streams
    /// allow only H.264 with AAC/MP3.
    /// </summary>
    public DirectPlayAssessment AssessChromecastUltraDirectPlay()
    {
        if (Video is null) return new DirectPlayAssessment(false, "no_video", "No playable video stream was found.");
        var extension = System.IO.Path.GetExtension(Path).ToLowerInvariant();
        var codec = Video.Codec.ToLowerInvariant();
        // A null profile becomes an empty string, which the codec checks treat as "not reported"
        // rather than as a failure.
        var profile = (Video.Profile ?? string.Empty).Trim().ToLowerInvariant();
        var pixelFormat = Video.PixelFormat.ToLowerInvariant();
        var fps = Video.FrameRate;

        if (extension is ".mp4" or ".m4v")
        {
            var video = codec switch
            {
                "h264" => AssessUltraH264(profile, pixelFormat, Video.Level, Video.Width, Video.Height, fps),
                "hevc" or "h265" => AssessUltraHevc(profile, pixelFormat, Video.Level, Video.Width, Video.Height, fps),
                _ => new DirectPlayAssessment(false, "chromecast_mp4_video_codec_unsupported", $"Chromecast Ultra direct MP4 playback does not include video codec '{Video.Codec}'.")
            };
            // Audio is only examined once the video passes, so a file failing on both reports the
            // video code.
            if (!video.Safe) return video;
            return AssessDefaultAudio(["aac", "mp3"], "MP4", "The original MP4 video and default audio fit the Chromecast Ultra direct-play profile.");
        }

        if (extension == ".webm")
        {
            var video = codec switch
            {
                "vp8" => AssessUltraVp8(pixelFormat, Video.Width, Video.Height, fps),
                "vp9" => AssessUltraVp9(profile, pixelFormat, Video.Level, Video.Width, Video.Height, fps),
                _ => new DirectPlayAssessment(false, "chromecast_webm_video_codec_unsupported", $"Chromecast Ultra direct WebM playback does not include video codec '{Video.Codec}'.")
            };
            if (!video.Safe) return video;
            return AssessDefaultAudio(["vorbis"], "WebM", "The original WebM video and default audio fit the Chromecast Ultra direct-play profile.");
        }

        // Transport streams reject non-H.264 video up front with their own code, then reuse the
        // same H.264 limits as MP4.
        if (extension is ".ts" or ".m2ts" or ".mts")
        {
            if (codec != "h264")
                return new DirectPlayAssessment(false, "chromecast_mp2t_video_codec_unsupported", $"Chromecast direct MP2T playback is restricted here to H.264; the file uses '{Video.Codec}'.");
            var video = AssessUltraH264(profile, pixelFormat, Video.Level, Video.Width, Video.Height, fps);
            if (!video.Safe) return video;
            return AssessDefaultAudio(["aac", "mp3"], "MP2T", "The original MP2T H.264 video and default audio fit the Chromecast Ultra direct-play profile.");
        }

        // A path with no extension yields an empty extension, so this message names an empty
        // container.
        return new DirectPlayAssessment(false, "chromecast_container_unsupported", $"The original container '{extension.TrimStart('.')}' is not in this Chromecast Ultra direct-play profile.");
    }

    /// <summary>
    /// Stricter than the Chromecast check on container and codec, but it applies no level,
    /// resolution or frame-rate limits, only the pixel format and the default audio codec.
    /// </summary>
    public DirectPlayAssessment AssessBrowserDirectPlay()
    {
        if (Video is null) return new DirectPlayAssessment(false, "no_video", "No playable video stream was found.");
        var extension = System.IO.Path.GetExtension(Path).ToLowerInvariant();
        if (extension is not (".mp4" or ".m4v"))
            return new DirectPlayAssessment(false, "browser_container_not_mp4", "The built-in browser player only auto-selects original MP4/M4V files.");
        // Compared case-insensitively against the original codec string, since no lowered copy is
        // made in this method.
        if (!Video.Codec.Equals("h264", StringComparison.OrdinalIgnoreCase))
            return new DirectPlayAssessment(false, "browser_video_codec_not_h264", $"The built-in browser direct-play profile requires H.264; this file uses '{Video.Codec}'.");
        var pixelFormat = Video.PixelFormat.ToLowerInvariant();
        if (pixelFormat is not ("yuv420p" or "yuvj420p"))
            return new DirectPlayAssessment(false, "browser_pixel_format_not_8bit_420", $"The built-in browser direct-play profile requires ordinary 8-bit 4:2:0; this file uses '{Video.PixelFormat}'.");
        // Passing "browser" turns an audio failure code into "browser_default_audio_unsupported".
        return AssessDefaultAudio(["aac", "mp3"], "browser MP4", "The original H.264 MP4 with compatible default audio is suitable for the built-in browser player.", "browser");
    }

    /// <summary>
    /// The failure code starts with the player the verdict is for, "chromecast" unless named. The
    /// containerName parameter only changes the message text.
    /// </summary>
    private DirectPlayAssessment AssessDefaultAudio(IReadOnlyCollection<string> allowedCodecs, string containerName, string compatibleMessage, string player = "chromecast")
    {
        // A file with no audio streams counts as compatible, so silent video passes.
        if (AudioStreams.Count == 0) return new DirectPlayAssessment(true, "compatible", compatibleMessage);
        // Judges the first stream flagged as default, or the first stream if none is flagged.
        // Other audio tracks are not checked even if their codecs are unsupported.
        var audio = AudioStreams.FirstOrDefault(a => a.IsDefault) ?? AudioStreams[0];
        if (!allowedCodecs.Contains(audio.Codec, StringComparer.OrdinalIgnoreCase))
            return new DirectPlayAssessment(false, $"{player}_default_audio_unsupported", $"The default {containerName} audio codec '{audio.Codec}' is outside the conservative direct-play profile.");
        return new DirectPlayAssessment(true, "compatible", compatibleMessage);
    }

    private static DirectPlayAssessment AssessUltraH264(string profile, string pixelFormat, int level, int width, int height, double fps)
    {
        // An empty profile is let through to the later checks, while a reported profile such as
        // "high 10" or "high 4:4:4" fails here.
        if (profile is not ("baseline" or "constrained baseline" or "main" or "high") && !string.IsNullOrWhiteSpace(profile))
            return new DirectPlayAssessment(false, "chromecast_h264_profile_unsupported", $"Chromecast Ultra supports H.264 through High Profile; profile '{profile}' is outside that profile set.");
        if (pixelFormat is not ("yuv420p" or "yuvj420p"))
            return new DirectPlayAssessment(false, "chromecast_h264_pixel_format_unsupported", $"Chromecast Ultra H.264 direct play requires ordinary 8-bit 4:2:0 in this profile; the file uses '{pixelFormat}'.");
        // Levels are integers where 42 stands for 4.2, as FormatLevel shows, so 50 (5.0) fails. An
        // unknown level of 0 passes.
        if (level > 42) return new DirectPlayAssessment(false, "chromecast_h264_level_too_high", $"The H.264 stream declares level {FormatLevel(level)}; Chromecast Ultra supports up to level 4.2.");
        // Width and height are checked separately, so a 1080x1920 portrait stream fails on height.
        // The 60.5 bound lets 59.94 or 60 fps pass, while 75 fails.
        if (width > 1920 || height > 1080 || fps > 60.5)
            return new DirectPlayAssessment(false, "chromecast_h264_dimensions_or_rate_too_high", $"The H.264 stream is {width}x{height} at {fps:0.###} fps; Chromecast Ultra H.264 is limited to 1080p60.");
        return new DirectPlayAssessment(true, "compatible", "H.264 stream fits the Chromecast Ultra profile/level/resolution/frame-rate limits.");
    }

    private static DirectPlayAssessment AssessUltraHevc(string profile, string pixelFormat, int level, int width, int height, double fps)
    {
        // Without a reported profile, infer it from unambiguous 8-bit/10-bit pixel formats.
        var mainProfile = profile == "main";
        // Accepts both spellings of the 10-bit profile name.
        var main10Profile = profile is "main 10" or "main10";
        if (string.IsNullOrWhiteSpace(profile))
        {
            // Inference from the pixel format when no profile is reported: yuv420p gives Main, and
            // yuv420p10le gives Main10. Anything else, such as yuv444p, sets neither and fails on
            // the next check.
            mainProfile = pixelFormat is "yuv420p" or "yuvj420p";
            main10Profile = pixelFormat.StartsWith("yuv420p10", StringComparison.OrdinalIgnoreCase);
        }
        if (!mainProfile && !main10Profile)
            return new DirectPlayAssessment(false, "chromecast_hevc_profile_unsupported", $"Chromecast Ultra supports HEVC Main/Main10; the file reports profile '{profile}' and pixel format '{pixelFormat}'.");
        // These two pixel-format checks can only fail when a profile was reported, because an
        // inferred profile already matches its format.
        if (mainProfile && pixelFormat is not ("yuv420p" or "yuvj420p"))
            return new DirectPlayAssessment(false, "chromecast_hevc_pixel_format_unsupported", $"HEVC Main direct play is expected to be 8-bit 4:2:0; the file uses '{pixelFormat}'.");
        if (main10Profile && !pixelFormat.StartsWith("yuv420p10", StringComparison.OrdinalIgnoreCase))
            return new DirectPlayAssessment(false, "chromecast_hevc_pixel_format_unsupported", $"HEVC Main10 direct play is expected to be 10-bit 4:2:0; the file uses '{pixelFormat}'.");
        // HEVC levels step by 30 per major level, so 153 is 5.1 and passes, while 156 (5.2) fails.
        // An unknown level of 0 passes.
        if (level > 153) return new DirectPlayAssessment(false, "chromecast_hevc_level_too_high", $"The HEVC stream declares level {FormatHevcLevel(level)}; Chromecast Ultra supports up to level 5.1.");
        if (width > 3840 || height > 2160 || fps > 60.5)
            return new DirectPlayAssessment(false, "chromecast_hevc_dimensions_or_rate_too_high", $"The HEVC stream is {width}x{height} at {fps:0.###} fps; Chromecast Ultra HEVC is limited to 4K60.");
        return new DirectPlayAssessment(true, "compatible", "HEVC stream fits the Chromecast Ultra Main/Main10 4K60 profile.");
    }

    private static DirectPlayAssessment AssessUltraVp8(string pixelFormat, int width, int height, double fps)
    {
        if (pixelFormat is not ("yuv420p" or "yuvj420p")) return new DirectPlayAssessment(false, "chromecast_vp8_pixel_format_unsupported", $"The VP8 stream uses '{pixelFormat}' instead of ordinary 8-bit 4:2:0.");
        // VP8 gets no profile or level check. At 4K, 29.97 fps passes the 30.5 bound, while 60 fps
        // fails.
        if (width > 3840 || height > 2160 || fps > 30.5)
            return new DirectPlayAssessment(false, "chromecast_vp8_dimensions_or_rate_too_high", $"The VP8 stream is {width}x{height} at {fps:0.###} fps; Chromecast Ultra VP8 is limited to 4K30.");
        return new DirectPlayAssessment(true, "compatible", "VP8 stream fits the Chromecast Ultra 4K30 profile.");
    }

    private static DirectPlayAssessment AssessUltraVp9(string profile, string pixelFormat, int level, int width, int height, double fps)
    {
        // An unreported profile is treated as Profile 0, which then requires 8-bit 4:2:0.
        var profile0 = profile is "profile 0" or "0" || string.IsNullOrWhiteSpace(profile);
        var profile2 = profile is "profile 2" or "2";
        if (!profile0 && !profile2)
            return new DirectPlayAssessment(false, "chromecast_vp9_profile_unsupported", $"Chromecast Ultra supports VP9 Profile 0 and Profile 2; the file reports '{profile}'.");
        if (profile0 && pixelFormat is not ("yuv420p" or "yuvj420p"))
            return new DirectPlayAssessment(false, "chromecast_vp9_pixel_format_unsupported", $"VP9 Profile 0 is expected to be 8-bit 4:2:0; the file uses '{pixelFormat}'.");
        if (profile2 && !pixelFormat.StartsWith("yuv420p10", StringComparison.OrdinalIgnoreCase))
            return new DirectPlayAssessment(false, "chromecast_vp9_pixel_format_unsupported", $"This conservative VP9 Profile 2 check accepts 10-bit 4:2:0; the file uses '{pixelFormat}'.");
        // Only values 52 through 99 fail here. For example, 51 (5.1) passes, 52 and 62 fail, and 0
        // or anything from 100 upward passes.
        if (level > 51 && level < 100)
            return new DirectPlayAssessment(false, "chromecast_vp9_level_too_high", $"The VP9 stream declares level {FormatLevel(level)}; Chromecast Ultra supports up to level 5.1.");
        if (width > 3840 || height > 2160 || fps > 60.5)
            return new DirectPlayAssessment(false, "chromecast_vp9_dimensions_or_rate_too_high", $"The VP9 stream is {width}x{height} at {fps:0.###} fps; Chromecast Ultra VP9 is limited to 4K60.");
        return new DirectPlayAssessment(true, "compatible", "VP9 stream fits the Chromecast Ultra Profile 0/2 4K60 profile.");
    }

    /// <summary>
    /// Splits the integer into tenths, so 41 prints as "4.1" and any value of 0 or below prints as
    /// "unknown".
    /// </summary>
    private static string FormatLevel(int level) => level <= 0 ? "unknown" : $"{level / 10}.{Math.Abs(level % 10)}";
    /// <summary>
    /// Positive values missing from the table print as the raw integer, so 159 prints as "159".
    /// </summary>
    private static string FormatHevcLevel(int level) => level <= 0 ? "unknown" : level switch
    {
        30 => "1.0",
        60 => "2.0",
        63 => "2.1",
        90 => "3.0",
        93 => "3.1",
        120 => "4.0",
        123 => "4.1",
        150 => "5.0",
        153 => "5.1",
        156 => "5.2",
        180 => "6.0",
        183 => "6.1",
        186 => "6.2",
        _ => level.ToString(CultureInfo.InvariantCulture)
    };
}
