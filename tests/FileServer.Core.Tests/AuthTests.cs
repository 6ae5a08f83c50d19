/*
 * Integration tests for the authentication gate on a running TestServer. Each test logs in or
 * mints tokens and then checks which routes accept which credentials. A session token can travel
 * as a bearer header or as the gfs_session cookie. A playback token travels in the pt query
 * parameter and is bound to one file or one HLS session. The tests also cover login throttling,
 * what changing the password and signing key does to tokens already issued, and start-up being
 * refused when the server listens on all interfaces with no password.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FileServer.Core.Security;

namespace FileServer.Core.Tests;

public class AuthTests
{
    /// <summary>
    /// Every server started by RunWithPasswordAsync stores the hash of this value, so LoginAsync
    /// with it is the only login that succeeds.
    /// </summary>
    private const string Password = "correct horse battery";

    /// <summary>
    /// Configures the server before it starts, so the password is in force for every request the
    /// test sends.
    /// </summary>
    private static Task<TestServer> RunWithPasswordAsync() =>
        TestServer.RunAsync(settings => settings.PasswordHash = PasswordHasher.Hash(Password));

    /// <summary>
    /// The anonymous object serialises to a JSON body with a single password property.
    /// </summary>
    private static Task<HttpResponseMessage> LoginAsync(TestServer server, string password) =>
        server.Client.PostAsJsonAsync("/api/auth/login", new { password });

    /// <summary>
    /// Logs in with the right password and returns the token field of the JSON reply. The same
    /// token is later sent as a bearer header or as the cookie value.
    /// </summary>
    private static async Task<string> SessionAsync(TestServer server)
    {
        using var response = await LoginAsync(server, Password);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return body.RootElement.GetProperty("token").GetString()!;
    }

    /// <summary>
    /// With only the URL given, the request carries no credentials, which is how the tests build
    /// anonymous requests.
    /// </summary>
    private static Task<HttpResponseMessage> SendAsync(TestServer server, string url, string? bearer = null,
        string? cookie = null, HttpMethod? method = null)
    {
        var request = new HttpRequestMessage(method ?? HttpMethod.Get, url);
        if (bearer != null) request.Headers.Authorization = new("Bearer", bearer);
        // Puts the token into the gfs_session cookie by hand, the same cookie the login reply
        // sets.
        if (cookie != null) request.Headers.Add("Cookie", $"gfs_session={cookie}");
        return server.Client.SendAsync(request);
    }

    /// <summary>A playback token as /api/playback/url mints it, from the host's own settings.</summary>
    private static string MintPlaybackToken(TestServer server, string resource)
    {
        // A separate AuthService configured from the server's own settings signs with the same
        // key, so the server accepts its tokens. The result is escaped so it can go straight into
        // a pt query parameter.
        var auth = new AuthService();
        auth.Configure(server.Settings);
        return Uri.EscapeDataString(auth.IssuePlaybackToken(resource));
    }

    [Fact]
    public async Task LoginLogoutAndStatus()
    {
        await using var server = await RunWithPasswordAsync();

        // Before login the status reports not authenticated, yet it still shows that a password is
        // configured.
        using var status = await server.Client.GetFromJsonAsync<JsonDocument>("/api/auth/status");
        Assert.False(status!.RootElement.GetProperty("authenticated").GetBoolean());
        Assert.True(status.RootElement.GetProperty("passwordConfigured").GetBoolean());

        using var login = await LoginAsync(server, Password);
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        using var body = JsonDocument.Parse(await login.Content.ReadAsStringAsync());
        string token = body.RootElement.GetProperty("token").GetString()!;
        Assert.Equal("Bearer", body.RootElement.GetProperty("tokenType").GetString());
        // Sessions last one day: 24 × 3600 = 86400 seconds.
        Assert.Equal(24 * 3600, body.RootElement.GetProperty("expiresInSeconds").GetInt32());
        // The single Set-Cookie header must carry the same token as the JSON body and be marked
        // httponly.
        string cookie = login.Headers.GetValues("Set-Cookie").Single();
        Assert.StartsWith($"gfs_session={token};", cookie);
        Assert.Contains("httponly", cookie);

        using var signedIn = await SendAsync(server, "/api/auth/status", bearer: token);
        Assert.Contains("\"authenticated\":true", await signedIn.Content.ReadAsStringAsync());

        // Logout is sent with no credentials. It must still succeed and answer with an emptied
        // gfs_session cookie.
        using var logout = await server.Client.PostAsync("/api/auth/logout", null);
        Assert.Equal(HttpStatusCode.OK, logout.StatusCode);
        Assert.StartsWith("gfs_session=;", logout.Headers.GetValues("Set-Cookie").Single());

        using var wrong = await LoginAsync(server, "wrong password");
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        HttpResponseMessage? throttled = null;
        // After the first wrong password returns 401, up to 12 more wrong attempts are made,
        // stopping at the first 429. The 429 must carry a Retry-After of at least one second.
        for (int attempt = 0; attempt < 12 && throttled?.StatusCode != HttpStatusCode.TooManyRequests; attempt++)
            throttled = await LoginAsync(server, "wrong password");
        Assert.Equal(HttpStatusCode.TooManyRequests, throttled!.StatusCode);
        Assert.True(int.Parse(throttled.Headers.GetValues("Retry-After").Single()) >= 1);

        // A second server with no password hash answers a login with 503 instead of 401.
        await using var open = await TestServer.RunAsync();
        using var notConfigured = await LoginAsync(open, Password);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, notConfigured.StatusCode);
    }

    [Fact]
    public async Task ProtectedRoutesNeedBearerOrCookie()
    {
        await using var server = await RunWithPasswordAsync();
        server.WriteFile("a.txt");
        string token = await SessionAsync(server);
        // For each route, an anonymous request must get 401 with error "unauthorized". The same
        // request must get 200 with the token either as a bearer header or as a cookie.
        string[] routes =
        [
            "/api/shares", "/api/browse?share=media&path=", "/api/search?query=a.txt", "/api/file?share=media&path=a.txt",
            "/api/system/status", "/api/monitor/streams", "/api/video/sessions", "/api/connectivity", "/api/tls/info",
            "/api/audio/formats",
        ];
        foreach (string route in routes)
        {
            using var anonymous = await SendAsync(server, route);
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
            Assert.Equal("unauthorized", (await anonymous.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
            using var bearer = await SendAsync(server, route, bearer: token);
            Assert.True(bearer.StatusCode == HttpStatusCode.OK, $"{route} with bearer: {bearer.StatusCode}");
            using var cookie = await SendAsync(server, route, cookie: token);
            Assert.True(cookie.StatusCode == HttpStatusCode.OK, $"{route} with cookie: {cookie.StatusCode}");
        }
        // An anonymous DELETE on a file is refused as well.
        using var delete = await SendAsync(server, "/api/file?share=media&path=a.txt", method: HttpMethod.Delete);
        Assert.Equal(HttpStatusCode.Unauthorized, delete.StatusCode);
    }

    [Fact]
    public async Task MetaAnswersWithoutSession()
    {
        await using var server = await RunWithPasswordAsync();

        // /api/meta answers without a session and tells clients that a password is required.
        using var meta = await server.Client.GetFromJsonAsync<JsonDocument>("/api/meta");
        Assert.True(meta!.RootElement.GetProperty("authentication").GetProperty("passwordRequired").GetBoolean());
        using var html = await server.Client.GetAsync("/meta");
        Assert.Equal(HttpStatusCode.OK, html.StatusCode);
        using var wellKnown = await server.Client.GetAsync("/.well-known/fileserver");
        Assert.Equal(HttpStatusCode.OK, wellKnown.StatusCode);
        // The request URI on the response ends at /api/meta, so the well-known path leads to the
        // meta route.
        Assert.Equal("/api/meta", wellKnown.RequestMessage!.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task PlaybackTokenOpensOnlyItsFileUntilPasswordChanges()
    {
        await using var server = await RunWithPasswordAsync();
        // The arguments go to MakeMedia to build a one-second test video. other.mp4 is plain text
        // and exists only so the token can be tried against a second file.
        string movie = server.MakeMedia("Films/movie.mp4", "-f", "lavfi", "-i", "testsrc=d=1:size=160x120");
        server.WriteFile("Films/other.mp4", "other");
        string session = await SessionAsync(server);
        // The encoder is set before InitialiseTranscoderAsync runs.
        server.Settings.Transcode.CachedEncoder = "libx264";
        await server.Host.InitialiseTranscoderAsync();
        using var minted = await SendAsync(server, "/api/playback/url?share=media&path=Films%2Fmovie.mp4", bearer: session);
        using var playback = JsonDocument.Parse(await minted.Content.ReadAsStringAsync());
        // The token is escaped once here so it can be appended to query strings below as pt.
        string pt = Uri.EscapeDataString(playback.RootElement.GetProperty("token").GetString()!);
        string directPlayUrl = playback.RootElement.GetProperty("directPlayUrl").GetString()!;

        // directPlayUrl is fetched with no bearer or cookie, so only its own token admits it. The
        // body must match the file byte for byte.
        using var direct = await SendAsync(server, directPlayUrl);
        Assert.Equal(await File.ReadAllBytesAsync(movie), await direct.Content.ReadAsByteArrayAsync());
        Assert.Equal("*", direct.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // A cross-origin preflight that asks to send Range must get 204 and name Range among the
        // allowed headers.
        using var preflight = new HttpRequestMessage(HttpMethod.Options, directPlayUrl);
        preflight.Headers.Add("Origin", "https://receiver.example");
        preflight.Headers.Add("Access-Control-Request-Method", "GET");
        preflight.Headers.Add("Access-Control-Request-Headers", "range");
        using var preflightResponse = await server.Client.SendAsync(preflight);
        Assert.Equal(HttpStatusCode.NoContent, preflightResponse.StatusCode);
        Assert.Contains("Range", preflightResponse.Headers.GetValues("Access-Control-Allow-Headers").Single());

        // A token minted for movie.mp4 must not open a different file, browse the folder, or mint
        // another playback URL.
        foreach (string refused in new[]
        {
            $"/api/file?share=media&path=Films%2Fother.mp4&pt={pt}", $"/api/browse?share=media&path=Films&pt={pt}",
            $"/api/playback/url?share=media&path=Films%2Fmovie.mp4&pt={pt}",
        })
        {
            using var response = await SendAsync(server, refused);
            Assert.True(response.StatusCode == HttpStatusCode.Unauthorized, $"{refused}: {response.StatusCode}");
        }

        // Changes both the password hash and the signing key and applies them to the running host.
        var settings = server.Settings;
        settings.PasswordHash = PasswordHasher.Hash("another long password");
        settings.TokenSigningKey = TokenService.NewSigningKey();
        server.Host.ApplySettings(settings);
        // After that, the old playback URL and the old session token are both refused.
        using var oldPlayback = await SendAsync(server, directPlayUrl);
        Assert.Equal(HttpStatusCode.Unauthorized, oldPlayback.StatusCode);
        using var oldSession = await SendAsync(server, "/api/shares", bearer: session);
        Assert.Equal(HttpStatusCode.Unauthorized, oldSession.StatusCode);
    }

    [Fact]
    public async Task PlusInFolderNameReachesThatFolder()
    {
        await using var server = await RunWithPasswordAsync();
        server.WriteFile("C++ notes/read me.txt", "plus");
        // The resource names the path with literal plus signs and a space, the same way the server
        // would see the folder.
        string pt = MintPlaybackToken(server, AuthService.FileResource("media", "C++ notes/read me.txt"));

        // In the query, "+" stays unescaped and the space is "%20". The file must still be read
        // from "C++ notes" and not from a folder whose pluses were read as spaces.
        using var response = await SendAsync(server, $"/api/file?share=media&path=C++%20notes/read%20me.txt&pt={pt}");

        Assert.Equal("plus", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task StartRefusedOnAllInterfacesWithoutPassword()
    {
        // The server is created but not started, so StartAsync is called directly and its
        // exception can be caught.
        await using var server = new TestServer();
        server.Create(settings => settings.BindAddress = "0.0.0.0");

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => server.Host.StartAsync());

        Assert.Contains("authentication disabled", refused.Message);
        Assert.Equal(ServerState.Faulted, server.Host.State);
    }

    [Fact]
    public async Task GateRules()
    {
        await using var server = await RunWithPasswordAsync();
        server.WriteFile("poster.jpg", "jpeg");
        string session = await SessionAsync(server);

        // Open routes: the login flow, the certificate, the static client outside /api/.
        foreach (var (url, expected) in new[]
        {
            ("/api/auth/status", HttpStatusCode.OK), ("/api/tls/certificate", HttpStatusCode.NotFound),
            ("/missing.html", HttpStatusCode.NotFound), ("/API/SHARES", HttpStatusCode.Unauthorized),
        })
        {
            // /api/auth/status passes the gate. /api/tls/certificate passes it but has nothing to
            // serve over plain HTTP. /missing.html lies outside /api/ and gets a plain 404.
            // "/API/SHARES" is still gated, so the /api/ prefix match ignores case.
            using var response = await SendAsync(server, url);
            Assert.True(response.StatusCode == expected, $"{url}: {response.StatusCode}");
        }

        // Token scope: a file token is no session, a session token is no playback token, and a
        // session token opens the segments and init segment of that session only.
        string filePt = MintPlaybackToken(server, AuthService.FileResource("MEDIA", "./poster.jpg"));
        // A token for session "abc". It may open only that session's segment and init routes.
        string sessionPt = MintPlaybackToken(server, AuthService.SessionResource("abc"));
        // Rows are url, bearer, cookie, expected. The file token is minted for "MEDIA" and
        // "./poster.jpg" yet opens share=media&path=poster.jpg, so resources are compared after
        // normalising. Used as a bearer or cookie it gives no session. A session token in pt gives
        // no file. The "abc" routes return 410 because they pass the gate and find no such
        // session, while "abd" is refused at the gate.
        foreach (var (url, bearer, cookie, expected) in new (string, string?, string?, HttpStatusCode)[]
        {
            ($"/api/thumbnail?share=media&path=poster.jpg&pt={filePt}", null, null, HttpStatusCode.OK),
            ("/api/shares", Uri.UnescapeDataString(filePt), null, HttpStatusCode.Unauthorized),
            ("/api/shares", null, Uri.UnescapeDataString(filePt), HttpStatusCode.Unauthorized),
            ($"/api/file?share=media&path=poster.jpg&pt={Uri.EscapeDataString(session)}", null, null, HttpStatusCode.Unauthorized),
            ($"/api/video/hls/segment/0.ts?session=abc&pt={sessionPt}", null, null, HttpStatusCode.Gone),
            ($"/api/video/hls/init/abc.mp4?pt={sessionPt}", null, null, HttpStatusCode.Gone),
            ($"/api/video/hls/init/abd.mp4?pt={sessionPt}", null, null, HttpStatusCode.Unauthorized),
            // Cookie versus header: either carries the session, and a bad header does not void a good cookie.
            ("/api/shares", "not-a-token", session, HttpStatusCode.OK),
        })
        {
            // Either credential may be null, so one table covers bearer-only, cookie-only and
            // mixed requests.
            using var response = await SendAsync(server, url, bearer, cookie);
            Assert.True(response.StatusCode == expected, $"{url}: {response.StatusCode}");
        }
    }
}
