/*
 * Exercises the video, audio, subtitle, thumbnail and HLS routes against one shared server. The
 * server is started once by the class fixture with libx264 as the cached encoder. The fixture
 * builds the clips every test reads: a two-second clip with audio, a silent clip, an mkv with a
 * text subtitle, and an mkv with a bitmap subtitle. Most tests call the routes with no credentials
 * and read JSON or bytes. The later tests create their own media, and the last calls MediaProbe
 * directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FileServer.Core.Media;

namespace FileServer.Core.Tests;

/// <summary>The video, audio, subtitle, thumbnail and HLS jobs against one server with libx264 selected.</summary>
public sealed class MediaTests(MediaTests.Server fixture) : IClassFixture<MediaTests.Server>
{
    /// <summary>
    /// xUnit creates this fixture once for the class and calls InitializeAsync before the first
    /// test and DisposeAsync after the last.
    /// </summary>
    public sealed class Server : IAsyncLifetime
    {
        internal TestServer Test { get; } = new();

        public async Task InitializeAsync()
        {
            // The encoder is set in the settings, then the transcoder is initialised.
            await Test.StartAsync(settings => settings.Transcode.CachedEncoder = "libx264");
            await Test.Host.InitialiseTranscoderAsync();
            // clip.mp4 is 2 s of 160×120 video at 25 fps with AAC audio. Other tests check these
            // exact values.
            string clip = Test.MakeMedia("clip.mp4", "-f", "lavfi", "-i", "testsrc=d=2:s=160x120:r=25", "-f", "lavfi",
                "-i", "sine=d=2", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest");
            Test.MakeMedia("silent.mp4", "-f", "lavfi", "-i", "testsrc=d=1:s=160x120:r=25", "-c:v", "libx264", "-pix_fmt", "yuv420p");
            // The sidecar's ".en" part is what later shows up as the track language "en".
            string srt = Test.WriteFile("subs/film.en.srt", "1\n00:00:00,000 --> 00:00:01,000\nHello\n");
            // The mkv copies clip's video and audio and adds the srt, so the subtitle is stream 2.
            Test.MakeMedia("subs/film.mkv", "-i", clip, "-i", srt, "-map", "0", "-map", "1", "-c", "copy");
            // A PGS (bitmap) subtitle: one presentation segment and an end segment, as a .sup holds them.
            string sup = Path.Combine(Test.Root, "bitmap.sup");
            File.WriteAllBytes(sup, [(byte)'P', (byte)'G', 0, 0, 0, 0, 0, 0, 0, 0, 0x16, 0, 11, 0, 160, 0, 120, 0x10, 0, 0, 0x80, 0, 0, 0,
                                     (byte)'P', (byte)'G', 0, 0, 0, 0, 0, 0, 0, 0, 0x80, 0, 0]);
            // Only the clip's video is mapped, so the bitmap subtitle becomes stream 1.
            Test.MakeMedia("subs/pgs.mkv", "-i", clip, "-f", "sup", "-i", sup, "-map", "0:v", "-map", "1", "-c", "copy");
        }

        public async Task DisposeAsync() => await Test.DisposeAsync();
    }

    /// <summary>
    /// The fixture's client, shared by every test in the class.
    /// </summary>
    private HttpClient Client => fixture.Test.Client;

    /// <summary>
    /// Fails the test unless the route answers 200, then returns the parsed body.
    /// </summary>
    private async Task<JsonElement> GetJsonAsync(string url)
    {
        using var response = await Client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task VideoInfoDescribesStreamsLadderAndUrls()
    {
        var info = await GetJsonAsync("/api/video/info?share=media&path=clip.mp4");

        // The duration is checked to one decimal place, since the probed length may differ
        // slightly from 2.
        Assert.Equal(2, info.GetProperty("durationSeconds").GetDouble(), 1);
        Assert.True(info.GetProperty("video") is var v && v.GetProperty("codec").GetString() == "h264" &&
                    v.GetProperty("width").GetInt32() == 160 && v.GetProperty("frameRate").GetDouble() == 25);
        Assert.Equal("aac", info.GetProperty("audioStreams")[0].GetProperty("codec").GetString());
        Assert.NotEmpty(info.GetProperty("qualities").EnumerateArray());
        Assert.True(info.GetProperty("directPlayable").GetBoolean());
        Assert.True(info.GetProperty("browserDirectPlayable").GetBoolean());
        Assert.StartsWith("/api/video/hls/index.m3u8?", info.GetProperty("hlsUrl").GetString());
        Assert.StartsWith("/api/video/hls/master.m3u8?", info.GetProperty("masterUrl").GetString());
        Assert.StartsWith("/api/thumbnail?", info.GetProperty("thumbnailUrl").GetString());
    }

    [Fact]
    public async Task PlaybackUrlListsTokenisedUrlsAndSubtitleTracks()
    {
        // The mkv path is sent escaped as subs%2Ffilm.mkv.
        var playback = await GetJsonAsync("/api/playback/url?share=media&path=subs%2Ffilm.mkv");

        foreach (string name in new[] { "directPlayUrl", "hlsUrl", "masterUrl", "audioUrl", "thumbnailUrl" })
            Assert.Contains("&pt=", playback.GetProperty(name).GetString());
        // The mkv is reported as neither direct-playable nor browser direct-playable, unlike
        // clip.mp4.
        Assert.False(playback.GetProperty("directPlayable").GetBoolean());
        Assert.False(playback.GetProperty("browserDirectPlayable").GetBoolean());
        var tracks = playback.GetProperty("subtitleTracks").EnumerateArray().ToList();
        // The embedded track comes first, then the sidecar srt.
        Assert.Equal(["embedded", "sidecar"], tracks.Select(t => t.GetProperty("source").GetString()));
        // The embedded track URL selects stream 2, the subtitle stream inside film.mkv.
        Assert.Contains("stream=2", tracks[0].GetProperty("url").GetString());
        Assert.Equal("en", tracks[1].GetProperty("language").GetString());
    }

    [Fact]
    public async Task SubtitleVttConvertsSidecarAndEmbeddedStreamAndRefusesBitmap()
    {
        // The sidecar and the embedded stream must both convert to WebVTT that keeps the cue text.
        foreach (string query in new[] { "path=subs%2Ffilm.en.srt", "path=subs%2Ffilm.mkv&stream=2" })
        {
            using var response = await Client.GetAsync("/api/video/subtitle.vtt?share=media&" + query);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            string vtt = await response.Content.ReadAsStringAsync();
            Assert.StartsWith("WEBVTT", vtt);
            Assert.Contains("Hello", vtt);
        }

        // The bitmap stream cannot become text, so the route answers 415.
        using var bitmap = await Client.GetAsync("/api/video/subtitle.vtt?share=media&path=subs%2Fpgs.mkv&stream=1");
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, bitmap.StatusCode);
    }

    [Fact]
    public async Task AudioRoutesListInspectAndExtractEveryFormat()
    {
        var formats = await GetJsonAsync("/api/audio/formats");
        // The formats are listed in a fixed order, which this check depends on.
        Assert.Equal(["pcm16k", "opus", "mp3", "m4a", "copy"],
            formats.GetProperty("formats").EnumerateArray().Select(f => f.GetProperty("id").GetString()));
        var info = await GetJsonAsync("/api/audio/info?share=media&path=clip.mp4");
        Assert.Equal("aac", info.GetProperty("tracks")[0].GetProperty("codec").GetString());

        foreach (var (format, mime) in new[] { ("pcm16k", "audio/wav"), ("opus", "audio/ogg"), ("mp3", "audio/mpeg"), ("m4a", "audio/mp4"), ("copy", "audio/octet-stream") })
        {
            // From 1.5 s for up to 1 s of a 2 s clip: half a second remains.
            using var response = await Client.GetAsync($"/api/audio/stream?share=media&path=clip.mp4&format={format}&start=1.5&duration=1");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(mime, response.Content.Headers.ContentType?.MediaType);
            byte[] body = await response.Content.ReadAsByteArrayAsync();
            Assert.NotEmpty(body);
            // Half a second at 16000 samples per second with two-byte mono samples is 16000 bytes.
            // The range leaves room for the WAV header.
            if (format == "pcm16k") Assert.InRange(body.Length, 16000, 17000);
        }

        // An unlisted format is a bad request.
        using var unknown = await Client.GetAsync("/api/audio/stream?share=media&path=clip.mp4&format=flac");
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        // A file with no audio stream gives 404.
        using var silent = await Client.GetAsync("/api/audio/stream?share=media&path=silent.mp4");
        Assert.Equal(HttpStatusCode.NotFound, silent.StatusCode);
    }

    [Fact]
    public async Task VideoThumbnailIsMadeThenServedFromCache()
    {
        // The first request creates the thumbnail and the second is served from the cache. The
        // X-Thumbnail-Cache header reports which happened.
        foreach (string expected in new[] { "MISS", "HIT" })
        {
            using var response = await Client.GetAsync("/api/thumbnail?share=media&path=clip.mp4&width=160");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("image/jpeg", response.Content.Headers.ContentType?.MediaType);
            Assert.Equal(expected, response.Headers.GetValues("X-Thumbnail-Cache").Single());
            // A JPEG starts with the FF D8 marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, (await response.Content.ReadAsByteArrayAsync())[..2]);
        }
    }

    [Fact]
    public async Task RangedFileRequestShowsAsDirectStream()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/file?share=media&path=silent.mp4");
        // Asks for bytes 0 to 99, so the reply must be 206.
        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 99);
        using var response = await Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);

        var streams = await GetJsonAsync("/api/monitor/streams");
        // The ranged file read shows up in the stream monitor as direct delivery, starting at byte
        // 0.
        var row = streams.GetProperty("streams").EnumerateArray().Single(s => s.GetProperty("file").GetString() == "silent.mp4");
        Assert.Equal("direct", row.GetProperty("delivery").GetString());
        Assert.Equal(0, row.GetProperty("lastRangeStartByte").GetInt64());
    }

    [Fact]
    public async Task HlsServesPlaylistsSegmentAndSession()
    {
        string master = await Client.GetStringAsync("/api/video/hls/master.m3u8?share=media&path=clip.mp4");
        Assert.Contains("#EXT-X-STREAM-INF:", master);
        // The first variant line of the master playlist is relative, so it is prefixed with
        // /api/video/hls/.
        string variant = master.Split('\n').First(line => line.StartsWith("index.m3u8?")).Trim();
        string index = await Client.GetStringAsync("/api/video/hls/" + variant);
        string segment = index.Split('\n').First(line => line.StartsWith("segment/")).Trim();

        using var response = await Client.GetAsync("/api/video/hls/" + segment);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("video/mp2t", response.Content.Headers.ContentType?.MediaType);
        // A transport stream packet starts with the sync byte 0x47.
        Assert.Equal(0x47, (await response.Content.ReadAsByteArrayAsync())[0]);

        // The segment request leaves an active session for clip.mp4 that uses the selected
        // encoder.
        var session = (await GetJsonAsync("/api/video/sessions")).GetProperty("sessions").EnumerateArray()
            .Single(s => s.GetProperty("file").GetString() == "clip.mp4");
        Assert.Equal("libx264", session.GetProperty("encoder").GetString());
        var row = (await GetJsonAsync("/api/monitor/streams")).GetProperty("streams").EnumerateArray()
            .Single(s => s.GetProperty("file").GetString() == "clip.mp4");
        Assert.Equal("hls", row.GetProperty("delivery").GetString());
        // The monitor row for clip.mp4 is marked hls and points at that session's id.
        Assert.Equal(session.GetProperty("id").GetString(), row.GetProperty("hlsSessionId").GetString());
    }

    [Fact]
    public async Task HlsEncodeRunsOnWhileThePlayerFollowsIt()
    {
        // A 160 s clip at 640×360 gives enough segments for the loop below to keep the encode
        // running for a while.
        fixture.Test.MakeMedia("long.mp4", "-f", "lavfi", "-i", "testsrc=d=160:s=640x360:r=25", "-c:v", "libx264", "-preset", "ultrafast");
        string[] segments = (await Client.GetStringAsync("/api/video/hls/index.m3u8?share=media&path=long.mp4"))
            .Split('\n').Where(line => line.StartsWith("segment/")).ToArray();
        // The session is read straight from the transcoder so the test can check which segment
        // files exist on disk.
        var session = fixture.Test.Host.Transcoder.ActiveSessions.Single(s => s.SourcePath.EndsWith("long.mp4"));

        // The player keeps three segments of buffer, so after the first it asks for segments already
        // written; the encode is stopped only once it runs ten past the newest request.
        for (int i = 0; i + 3 < segments.Length; i++)
        {
            // Each segment request must succeed before the test looks for the segment three places
            // ahead.
            using var response = await Client.GetAsync("/api/video/hls/" + segments[i].Trim());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Waits up to 60 × 50 ms = 3 s for segment i + 3 to appear.
            for (int wait = 0; wait < 60 && !File.Exists(session.SegmentPath(i + 3)); wait++) await Task.Delay(50);
            Assert.True(File.Exists(session.SegmentPath(i + 3)), $"the encode stopped before segment {i + 3}");
        }
    }

    [Fact]
    public async Task ProbeReadsMissingFieldsCoverArtAndDefaultTrack()
    {
        // A MediaProbe of its own with an explicit ffprobe path, used apart from the server's
        // copy.
        var probe = new MediaProbe();
        probe.SetFfprobePath("/usr/bin/ffprobe");
        var test = fixture.Test;

        // A raw H.264 stream carries no duration and no bit rates.
        var raw = await probe.ProbeAsync(test.MakeMedia("probe/raw.h264", "-f", "lavfi", "-i", "testsrc=d=1:s=64x48:r=10", "-c:v", "libx264"), default);
        // A raw H.264 stream reports zero duration and zero bit rates, yet keeps the 10 fps frame
        // rate.
        Assert.True(raw is { Duration.Ticks: 0, OverallBitrateBps: 0, AudioStreams.Count: 0, Video: { Codec: "h264", BitrateBps: 0, FrameRate: 10 } });

        // Cover art is a video stream too, but not the file's video.
        var cover = await probe.ProbeAsync(test.MakeMedia("probe/cover.mp3", "-f", "lavfi", "-i", "sine=d=1", "-f", "lavfi", "-i",
            "color=s=32x32:d=0.04", "-map", "0", "-map", "1", "-c:v", "mjpeg", "-disposition:v", "attached_pic"), default);
        // Because it is an attached picture, the mjpeg stream is not taken as the file's video.
        // The mp3 audio has empty language and title.
        Assert.True(cover is { Video: null, AudioStreams: [{ Codec: "mp3", Language: "", Title: "" }] });

        var tracks = await probe.ProbeAsync(test.MakeMedia("probe/tracks.mkv", "-f", "lavfi", "-i", "testsrc=d=1:s=64x48:r=10", "-f", "lavfi",
            "-i", "sine=d=1", "-f", "lavfi", "-i", "sine=f=880:d=1", "-map", "0", "-map", "1", "-map", "2", "-c:v", "libx264",
            "-disposition:a:0", "0", "-disposition:a:1", "default", "-metadata:s:a:1", "language=fre", "-metadata:s:a:1", "title=Commentary"), default);
        // The video is stream 0 and the audio tracks are 1 and 2. Only the second is default and
        // carries the language and title metadata.
        Assert.True(tracks is { Video.Index: 0, AudioStreams: [{ Index: 1, IsDefault: false }, { Index: 2, IsDefault: true, Language: "fre", Title: "Commentary" }] });
    }
}
