namespace FileServer.Core.Media;

/// <summary>
/// One ffmpeg video encoder: its backend, codec, selection priority and a
/// human-readable description.
/// </summary>
public sealed record EncoderDefinition(
    string FfmpegName,
    HardwareBackend Backend,
    string Codec,
    int Priority,
    string DisplayName,
    string Notes)
{
    public bool IsHardware => Backend != HardwareBackend.Software;
}

public static class EncoderCatalog
{
    /// <summary>
    /// All encoders the probe will consider, ordered best-first within each
    /// vendor: H.264, then HEVC, then AV1, preferring GPU over CPU.
    /// </summary>
    public static readonly IReadOnlyList<EncoderDefinition> All = new[]
    {
        new EncoderDefinition("h264_nvenc", HardwareBackend.Nvenc, "h264", 100,
            "NVIDIA NVENC (H.264)", "Dedicated NVIDIA encoder block. Present on GeForce GTX 600-series and newer."),
        new EncoderDefinition("hevc_nvenc", HardwareBackend.Nvenc, "hevc", 95,
            "NVIDIA NVENC (HEVC)", "About 30% less bitrate than H.264 for the same quality. Needs Maxwell 2nd gen or newer."),
        new EncoderDefinition("av1_nvenc", HardwareBackend.Nvenc, "av1", 90,
            "NVIDIA NVENC (AV1)", "Ada Lovelace (RTX 40-series) and newer only."),

        new EncoderDefinition("h264_qsv", HardwareBackend.QuickSync, "h264", 85,
            "Intel Quick Sync (H.264)", "Intel iGPU or Arc encoder. Very low power draw."),
        new EncoderDefinition("hevc_qsv", HardwareBackend.QuickSync, "hevc", 80,
            "Intel Quick Sync (HEVC)", "Skylake and newer."),
        new EncoderDefinition("av1_qsv", HardwareBackend.QuickSync, "av1", 75,
            "Intel Quick Sync (AV1)", "Arc discrete and Meteor Lake or newer."),

        new EncoderDefinition("h264_amf", HardwareBackend.Amf, "h264", 70,
            "AMD AMF (H.264)", "AMD Radeon VCE/VCN encoder, Windows driver required."),
        new EncoderDefinition("hevc_amf", HardwareBackend.Amf, "hevc", 65,
            "AMD AMF (HEVC)", "Polaris and newer."),
        new EncoderDefinition("av1_amf", HardwareBackend.Amf, "av1", 60,
            "AMD AMF (AV1)", "RDNA 3 (RX 7000-series) and newer."),

        new EncoderDefinition("h264_vaapi", HardwareBackend.Vaapi, "h264", 50,
            "VAAPI (H.264)", "Linux hardware path; listed for completeness."),
        new EncoderDefinition("hevc_vaapi", HardwareBackend.Vaapi, "hevc", 45,
            "VAAPI (HEVC)", "Linux hardware path; listed for completeness."),

        new EncoderDefinition("libx264", HardwareBackend.Software, "h264", 20,
            "Software x264", "CPU encoder. Best quality per bit, but only one or two 1080p streams at a time."),
        new EncoderDefinition("libx265", HardwareBackend.Software, "hevc", 12,
            "Software x265", "CPU HEVC. Significantly slower than x264."),
        new EncoderDefinition("libsvtav1", HardwareBackend.Software, "av1", 10,
            "Software SVT-AV1", "CPU AV1. Too slow for live transcoding on most machines."),
    };

    public static EncoderDefinition? Find(string ffmpegName) =>
        All.FirstOrDefault(e => e.FfmpegName.Equals(ffmpegName, StringComparison.OrdinalIgnoreCase));

    public static HardwareBackend? ParseBackend(string? value) => value?.ToLowerInvariant() switch
    {
        "nvenc" => HardwareBackend.Nvenc,
        "qsv" or "quicksync" => HardwareBackend.QuickSync,
        "amf" => HardwareBackend.Amf,
        "vaapi" => HardwareBackend.Vaapi,
        "cpu" or "software" => HardwareBackend.Software,
        _ => null,
    };

    // ------------------------------------------------------------------
    // Container helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// MPEG-TS is the most widely compatible HLS segment container; HEVC and
    /// AV1 are segmented as fragmented MP4 instead.
    /// </summary>
    public static SegmentContainer ContainerFor(string codec) =>
        codec.ToLowerInvariant() switch
        {
            "hevc" => SegmentContainer.FragmentedMp4,
            "av1" => SegmentContainer.FragmentedMp4,
            _ => SegmentContainer.MpegTs,
        };

