/*
 * Tests transcoder set-up: a full probe that picks software x264 when hardware encoders fail, a
 * preference that no working encoder meets, the fast start from a stored encoder choice, the
 * ffmpeg download with its digest check, and the Recommend rule on its own. The server tests read
 * the outcome both from the host's objects and from /api/system/hardware and /api/system/status.
 * The download test routes its HttpClient through ReleaseService and removes
 * FfmpegLocator.ManagedDirectory afterwards, so later runs start without an installed copy.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileServer.Core.Media;

namespace FileServer.Core.Tests;

public class TranscoderTests
{
    [Fact]
    public async Task ProbeSelectsX264AndListsHardwareEncodersAsNotWorking()
    {
        await using var server = await TestServer.RunAsync();

        // forceReprobe makes the host probe every catalogue encoder even when a choice is already
        // stored.
        var report = await server.Host.InitialiseTranscoderAsync(forceReprobe: true);

        Assert.Equal("libx264", report.Recommended.FfmpegName);
        Assert.Equal("libx264", server.Host.Transcoder.SelectedEncoder?.FfmpegName);
        Assert.Equal(EncoderCatalog.All.Count, report.Encoders.Count);
        // In this run every hardware encoder must report failure with a reason and every software
        // one must work; the encoder name or failure reason becomes the assertion message.
        Assert.All(report.Encoders.Where(e => e.Encoder.IsHardware), e =>
            Assert.True(!e.Working && !string.IsNullOrEmpty(e.FailureReason), e.Encoder.FfmpegName));
        Assert.All(report.Encoders.Where(e => !e.Encoder.IsHardware), e => Assert.True(e.Working, e.FailureReason));
        Assert.Contains("selected Software x264", report.Summary);
        // The chosen encoder is saved in the settings as CachedEncoder, which is what lets a later
        // start skip probing, as the fast-path test shows.
        Assert.Equal("libx264", server.Settings.Transcode.CachedEncoder);

        using var hardware = JsonDocument.Parse(await server.Client.GetStringAsync("/api/system/hardware"));
        Assert.True(hardware.RootElement.GetProperty("probed").GetBoolean());
        Assert.Equal("libx264", hardware.RootElement.GetProperty("selected").GetString());
        var nvenc = hardware.RootElement.GetProperty("encoders").EnumerateArray()
            .Single(e => e.GetProperty("name").GetString() == "h264_nvenc");
        Assert.False(nvenc.GetProperty("working").GetBoolean());
        Assert.False(string.IsNullOrEmpty(nvenc.GetProperty("failureReason").GetString()));

        using var status = JsonDocument.Parse(await server.Client.GetStringAsync("/api/system/status"));
        var transcoder = status.RootElement.GetProperty("transcoder");
        Assert.True(transcoder.GetProperty("ready").GetBoolean());
        Assert.Equal("libx264", transcoder.GetProperty("encoder").GetString());
        Assert.False(string.IsNullOrEmpty(transcoder.GetProperty("pipeline").GetString()));
    }

    [Fact]
    public async Task PreferenceNothingSatisfiesLeavesNoEncoder()
    {
        // Asking for nvenc with the h264 codec leaves nothing to pick, because no hardware encoder
        // works here, even though libx264 does.
        await using var server = await TestServer.RunAsync(s => s.Transcode.PreferredHardware = "nvenc");

        var report = await server.Host.InitialiseTranscoderAsync(forceReprobe: true);

        Assert.Null(report.Recommended);
        Assert.Null(server.Host.Transcoder.SelectedEncoder);
        Assert.Contains(report.Working, e => e.Encoder.FfmpegName == "libx264");
        Assert.StartsWith("No encoder matched the current preference (nvenc / h264)", server.Host.DescribeTranscoderFailure());
    }

    [Fact]
    public async Task SecondStartWithStoredSelectionTakesTheFastPath()
    {
        // With CachedEncoder already set, InitialiseTranscoderAsync returns null and builds no
        // report, yet the transcoder is ready with the stored encoder.
        await using var server = await TestServer.RunAsync(s => s.Transcode.CachedEncoder = "libx264");

        var report = await server.Host.InitialiseTranscoderAsync();

        Assert.Null(report);
        Assert.Null(server.Host.Transcoder.Report);
        Assert.True(server.Host.Transcoder.IsReady);
        Assert.Equal("libx264", server.Host.Transcoder.SelectedEncoder?.FfmpegName);
        using var hardware = JsonDocument.Parse(await server.Client.GetStringAsync("/api/system/hardware"));
        Assert.False(hardware.RootElement.GetProperty("probed").GetBoolean());
        Assert.Equal("libx264", hardware.RootElement.GetProperty("selected").GetString());
        // A two-second 320 by 240 test clip shows that the stored encoder serves an HLS master
        // playlist without any probe.
        server.MakeMedia("clip.mp4", "-f", "lavfi", "-i", "testsrc=d=2:size=320x240");
        string master = await server.Client.GetStringAsync("/api/video/hls/master.m3u8?share=media&path=clip.mp4");
        Assert.StartsWith("#EXTM3U", master);
    }

    [Fact]
    public async Task DownloadInstallsTheVerifiedArchiveAndRefusesAWrongDigest()
    {
        // Builds in memory a zip laid out like a release, with ffmpeg.exe and ffprobe.exe under a
        // bin folder, each holding a short text.
        byte[] zip;
        using (var buffer = new MemoryStream())
        {
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
            {
                foreach (string name in new[] { "ffmpeg.exe", "ffprobe.exe" })
                {
                    using var writer = new StreamWriter(archive.CreateEntry($"ffmpeg-n8.1-latest-win64-gpl-8.1/bin/{name}").Open());
                    writer.Write($"fake {name}");
                }
            }
            // ToArray runs after the ZipArchive is disposed, because disposing is when the archive
            // writes its central directory into the buffer.
            zip = buffer.ToArray();
        }
        try
        {
            // The release document advertises a digest that is not the archive's hash, so the
            // download must throw InvalidDataException and install no ffmpeg.
            var wrong = new FfmpegDownloader(new HttpClient(new ReleaseService(zip, new byte[32])));
            await Assert.ThrowsAsync<InvalidDataException>(() => wrong.DownloadAsync());
            Assert.False(File.Exists(FfmpegLocator.ManagedFfmpegPath));

            // With SHA256.HashData(zip) as the advertised digest, the archive is accepted and both
            // executables are extracted from bin into the managed folder.
            var tools = await new FfmpegDownloader(new HttpClient(new ReleaseService(zip, SHA256.HashData(zip)))).DownloadAsync();

            Assert.Equal(FfmpegLocator.ManagedFfmpegPath, tools.FfmpegPath);
            Assert.Equal("fake ffmpeg.exe", File.ReadAllText(Path.Combine(FfmpegLocator.ManagedDirectory, "ffmpeg.exe")));
            Assert.Equal("fake ffprobe.exe", File.ReadAllText(Path.Combine(FfmpegLocator.ManagedDirectory, "ffprobe.exe")));
        }
        finally
        {
            if (Directory.Exists(FfmpegLocator.ManagedDirectory)) Directory.Delete(FfmpegLocator.ManagedDirectory, recursive: true);
        }
    }

    [Fact]
    public void RecommendPicksTheWorkingEncoderOfHighestPriorityThatFitsThePreference()
    {
        // Every catalogue encoder is marked as probed, but only hevc_nvenc, h264_qsv, libx264 and
        // libx265 are marked as working.
        var results = EncoderCatalog.All.Select(e => new EncoderProbeResult(e, true,
            e.FfmpegName is "hevc_nvenc" or "h264_qsv" or "libx264" or "libx265", null, TimeSpan.Zero)).ToList();

        // Priority: h264_nvenc is higher but does not work.
        Assert.Equal("h264_qsv", HardwareProbe.Recommend(results, null, "h264")?.FfmpegName);
        Assert.Equal("hevc_nvenc", HardwareProbe.Recommend(results, null, "")?.FfmpegName);
        // Preference: backend and codec both have to fit.
        Assert.Equal("libx264", HardwareProbe.Recommend(results, HardwareBackend.Software, "h264")?.FfmpegName);
        // Codec matching ignores case, so HEVC picks libx265.
        Assert.Equal("libx265", HardwareProbe.Recommend(results, HardwareBackend.Software, "HEVC")?.FfmpegName);
        Assert.Equal("hevc_nvenc", HardwareProbe.Recommend(results, HardwareBackend.Nvenc, "hevc")?.FfmpegName);
        // None: nothing working fits, or nothing works.
        Assert.Null(HardwareProbe.Recommend(results, HardwareBackend.Amf, "h264"));
        // No working encoder makes av1, so asking for it gives null.
        Assert.Null(HardwareProbe.Recommend(results, null, "av1"));
        // The with expression copies each result with Working set to false.
        Assert.Null(HardwareProbe.Recommend(results.Select(r => r with { Working = false }), null, "h264"));
    }

    /// <summary>Stands in for the release service: the release document, then the archive.</summary>
    private sealed class ReleaseService(byte[] zip, byte[] digest) : HttpMessageHandler
    {
        /// <summary>
        /// Answers any URL ending in .zip with the archive bytes, and every other request with
        /// release JSON listing one asset with a name, a download URL and a digest written as
        /// sha256: plus upper-case hex.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpContent content = request.RequestUri!.AbsolutePath.EndsWith(".zip", StringComparison.Ordinal)
                ? new ByteArrayContent(zip)
                : new StringContent(JsonSerializer.Serialize(new
                {
                    assets = new[]
                    {
                        new
                        {
                            name = "ffmpeg-n8.1-latest-win64-gpl-8.1.zip",
                            browser_download_url = "http://127.0.0.1/ffmpeg-n8.1-latest-win64-gpl-8.1.zip",
                            digest = "sha256:" + Convert.ToHexString(digest),
                        },
                    },
                }), Encoding.UTF8, "application/json");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }
}
