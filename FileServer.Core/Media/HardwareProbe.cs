using System.Diagnostics;
using Microsoft.Win32;

namespace FileServer.Core.Media;

/// <summary>
/// Finds out which encoders actually work here: lists the display adapters, reads the encoders
/// compiled into ffmpeg and runs a short real encode with each one.
/// </summary>
public sealed class HardwareProbe
{
    /// <summary>Frame size of the per-encoder test encode, the default 720p rung.</summary>
    private const int TestWidth = 1280;
    private const int TestHeight = 720;
    private const int TestSegmentSeconds = 4;
    private static readonly TimeSpan TestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Windows' device class of display adapters.</summary>
    private const string DisplayClassKey =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public async Task<HardwareReport> RunAsync(FfmpegTools tools, HardwareBackend? preferredBackend, string preferredCodec,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        progress?.Report("Looking for display adapters...");
        var gpus = FindGpus();
        foreach (var gpu in gpus)
            progress?.Report($"  {gpu.Name} ({gpu.Vendor})");

        progress?.Report("Reading the encoders compiled into ffmpeg...");
        var listing = await ProcessRunner.RunAsync(tools.FfmpegPath, ["-hide_banner", "-encoders"],
            TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
        // Encoder lines read " V....D libx264  description"; the second word is the name.
        var compiled = listing.StandardOutput.Split('\n')
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(words => words.Length >= 2)
            .Select(words => words[1])
            .ToHashSet(StringComparer.Ordinal);

        var results = new List<EncoderProbeResult>();
        foreach (var encoder in EncoderCatalog.All)
        {
            if (!compiled.Contains(encoder.FfmpegName))
            {
                results.Add(new EncoderProbeResult(encoder, false, false, "not compiled into this ffmpeg", TimeSpan.Zero));
                progress?.Report($"  {encoder.FfmpegName}: not compiled into this ffmpeg");
                continue;
            }

            progress?.Report($"Testing {encoder.DisplayName}...");
            long started = Stopwatch.GetTimestamp();
            string? failure = await TestEncodeAsync(tools.FfmpegPath, encoder, TestWidth, TestHeight, cancellationToken)
                .ConfigureAwait(false);
            var elapsed = Stopwatch.GetElapsedTime(started);
            results.Add(new EncoderProbeResult(encoder, true, failure is null, failure, elapsed));
            progress?.Report(failure is null
                ? $"  {encoder.FfmpegName}: works ({elapsed.TotalSeconds:F1}s)"
                : $"  {encoder.FfmpegName}: {failure}");
        }

        var recommended = Recommend(results, preferredBackend, preferredCodec);
        var working = results.Where(r => r.Working).Select(r => r.Encoder.FfmpegName).ToList();
        string summary =
            $"{(gpus.Count == 0 ? "No display adapter reported" : string.Join(", ", gpus.Select(g => g.Name)))}; " +
            $"{working.Count} of {results.Count} encoders work" +
            $"{(working.Count == 0 ? "" : $" ({string.Join(", ", working)})")}; " +
            (recommended is not null ? $"selected {recommended.DisplayName}."
                : working.Count == 0 ? "no encoder can be used."
                : $"none matches the preference ({(preferredBackend is { } b ? EncoderCatalog.BackendId(b) : "any")} / {preferredCodec}).");
        // Recommended is null when nothing fits; TranscodeManager and DescribeTranscoderFailure expect that.
        return new HardwareReport(gpus, results, recommended!, summary);
    }

    /// <summary>
    /// The working encoder of highest priority whose backend is the preferred one (null means any)
    /// and whose codec is the preferred one (empty means any); null when none fits.
    /// </summary>
    public static EncoderDefinition? Recommend(IEnumerable<EncoderProbeResult> encoders, HardwareBackend? preferredBackend,
        string preferredCodec) =>
        encoders
            .Where(r => r.Working
                && (preferredBackend is not { } backend || r.Encoder.Backend == backend)
                && (string.IsNullOrWhiteSpace(preferredCodec)
                    || r.Encoder.Codec.Equals(preferredCodec, StringComparison.OrdinalIgnoreCase)))
            .Select(r => r.Encoder)
            .MaxBy(e => e.Priority);

    /// <summary>The probe's test encode at another frame size, e.g. 3840x2160 for the 4K rung.</summary>
    public static async Task<bool> TestEncodeAtResolutionAsync(string ffmpegPath, EncoderDefinition encoder, int width, int height,
        CancellationToken cancellationToken) =>
        await TestEncodeAsync(ffmpegPath, encoder, width, height, cancellationToken).ConfigureAwait(false) is null;

    /// <summary>
    /// Encodes one second of a test pattern with the arguments the HLS sessions use and discards
    /// it. Returns null on success, otherwise the last line ffmpeg wrote to standard error.
    /// </summary>
    private static async Task<string?> TestEncodeAsync(string ffmpegPath, EncoderDefinition encoder, int width, int height,
        CancellationToken cancellationToken)
    {
        var preset = QualityPresets.All.LastOrDefault(p => p.Height <= height) ?? QualityPresets.All[0];
        string[] arguments =
        [
            "-hide_banner", "-loglevel", "error", "-nostdin",
            "-f", "lavfi", "-i", $"testsrc2=size={width}x{height}:rate=30:duration=1",
            "-vf", EncoderCatalog.BuildScaleFilter(preset, null, encoder.Backend, false),
            .. EncoderCatalog.BuildVideoArgs(encoder, preset, TestSegmentSeconds),
            "-f", "null", "-",
        ];
        ProcessResult result;
        try
        {
            result = await ProcessRunner.RunAsync(ffmpegPath, arguments, TestTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            return ex.Message;
        }
        if (result.Succeeded)
            return null;
        if (result.TimedOut)
            return $"the test encode took longer than {TestTimeout.TotalSeconds:F0} seconds";
        return result.StandardError.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault() ?? $"ffmpeg exited with code {result.ExitCode}";
    }

    /// <summary>
    /// The display adapters the operating system reports: on Windows from the display device class
    /// in the registry, on Linux from the PCI devices of the display class.
    /// </summary>
    private static IReadOnlyList<GpuInfo> FindGpus()
    {
        var gpus = new List<GpuInfo>();
        if (OperatingSystem.IsWindows())
        {
            using var adapters = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            // Adapters are the numbered subkeys ("0000", "0001"); "Properties" is not readable.
            foreach (string name in adapters?.GetSubKeyNames().Where(n => n.All(char.IsAsciiDigit)) ?? [])
            {
                using var adapter = adapters!.OpenSubKey(name);
                // MatchingDeviceId reads like "pci\ven_10de&dev_2484&...".
                string? deviceId = adapter?.GetValue("MatchingDeviceId") as string;
                int vendorAt = deviceId?.IndexOf("ven_", StringComparison.OrdinalIgnoreCase) ?? -1;
                if (adapter?.GetValue("DriverDesc") is string description && vendorAt >= 0 && deviceId!.Length >= vendorAt + 8)
                    gpus.Add(new GpuInfo(description, VendorName(deviceId.Substring(vendorAt + 4, 4))));
            }
        }
        else if (OperatingSystem.IsLinux() && Directory.Exists("/sys/bus/pci/devices"))
        {
            foreach (string device in Directory.EnumerateDirectories("/sys/bus/pci/devices"))
            {
                // PCI class 0x03xxxx is a display controller.
                if (!File.ReadAllText(Path.Combine(device, "class")).StartsWith("0x03", StringComparison.Ordinal))
                    continue;
                string vendor = File.ReadAllText(Path.Combine(device, "vendor")).Trim().Replace("0x", "");
                string model = File.ReadAllText(Path.Combine(device, "device")).Trim().Replace("0x", "");
                gpus.Add(new GpuInfo($"PCI {Path.GetFileName(device)} [{vendor}:{model}]", VendorName(vendor)));
            }
        }
        return gpus;
    }

    /// <summary>Names the three vendors GpuInfo.LikelyBackend knows from their PCI vendor ids; others keep the id.</summary>
    private static string VendorName(string pciVendorId) => pciVendorId.ToLowerInvariant() switch
    {
        "10de" => "NVIDIA",
        "8086" => "Intel",
        "1002" or "1022" => "AMD",
        _ => pciVendorId,
    };
}
