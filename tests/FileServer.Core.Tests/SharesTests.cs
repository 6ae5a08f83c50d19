/*
 * Drives the share endpoints over HTTP against a TestServer: listing shares, browsing with each
 * sort, search, file serving with ranges, uploads and deletes, image thumbnails, the video library
 * and its rescan, start-up checks on shares, and refusal of paths that leave a share. Each test
 * writes files under the server's folders, starts the host with an optional settings change, then
 * asserts on status codes and JSON. The Json, Names and Status helpers keep the assertions short,
 * and AddShare is called from the StartAsync settings callback so the extra share is in the
 * settings the host starts with.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FileServer.Core.Configuration;

namespace FileServer.Core.Tests;

public class SharesTests
{
    /// <summary>
    /// Fails the test unless the response is 200 before parsing, so a wrong status shows as a
    /// status mismatch instead of a JSON error.
    /// </summary>
    private static async Task<JsonElement> Json(TestServer server, string url)
    {
        var response = await server.Client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Pulls one string property from every element of a JSON array; the key defaults to name, but
    /// path, id, shareId and relativePath are also read.
    /// </summary>
    private static string[] Names(JsonElement items, string key = "name") =>
        items.EnumerateArray().Select(item => item.GetProperty(key).GetString()!).ToArray();

    /// <summary>
    /// Returns only the status code, for requests whose body the test does not inspect; body stays
    /// null for GET and DELETE.
    /// </summary>
    private static async Task<HttpStatusCode> Status(TestServer server, HttpMethod method, string url, HttpContent? body = null) =>
        (await server.Client.SendAsync(new HttpRequestMessage(method, url) { Content = body })).StatusCode;

    /// <summary>Adds a share in its own folder beside the default one.</summary>
    private static void AddShare(TestServer server, ServerSettings settings, string id, bool allowWrite = false)
    {
        // The folder sits directly under server.Root, beside the default share's folder, and the
        // display name is the id in upper case, so docs becomes DOCS.
        string path = Path.Combine(server.Root, id);
        Directory.CreateDirectory(path);
        settings.Shares.Add(new ShareDefinition { Id = id, Name = id.ToUpperInvariant(), Path = path, AllowWrite = allowWrite });
    }

    [Fact]
    public async Task ListsSharesAndBrowsesEverySort()
    {
        await using var server = new TestServer();
        // Sizes of 1, 6 and 3 bytes and dates in 2024, 2023 and 2020 are chosen so that every sort
        // gives a different order.
        File.SetLastWriteTimeUtc(server.WriteFile("small.txt", "a"), new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        File.SetLastWriteTimeUtc(server.WriteFile("big.txt", "abcdef"), new DateTime(2023, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        File.SetLastWriteTimeUtc(server.WriteFile("Old.txt", "abc"), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        server.WriteFile("sub/clip.mkv", "xyz");
        // The share allows writing but the server does not, so the share is not writable.
        await server.StartAsync(s => s.Shares[0].AllowWrite = true);

        var shares = await Json(server, "/api/shares");
        // The JSON is compared as raw text, so the property order id, name, writable is fixed as
        // well.
        Assert.Equal("""[{"id":"media","name":"Media","writable":false}]""", shares.GetProperty("shares").GetRawText());

        var root = await Json(server, "/api/browse?share=media&sort=name");
        Assert.Equal("", root.GetProperty("path").GetString());
        Assert.Equal(["sub"], Names(root.GetProperty("folders")));
        // The name sort ignores case, because an ordinal sort would put Old.txt before big.txt
        // since upper-case letters come first; only files directly in the root are listed, so
        // sub/clip.mkv is not.
        Assert.Equal(["big.txt", "Old.txt", "small.txt"], Names(root.GetProperty("files")));
        // Newest follows write time (2024, 2023, 2020), oldest reverses it, and largest follows
        // size (6, 3 and 1 bytes).
        Assert.Equal(["small.txt", "big.txt", "Old.txt"], Names((await Json(server, "/api/browse?share=media&sort=newest")).GetProperty("files")));
        Assert.Equal(["Old.txt", "big.txt", "small.txt"], Names((await Json(server, "/api/browse?share=media&sort=oldest")).GetProperty("files")));
        Assert.Equal(["big.txt", "Old.txt", "small.txt"], Names((await Json(server, "/api/browse?share=media&sort=largest")).GetProperty("files")));

        var sub = await Json(server, "/api/browse?share=media&path=sub");
        // One level down, the parent is the root, given as an empty path.
        Assert.Equal(("sub", ""), (sub.GetProperty("path").GetString(), sub.GetProperty("parentPath").GetString()));
        var clip = sub.GetProperty("files")[0];
        Assert.Equal(("sub/clip.mkv", "video", "video/x-matroska"), (clip.GetProperty("path").GetString(),
            clip.GetProperty("fileType").GetString(), clip.GetProperty("contentType").GetString()));

        // A path above the share root is reported as NotFound instead of being browsed.
        Assert.Equal(HttpStatusCode.NotFound, await Status(server, HttpMethod.Get, "/api/browse?share=media&path=.."));
    }

    [Fact]
    public async Task SearchesAcrossSharesAndWithinOne()
    {
        await using var server = new TestServer();
        server.WriteFile("deep/down/Report.pdf");
        await server.StartAsync(s => AddShare(server, s, "docs"));
        // This file is written after start and is still found, so search reads the folders at
        // request time, unlike the video library below, which needs a rescan.
        File.WriteAllText(Path.Combine(server.Root, "docs", "report.txt"), "x");

        var all = await Json(server, "/api/search?query=REPORT");
        // Order() is applied because results from two shares may come in any order; REPORT
        // matching both Report.pdf and report.txt shows that matching ignores case.
        Assert.Equal(["deep/down/Report.pdf", "report.txt"], Names(all.GetProperty("results"), "path").Order());
        Assert.Equal(["docs", "media"], Names(all.GetProperty("results"), "shareId").Order());

        var one = await Json(server, "/api/search?query=report&share=docs");
        Assert.Equal(["report.txt"], Names(one.GetProperty("results"), "path"));
        Assert.Equal("document", one.GetProperty("results")[0].GetProperty("fileType").GetString());

        // A one-character query is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(server, HttpMethod.Get, "/api/search?query=r"));
    }

    [Fact]
    public async Task ServesFileInlineAsAttachmentAndByRange()
    {
        await using var server = new TestServer();
        server.WriteFile("notes/a.txt", "0123456789");
        await server.StartAsync();

        var inline = await server.Client.GetAsync("/api/file?share=media&path=notes/a.txt");
        Assert.Equal(HttpStatusCode.OK, inline.StatusCode);
        Assert.Equal("text/plain", inline.Content.Headers.ContentType!.MediaType);
        // Without download=true the file is sent inline, with no Content-Disposition header.
        Assert.Null(inline.Content.Headers.ContentDisposition);
        Assert.Equal("0123456789", await inline.Content.ReadAsStringAsync());

        var download = await server.Client.GetAsync("/api/file?share=media&path=notes/a.txt&download=true");
        Assert.Equal(("attachment", "a.txt"), (download.Content.Headers.ContentDisposition!.DispositionType,
            download.Content.Headers.ContentDisposition.FileName));

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/file?share=media&path=notes/a.txt");
        // RangeHeaderValue(2, 4) is inclusive, so the server returns bytes 2, 3 and 4 of
        // 0123456789, that is 234, with the total length of 10 in Content-Range.
        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(2, 4);
        var partial = await server.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        Assert.Equal("bytes 2-4/10", partial.Content.Headers.ContentRange!.ToString());
        Assert.Equal("234", await partial.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UploadsMakesFoldersAndDeletes()
    {
        await using var server = new TestServer();
        server.WriteFile("full/keep.txt");
        await server.StartAsync(s =>
        {
            s.AllowWrite = true;
            s.Shares[0].AllowWrite = true;
            // Writing needs both the server-wide flag and the share's flag; locked is added
            // without its share flag, so uploads to it get 403 below.
            AddShare(server, s, "locked");
        });
        // Builds a new multipart form for each request, with the part named file and the file name
        // up.txt, which the server keeps as the upload's name.
        MultipartFormDataContent Form() => new() { { new StringContent("uploaded"), "file", "up.txt" } };

        var upload = await server.Client.PostAsync("/api/upload?share=media&path=full", Form());
        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
        // The reported path is the target folder joined with the uploaded file name.
        Assert.Equal("full/up.txt", (await upload.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("uploaded")[0].GetProperty("path").GetString());
        Assert.Equal("uploaded", File.ReadAllText(Path.Combine(server.ShareDir, "full", "up.txt")));
        Assert.Equal(HttpStatusCode.Forbidden, await Status(server, HttpMethod.Post, "/api/upload?share=locked&path=", Form()));

        // A single mkdir call creates the missing intermediate folder as well, giving both new and
        // new/inner.
        Assert.Equal(HttpStatusCode.OK, await Status(server, HttpMethod.Post, "/api/mkdir?share=media&path=new/inner"));
        Assert.True(Directory.Exists(Path.Combine(server.ShareDir, "new", "inner")));

        Assert.Equal(HttpStatusCode.OK, await Status(server, HttpMethod.Delete, "/api/file?share=media&path=full/up.txt"));
        Assert.Equal(HttpStatusCode.OK, await Status(server, HttpMethod.Delete, "/api/file?share=media&path=new/inner"));
        // The empty folder new/inner could be deleted, but full still holds keep.txt and gets 409.
        Assert.Equal(HttpStatusCode.Conflict, await Status(server, HttpMethod.Delete, "/api/file?share=media&path=full"));
        Assert.False(File.Exists(Path.Combine(server.ShareDir, "full", "up.txt")));
        Assert.False(Directory.Exists(Path.Combine(server.ShareDir, "new", "inner")));

        // An empty share root must survive every spelling of itself.
        Directory.Delete(Path.Combine(server.ShareDir, "full"), recursive: true);
        Directory.Delete(Path.Combine(server.ShareDir, "new"));
        // Each spelling resolves to the share root itself, which must never be deleted, even once
        // it is empty.
        foreach (string root in new[] { "", ".", "new/..", "./." })
            Assert.NotEqual(HttpStatusCode.OK, await Status(server, HttpMethod.Delete, $"/api/file?share=media&path={root}"));
        Assert.True(Directory.Exists(server.ShareDir));
    }

    [Fact]
    public async Task ThumbnailOfAnImageIsTheImage()
    {
        await using var server = new TestServer();
        // These ffmpeg arguments render a single 64 by 48 test frame; the requested width of 100
        // is wider than the picture, and the response must be the original file's bytes unchanged.
        string picture = server.MakeMedia("pics/frame.png", "-f", "lavfi", "-i", "testsrc=s=64x48", "-frames:v", "1");
        await server.StartAsync();

        var response = await server.Client.GetAsync("/api/thumbnail?share=media&path=pics/frame.png&width=100");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("image/png", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal(File.ReadAllBytes(picture), await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task VideoLibrarySearchesSortsPagesAndRescans()
    {
        await using var server = new TestServer();
        server.WriteFile("cats/tabby.mkv", "12345");
        // notes.txt is not a video, so the library holds three items: tabby.mkv, rex.mp4 and
        // zebra.ts.
        server.WriteFile("cats/notes.txt", "not a video");
        server.WriteFile("dogs/rex.mp4", "123");
        server.WriteFile("zebra.ts", "1234567");
        await server.StartAsync();

        var all = await Json(server, "/api/video/library?sort=largest");
        Assert.Equal(3, all.GetProperty("totalCount").GetInt32());
        // Largest orders by size: zebra.ts at 7 bytes, tabby.mkv at 5, rex.mp4 at 3.
        Assert.Equal(["zebra.ts", "cats/tabby.mkv", "dogs/rex.mp4"], Names(all.GetProperty("items"), "relativePath"));
        Assert.Equal("Media", all.GetProperty("items")[0].GetProperty("shareName").GetString());

        // The name sort uses the file name, not the path: rex.mp4, tabby.mkv, zebra.ts, so offset
        // 1 with limit 1 gives tabby.mkv, while totalCount still counts all three.
        var page = await Json(server, "/api/video/library?sort=name&offset=1&limit=1");
        Assert.Equal(3, page.GetProperty("totalCount").GetInt32());
        Assert.Equal(["tabby.mkv"], Names(page.GetProperty("items")));
        // The search words are matched against the item, and cats tab finds only cats/tabby.mkv.
        Assert.Equal(["cats/tabby.mkv"], Names((await Json(server, "/api/video/library?search=cats%20tab")).GetProperty("items"), "relativePath"));

        server.WriteFile("cats/later.webm");
        // A video written after start is not counted until the rescan, so the library is served
        // from an index rather than read live.
        Assert.Equal(3, (await Json(server, "/api/video/library")).GetProperty("totalCount").GetInt32());
        Assert.Equal(HttpStatusCode.OK, await Status(server, HttpMethod.Post, "/api/video/rescan"));
        Assert.Equal(4, (await Json(server, "/api/video/library")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task StartNeedsAnEnabledShareWhoseFolderExists()
    {
        await using (var none = new TestServer())
        {
            // Disabling the only share leaves none enabled, which fails start with
            // InvalidOperationException.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => none.StartAsync(s => s.Shares[0].Enabled = false));
            Assert.Contains("No enabled share", error.Message);
        }
        await using (var gone = new TestServer())
        {
            // A share folder that does not exist fails start with its path in the message and
            // leaves the host Faulted.
            var error = await Assert.ThrowsAsync<DirectoryNotFoundException>(() =>
                gone.StartAsync(s => s.Shares[0].Path = Path.Combine(gone.Root, "gone")));
            Assert.Contains(Path.Combine(gone.Root, "gone"), error.Message);
            Assert.Equal(ServerState.Faulted, gone.Host.State);
        }
        // A host built on a settings file with shares, as auto-start builds it, starts without ApplySettings.
        await using var server = new TestServer();
        // A host made by Create() from the settings file starts directly; the object StartAsync
        // returns reports Running, and so does server.Host.
        Assert.Equal(ServerState.Running, (await server.Create().StartAsync()).State);
        Assert.Equal(ServerState.Running, server.Host.State);
        Assert.Equal("media", Names((await Json(server, "/api/shares")).GetProperty("shares"), "id").Single());
    }

    [Fact]
    public async Task TraversalAndAbsolutePathsAreRefused()
    {
        await using var server = new TestServer();
        server.WriteFile("sub/in.txt", "inside");
        File.WriteAllText(Path.Combine(server.Root, "secret.txt"), "outside");
        await server.StartAsync();
        string outside = Path.Combine(server.Root, "secret.txt");

        // Each path would leave the share or name something outside it: parent steps with either
        // slash, an absolute path to the real secret.txt, rooted and drive-relative Windows forms,
        // and an alternate data stream suffix. All must give 404, as a missing file does, and
        // EscapeDataString makes slashes and colons reach the server intact.
        foreach (string path in new[] { "../secret.txt", "..\\secret.txt", "sub/../../secret.txt", "sub/..", outside,
                     "/etc/hostname", "\\secret.txt", "C:\\secret.txt", "C:secret.txt", "sub/in.txt:stream" })
            Assert.Equal(HttpStatusCode.NotFound,
                await Status(server, HttpMethod.Get, $"/api/file?share=media&path={Uri.EscapeDataString(path)}"));
        // An unknown share id is also 404.
        Assert.Equal(HttpStatusCode.NotFound, await Status(server, HttpMethod.Get, "/api/file?share=other&path=sub/in.txt"));

        // Back slashes, a case-insensitive share id and redundant separators still resolve inside.
        foreach (string path in new[] { "sub\\in.txt", "sub//in.txt", "./sub/in.txt" })
            Assert.Equal("inside", await server.Client.GetStringAsync($"/api/file?share=MEDIA&path={Uri.EscapeDataString(path)}"));
    }
}