    public static SegmentContainer ContainerFor(EncoderDefinition encoder) => ContainerFor(encoder.Codec);

    public static string SegmentExtension(SegmentContainer container) =>
        container == SegmentContainer.FragmentedMp4 ? "m4s" : "ts";

    public static string SegmentMimeType(SegmentContainer container) =>
        container == SegmentContainer.FragmentedMp4 ? "video/mp4" : "video/mp2t";

    /// <summary>
    /// RFC 6381 codec string for an HLS CODECS= attribute. Playback stacks are
    /// strict about this, so it is built from the actual encode rather than a
    /// fixed table.
    /// </summary>
    public static string CodecsAttribute(string codec, int width, int height, double frameRate, bool hasAudio = true)
    {
        // Zero, negative or implausibly high rates are treated as 30 fps so level selection still
        // yields a valid string.
        double fps = frameRate is > 0 and <= 240 ? frameRate : 30;
        string audio = hasAudio ? ",mp4a.40.2" : string.Empty;

        // Example: 1920x1080 at 30 fps with audio gives "avc1.640028,mp4a.40.2", since 8160
        // macroblocks and 244800 per second land in level 4.0.
        return codec.ToLowerInvariant() switch
        {
            "hevc" => $"hvc1.1.6.L{HevcLevel(width, height, fps)}.90{audio}",
            // AV1: profile 0 (main), level index, 8-bit.
            "av1" => $"av01.0.{Av1Level(width, height, fps):00}M.08{audio}",
            // "H.264" and any unrecognized codec default to High profile H.264.
            _ => $"avc1.6400{H264Level(width, height, fps):X2}{audio}",
        };
    }

    /// <summary>
    /// Returns the level_idc byte printed as two hex digits in the avc1 string, e.g. level 4.0 is
    /// 0x28 (40).
    /// </summary>
    private static int H264Level(int width, int height, double fps)
    {
        // MBs per second is what actually limits an encode, not resolution
        // alone: 1080p60 needs a much higher level than 1080p30.
        int mbs = Math.Max(1, (int)Math.Ceiling(width / 16.0)) * Math.Max(1, (int)Math.Ceiling(height / 16.0));
        double mbPerSecond = mbs * fps;
        if (mbs <= 3_600 && mbPerSecond <= 108_000) return 0x1F;       // 3.1
        if (mbs <= 8_192 && mbPerSecond <= 245_760) return 0x28;       // 4.0
        if (mbs <= 8_704 && mbPerSecond <= 522_240) return 0x2A;       // 4.2
        if (mbs <= 36_864 && mbPerSecond <= 983_040) return 0x33;      // 5.1
        // Anything beyond 5.1 limits is reported as 5.2, even if the stream actually exceeds that
        // level.
        return 0x34;                                                    // 5.2
    }

    /// <summary>
    /// Only height and fps decide the level; width is ignored, so unusually wide frames can be
    /// under-labelled. The 30.5 threshold lets 29.97 and 30 fps share a level.
    /// </summary>
    private static int HevcLevel(int width, int height, double fps)
    {
        // HEVC general_level_idc is 30x the actual level number.
        if (height <= 1080 && fps <= 30.5) return 120;   // 4.0
        if (height <= 1080) return 123;                  // 4.1
        if (height <= 2160 && fps <= 30.5) return 150;   // 5.0
        return 153;                                       // 5.1
    }

    /// <summary>
    /// Returns the AV1 seq_level_idx, formatted with two digits in CodecsAttribute, e.g. 8 becomes
    /// "08".
    /// </summary>
    private static int Av1Level(int width, int height, double fps)
    {
        if (height <= 1080 && fps <= 30.5) return 8;     // 4.0
        if (height <= 1080) return 9;                    // 4.1
        if (height <= 2160 && fps <= 30.5) return 12;    // 5.0
        return 13;                                        // 5.1
    }

    /// <summary>
    /// Stable short identifier for a backend. Kept separate from
    /// <c>HardwareBackend</c>'s declaration order, which is incidental.
    /// </summary>
    public static string BackendId(HardwareBackend backend) => backend switch
    {
        HardwareBackend.Nvenc => "nvenc",
        HardwareBackend.QuickSync => "qsv",
        HardwareBackend.Amf => "amf",
        HardwareBackend.Vaapi => "vaapi",
        _ => "software",
    };

    // ------------------------------------------------------------------
    // Per-backend argument builders
    // ------------------------------------------------------------------

