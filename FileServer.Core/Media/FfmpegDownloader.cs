/*
 * Downloads an FFmpeg build for 64-bit Windows from a GitHub release, verifies it, and installs
 * ffmpeg.exe and ffprobe.exe into FfmpegLocator.ManagedDirectory. DownloadAsync drives the flow.
 * DownloadZipAsync finds the release asset through ResolveReleaseAssetAsync, streams the archive
 * to a temporary zip while hashing it, and checks it against the SHA-256 digest published with the
 * release. The zip is then extracted to a scratch folder, searched for both executables, and
 * copied into place. Stage names and byte counts go out through the optional IProgress, and the
 * zip and scratch folder are removed in a finally block whether or not installation succeeds.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using FileServer.Core.Configuration;

namespace FileServer.Core.Media;

public sealed class FfmpegDownloader
{
    private const string ReleaseApiUrl = "https://api.github.com/repos/BtbN/FFmpeg-Builds/releases/tags/latest";
    private const string PrimaryAssetName = "ffmpeg-n8.1-latest-win64-gpl-8.1.zip";
    private const string FallbackAssetName = "ffmpeg-master-latest-win64-gpl.zip";
    /// <summary>
    /// Cap of 1 GiB (1,073,741,824 bytes), checked against the Content-Length header and again
    /// against the bytes actually streamed, since the header may be absent.
    /// </summary>
    private const long MaxArchiveBytes = 1024L * 1024L * 1024L;
    public const string DownloadUrl =
        "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-n8.1-latest-win64-gpl-8.1.zip";
    public const string FallbackDownloadUrl =
        "https://github.com/BtbN/FFmpeg-Builds/releases/latest/download/ffmpeg-master-latest-win64-gpl.zip";
    public const string SourceDescription = "BtbN FFmpeg-Builds, release 8.1 (GPL, win64)";
    public const string ApproximateSize = "~90 MB download, ~300 MB extracted";

    private readonly HttpClient _http;

    public FfmpegDownloader(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        // GitHub's API rejects requests without a User-Agent, so one is added only when the client
        // has none, leaving a caller's own value intact.
        if (!_http.DefaultRequestHeaders.UserAgent.Any())
        {
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("GlossMediaServer/1.0");
        }
    }

    public async Task<FfmpegTools> DownloadAsync(
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(SettingsStore.ToolsDirectory);
        string zipPath = Path.Combine(SettingsStore.ToolsDirectory, "ffmpeg-download.zip");
        string extractRoot = Path.Combine(SettingsStore.ToolsDirectory, "ffmpeg-extract");

        try
        {
            await DownloadZipAsync(zipPath, progress, cancellationToken).ConfigureAwait(false);

            progress?.Report(new DownloadProgress("Extracting", 0, null));
            // Emptying the scratch folder keeps files from an earlier run out of the search below;
            // if deletion fails the error is swallowed and overwriteFiles still replaces
            // same-named files.
            CleanDirectory(extractRoot);
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractRoot, overwriteFiles: true);

            string ffmpegSource = FindExecutable(extractRoot, "ffmpeg.exe")
                ?? throw new InvalidOperationException("The downloaded archive did not contain ffmpeg.exe.");
            string ffprobeSource = FindExecutable(extractRoot, "ffprobe.exe")
                ?? throw new InvalidOperationException("The downloaded archive did not contain ffprobe.exe.");

            progress?.Report(new DownloadProgress("Installing", 0, null));
            string target = FfmpegLocator.ManagedDirectory;
            Directory.CreateDirectory(target);
            string sourceDirectory = Path.GetDirectoryName(ffmpegSource)!;
            // Every file beside ffmpeg.exe is copied, not only the executable, so libraries
            // shipped next to it come along; subfolders are not copied.
            foreach (string file in Directory.EnumerateFiles(sourceDirectory))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
            }

            // When ffprobe.exe sits in the same folder, the loop has already copied it; it is
            // copied on its own only when it lives elsewhere in the archive.
            if (!string.Equals(Path.GetDirectoryName(ffprobeSource), sourceDirectory, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(ffprobeSource, FfmpegLocator.ManagedFfprobePath, overwrite: true);
            }

            progress?.Report(new DownloadProgress("Done", 0, null));
            return new FfmpegTools(FfmpegLocator.ManagedFfmpegPath, FfmpegLocator.ManagedFfprobePath);
        }
        finally
        {
            // Runs on success, failure and cancellation alike; both helpers swallow I/O and access
            // errors, so cleanup cannot replace the original exception.
            TryDelete(zipPath);
            CleanDirectory(extractRoot, removeOnly: true);
        }
    }

    private async Task DownloadZipAsync(
        string zipPath,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The newest pinned BtbN build is preferred. Should it ever be evicted
        // upstream, the rolling "latest" asset is used instead with a visible note.
        ReleaseAsset? asset = await ResolveReleaseAssetAsync(PrimaryAssetName, cancellationToken).ConfigureAwait(false);
        // Null means the release lists no asset with the pinned name; the release document is then
        // fetched a second time to look for the fallback name.
        if (asset is null)
        {
            progress?.Report(new DownloadProgress("Pinned build unavailable, using latest", 0, null));
            asset = await ResolveReleaseAssetAsync(FallbackAssetName, cancellationToken).ConfigureAwait(false);
        }
        // Nothing is downloaded unless the chosen asset carries a well-formed digest, so every
        // archive written below is checked against a published hash.
        if (asset is null || !TryParseSha256(asset.Digest, out byte[]? expectedDigest))
        {
            throw new InvalidDataException("GitHub did not publish a SHA-256 digest for the FFmpeg archive.");
        }

        using HttpResponseMessage response = await _http.GetAsync(
            asset.BrowserDownloadUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // The request asks only for headers before returning, so the body is streamed in the loop
        // below rather than buffered; a non-success status throws here.
        response.EnsureSuccessStatusCode();

        long? total = response.Content.Headers.ContentLength;
        // An absent Content-Length passes this check, and the running count in the loop enforces
        // the limit instead.
        if (total.HasValue && total.Value > MaxArchiveBytes)
        {
            throw new InvalidDataException("The FFmpeg archive is unexpectedly large.");
        }

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using FileStream destination = File.Create(zipPath);
        using IncrementalHash hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[128 * 1024];
        long received = 0;
        long lastReport = 0;
        while (true)
        {
            int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            // Hashing each chunk as it is written makes the digest cover exactly the bytes on
            // disk, with no second pass over the file.
            hasher.AppendData(buffer, 0, read);
            received += read;
            // Checked after the write, so the file can exceed the limit by up to one 128 KiB
            // buffer before this throws; the finally block in DownloadAsync then deletes it.
            if (received > MaxArchiveBytes)
            {
                throw new InvalidDataException("The FFmpeg archive exceeded the download size limit.");
            }

            // Reports about once per MiB: with full 128 KiB reads that is every eighth read, at
            // 1,048,576 and then 2,097,152 bytes.
            if (received - lastReport >= 1024 * 1024)
            {
                lastReport = received;
                progress?.Report(new DownloadProgress("Downloading", received, total));
            }
        }

        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        byte[] actualDigest = hasher.GetHashAndReset();
        // expectedDigest is 32 bytes here because TryParseSha256 succeeded; a mismatch throws and
        // leaves the partial zip for the finally block to remove.
        if (!CryptographicOperations.FixedTimeEquals(actualDigest, expectedDigest))
        {
            throw new InvalidDataException("The FFmpeg archive failed its published SHA-256 integrity check.");
        }
        // This final report covers the bytes received since the last whole-MiB report.
        progress?.Report(new DownloadProgress("Downloading", received, total));
    }

    private async Task<ReleaseAsset?> ResolveReleaseAssetAsync(
        string assetName,
        CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _http.GetAsync(ReleaseApiUrl, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        ReleaseDocument? release = await System.Text.Json.JsonSerializer.DeserializeAsync<ReleaseDocument>(
            stream,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Names are matched exactly and case-sensitively; a missing assets array or no match
        // yields null rather than an exception.
        return release?.Assets?.FirstOrDefault(asset => asset.Name.Equals(assetName, StringComparison.Ordinal));
    }

    private sealed record ReleaseDocument(
        [property: JsonPropertyName("assets")] IReadOnlyList<ReleaseAsset>? Assets);

    private sealed record ReleaseAsset(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("browser_download_url")] string BrowserDownloadUrl,
        [property: JsonPropertyName("digest")] string? Digest);

    /// <summary>
    /// Expects "sha256:" (any case) followed by hex: 64 hex digits give 32 bytes and true, 62
    /// digits give 31 bytes and false, and an odd count or a non-hex character raises
    /// FormatException, which becomes false.
    /// </summary>
    private static bool TryParseSha256(string? digest, out byte[] bytes)
    {
        bytes = [];
        if (digest is null || !digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            bytes = Convert.FromHexString(digest["sha256:".Length..]);
            return bytes.Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Searches all subfolders and returns the first match in enumeration order, or null, so the
    /// executable's depth inside the archive does not matter.
    /// </summary>
    private static string? FindExecutable(string root, string fileName) =>
        Directory.EnumerateFiles(root, fileName, SearchOption.AllDirectories).FirstOrDefault();

    /// <summary>
    /// With removeOnly false the folder ends up existing and empty; with true it is only deleted.
    /// I/O and access errors are ignored, leaving the folder as it was.
    /// </summary>
    private static void CleanDirectory(string path, bool removeOnly = false)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }

            if (!removeOnly)
            {
                Directory.CreateDirectory(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Best-effort delete used from the finally block; a locked or protected file is left in place
    /// silently.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>
/// Version defaults to null, and DownloadAsync does not set it.
/// </summary>
public sealed record FfmpegTools(string FfmpegPath, string FfprobePath, string? Version = null);
