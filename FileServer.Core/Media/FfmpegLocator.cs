/*
 * Finds a usable FFmpeg by walking an ordered, lazily built list of ffmpeg/ffprobe path pairs and
 * returning the first pair where both files exist and ffmpeg answers a version query. The
 * candidates come from the settings, the managed tools folder, each PATH directory, then fixed
 * install folders. Because enumeration is lazy, later candidates are never built once one
 * verifies. Null means no candidate passed.
 */
using FileServer.Core.Configuration;

namespace FileServer.Core.Media;

/// <summary>
/// Finds an FFmpeg installation and verifies ffprobe is present.
/// </summary>
public sealed class FfmpegLocator
{
    /// <summary>Where we download a managed FFmpeg to when nothing is installed.</summary>
    public static string ManagedDirectory =>
        Path.Combine(SettingsStore.ToolsDirectory, "ffmpeg");

    public static string ManagedFfmpegPath => Path.Combine(ManagedDirectory, "ffmpeg.exe");
    public static string ManagedFfprobePath => Path.Combine(ManagedDirectory, "ffprobe.exe");

    public async Task<FfmpegTools?> LocateAsync(
        TranscodeSettings settings, CancellationToken cancellationToken = default)
    {
        foreach (var (ffmpeg, ffprobe) in EnumerateCandidates(settings))
        {
            // Existence of ffprobe is only enforced here, so a PATH folder holding ffmpeg alone is
            // yielded and then skipped.
            if (!File.Exists(ffmpeg) || !File.Exists(ffprobe))
                continue;

            var version = await ReadVersionAsync(ffmpeg, cancellationToken).ConfigureAwait(false);
            // A null version means the run failed or could not start, so the search moves on
            // instead of giving up.
            if (version is not null)
                return new FfmpegTools(ffmpeg, ffprobe, version);
        }
        return null;
    }

    private static IEnumerable<(string Ffmpeg, string Ffprobe)> EnumerateCandidates(
        TranscodeSettings settings)
    {
        // 1. An explicit path from settings always wins.
        if (!string.IsNullOrWhiteSpace(settings.FfmpegPath))
        {
            // With only FfmpegPath set, ffprobe is assumed to sit in the same folder.
            var probe = !string.IsNullOrWhiteSpace(settings.FfprobePath)
                ? settings.FfprobePath
                : SiblingFfprobe(settings.FfmpegPath);
            yield return (settings.FfmpegPath, probe!);
        }

        // 2. The managed install we downloaded previously.
        yield return (ManagedFfmpegPath, ManagedFfprobePath);

        // 3. Anything on PATH.
        foreach (var dir in PathDirectories())
        {
            var ffmpeg = Path.Combine(dir, "ffmpeg.exe");
            // Folders without ffmpeg are dropped early; fixed locations below are yielded
            // unchecked.
            if (File.Exists(ffmpeg))
                yield return (ffmpeg, Path.Combine(dir, "ffprobe.exe"));
        }

        // 4. Well-known install locations.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        foreach (var dir in new[]
        {
            Path.Combine(programFiles, "ffmpeg", "bin"),
            @"C:\ffmpeg\bin",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Microsoft", "WinGet", "Links"),
        })
        {
            yield return (Path.Combine(dir, "ffmpeg.exe"), Path.Combine(dir, "ffprobe.exe"));
        }
    }

    private static string? SiblingFfprobe(string ffmpegPath)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(ffmpegPath));
        // GetDirectoryName returns null for a root such as C:\, leaving a bare relative file name.
        return dir is null ? "ffprobe.exe" : Path.Combine(dir, "ffprobe.exe");
    }

    private static IEnumerable<string> PathDirectories()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
            yield break;
        foreach (var entry in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string full;
            // Quoted PATH entries are unquoted; a malformed entry is skipped rather than ending
            // the whole PATH scan.
            try { full = Path.GetFullPath(entry.Trim('"')); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            { continue; }
            yield return full;
        }
    }

    private static async Task<string?> ReadVersionAsync(
        string ffmpegPath, CancellationToken cancellationToken)
    {
        try
        {
            var result = await ProcessRunner.RunAsync(
                ffmpegPath, ["-hide_banner", "-version"], timeout: TimeSpan.FromSeconds(15),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!result.Succeeded)
                return null;
            // First line: "ffmpeg version 7.1.1-essentials_build-www.gyan.dev Copyright ..."
            var firstLine = result.StandardOutput.Split('\n').FirstOrDefault()?.Trim();
            // A successful run with empty output still yields a non-null version, so the binary
            // counts as found.
            return string.IsNullOrEmpty(firstLine) ? "ffmpeg" : firstLine;
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