    /// <summary>
    /// Video encoder flags for a given encoder and quality preset, with a GOP
    /// of one HLS segment. Keyframes are placed on the fixed grid so every
    /// variant's segments start on an IDR and stay time-aligned.
    /// </summary>
    public static IEnumerable<string> BuildVideoArgs(
        EncoderDefinition encoder,
        QualityPreset preset,
        int segmentSeconds,
        bool framesOnGpu = false)
    {
        // Rates derive from the preset: 5000 kbps target gives 6000k maxrate and 10000k buffer.
        int targetKbps = preset.VideoBitrateKbps;
        int maxKbps = (int)(targetKbps * 1.2);
        int bufKbps = targetKbps * 2;
        // Example: 4-second segments give a GOP of 120 frames; sources above 30 fps get shorter
        // keyframe spacing in time but forced keyframes still follow the segment grid.
        int gop = segmentSeconds * 30; // assume <=30 fps; fine for a fixed grid

        yield return "-c:v";
        yield return encoder.FfmpegName;

        switch (encoder.Backend)
        {
            case HardwareBackend.Nvenc:
                yield return "-preset"; yield return "p4";       // balanced speed/quality
                yield return "-tune"; yield return "hq";
                yield return "-rc"; yield return "vbr";
                yield return "-rc-lookahead"; yield return "20";
                yield return "-spatial-aq"; yield return "1";
                yield return "-forced-idr"; yield return "1";    // forced keyframes become IDR frames
                // B-frames are enabled only for H.264; HEVC and AV1 on NVENC get none.
                yield return "-bf"; yield return encoder.Codec == "h264" ? "3" : "0";
                break;
            case HardwareBackend.QuickSync:
                yield return "-preset"; yield return "medium";
                yield return "-forced_idr"; yield return "1";
                break;
            case HardwareBackend.Amf:
                yield return "-quality"; yield return "balanced";
                yield return "-rc"; yield return "vbr_peak";
                break;
            case HardwareBackend.Vaapi:
                // VAAPI encoders take only hardware surfaces; the scale filter uploads the frames
                // to this device (a global option, so its place after the input does not matter).
                yield return "-init_hw_device"; yield return "vaapi";
                yield return "-rc_mode"; yield return "VBR";
                break;
            case HardwareBackend.Software:
                // SVT-AV1 takes its preset as a number (0 slowest to 13 fastest), not a name.
                yield return "-preset"; yield return encoder.FfmpegName == "libsvtav1" ? "10" : "veryfast";
                // libsvtav1 gets only the preset here and relies on the shared bitrate and GOP
                // flags below.
                if (encoder.FfmpegName == "libx264")
                {
                    yield return "-crf"; yield return "21";
                }
                else if (encoder.FfmpegName == "libx265")
                {
                    yield return "-crf"; yield return "24";
                    yield return "-x265-params";
                    // x265 ignores the generic -g/-keyint_min for scene cuts, so keyint and
                    // scenecut=0 are repeated in its own params to keep the fixed grid.
                    yield return $"keyint={gop}:min-keyint={gop}:scenecut=0:log-level=error";
                }
                break;
        }

        if (encoder.Codec == "h264")
        {
            yield return "-profile:v"; yield return "high";
        }
        else if (encoder.Codec == "hevc" && encoder.Backend != HardwareBackend.Software)
        {
            yield return "-profile:v"; yield return "main";
        }

        yield return "-b:v"; yield return $"{targetKbps}k";
        yield return "-maxrate"; yield return $"{maxKbps}k";
        yield return "-bufsize"; yield return $"{bufKbps}k";
        yield return "-g"; yield return gop.ToString();
        // Fixed GOP so seeking and ABR switching always land on keyframes.
        yield return "-keyint_min"; yield return gop.ToString();
        yield return "-force_key_frames";
        // n_forced counts keyframes forced so far, so with 4-second segments keyframes fall at
        // t=0, 4, 8 and so on.
        yield return $"expr:gte(t,n_forced*{segmentSeconds})";

        // HEVC in fMP4 needs the hvc1 tag (not libx265's default hev1) for
        // Safari / AVPlayer.
        if (encoder.Codec == "hevc")
        {
            yield return "-tag:v"; yield return "hvc1";
        }

        // GPU-resident frames are already in an encoder-native surface format, and so are the
        // frames the scale filter uploads for VAAPI; anything else still needs the explicit
        // pixel format.
        if (!framesOnGpu && encoder.Backend != HardwareBackend.Vaapi)
        {
            yield return "-pix_fmt"; yield return "yuv420p";
        }
    }

    /// <summary>
    /// Audio is always AAC-LC: Opus is not playable on Safari and some TV
    /// firmware, even though it's more efficient. HLS interop is the priority.
    /// </summary>
    public static IEnumerable<string> BuildAudioArgs(QualityPreset preset)
    {
        yield return "-c:a"; yield return "aac";
        yield return "-b:a"; yield return $"{preset.AudioBitrateKbps}k";
        // The preset's channel count is passed straight through; zero or negative values reach
        // ffmpeg unchanged.
        yield return "-ac"; yield return preset.AudioChannels.ToString();
        yield return "-ar"; yield return "48000";
    }

    /// <summary>
    /// Per-backend <c>-hwaccel*</c> flags that go BEFORE the input.
    /// <para>
    /// When <paramref name="keepFramesOnGpu"/> is true, decoded frames stay in
    /// GPU memory (<c>-hwaccel_output_format</c>) so the encoder and the
    /// scaler consume them without a round trip. AMF and VAAPI always decode
    /// to CPU memory; for VAAPI the scale filter uploads them again.
    /// </para>
    /// </summary>
    public static IEnumerable<string> BuildDecodeArgs(HardwareBackend backend, bool keepFramesOnGpu)
    {
        // Software produces no flags, so decoding stays on the CPU.
        switch (backend)
        {
            case HardwareBackend.Nvenc:
                yield return "-hwaccel"; yield return "cuda";
                if (keepFramesOnGpu) { yield return "-hwaccel_output_format"; yield return "cuda"; }
                break;
            case HardwareBackend.QuickSync:
                yield return "-hwaccel"; yield return "qsv";
                if (keepFramesOnGpu) { yield return "-hwaccel_output_format"; yield return "qsv"; }
                break;
            case HardwareBackend.Amf:
                yield return "-hwaccel"; yield return "d3d11va";
                break;
            case HardwareBackend.Vaapi:
                yield return "-hwaccel"; yield return "vaapi";
                break;
        }
    }

    /// <summary>
    /// Vendors with a native GPU scaler FFmpeg can run entirely on frames that
    /// never left GPU memory. AMF has no equivalent filter.
    /// </summary>
    public static bool SupportsGpuScaling(HardwareBackend backend) =>
        backend is HardwareBackend.Nvenc or HardwareBackend.QuickSync;

    /// <summary>
    /// The <c>-vf</c> value for one HLS variant. The target height is capped at
    /// the source height and the width follows the source aspect ratio, both
    /// kept even.
    /// </summary>
    /// <remarks>
    /// When <paramref name="framesOnGpu"/> is true and the backend has a GPU
    /// scaler, the filter keeps frames in GPU memory rather than
    /// round-tripping them through the CPU.
    /// </remarks>
    public static string BuildScaleFilter(
        QualityPreset preset, VideoStreamInfo? source, HardwareBackend backend, bool framesOnGpu)
    {
        // GPU scaling is used only when frames are already on the GPU and the vendor has a scaler;
        // otherwise the software path applies.
        bool gpu = framesOnGpu && SupportsGpuScaling(backend);
        // VAAPI frames are scaled in CPU memory, then uploaded as the surfaces its encoders take.
        string upload = backend == HardwareBackend.Vaapi ? ",format=nv12,hwupload" : "";

        // Without a probed size, fall back to a safe even height.
        if (source is null || source.Width <= 0 || source.Height <= 0)
        {
            // Only reachable with gpu true for Nvenc or QuickSync, so any other backend never uses
            // scale_cuda here.
            string gpuScaler = backend == HardwareBackend.QuickSync ? "scale_qsv" : "scale_cuda";
            return gpu
                ? $"{gpuScaler}={preset.Height * 16 / 9 / 2 * 2}:{preset.Height}"
                : $"scale=-2:'min({preset.Height},ih)':flags=bicubic{upload}";
        }

        int h = Math.Min(preset.Height, source.Height);
        // Odd heights round down, e.g. a 721-pixel source capped at 1080 becomes 720.
        h = (h / 2) * 2; // even
        // Width follows the source aspect and is rounded to even: a 1920x1080 source at height 720
        // gives 1280.
        int w = (int)Math.Round(source.Width * (double)h / source.Height / 2) * 2;
        // Guards very narrow sources whose computed width rounds to 0.
        if (w < 2) { w = 2; }
        if (h < 2) { h = 2; }

        string filter;
        switch (backend)
        {
            case HardwareBackend.Nvenc when gpu:
                filter = $"scale_cuda={w}:{h}:format=yuv420p";
                break;
            case HardwareBackend.QuickSync when gpu:
                filter = $"scale_qsv={w}:{h}:format=nv12";
                break;
            default:
                // Frames in CPU memory: plain software scale.
                filter = $"scale={w}:{h}:flags=bicubic{upload}";
                break;
        }
        return filter;
    }
}
