/*
 * Publishes a description of the server at three routes: a JSON document, an HTML page and a
 * redirect to the JSON. BuildDocument builds an anonymous object from ServerContext state
 * (settings, auth, shares, transcoder, mDNS, certificate), from the request's scheme and host, and
 * from each registered module's Describe entries. The JSON route serialises that object with
 * MetaJsonOptions. BuildHtml calls BuildDocument again, builds an endpoint table from the same
 * module descriptions and embeds the escaped JSON. Nothing is cached, so every request rebuilds
 * the document and the time, uptime and feature flags are current for that request.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileServer.Core.Media;
using Microsoft.AspNetCore.Http;

namespace FileServer.Core.Endpoints;

/// <summary>
/// Unauthenticated discovery. The JSON document is detailed and
/// self-describing rather than terse. An HTML rendering of the same document
/// is available for people.
/// </summary>
public sealed class MetaModule : IRouteModule
{
    /// <summary>
    /// This value becomes the "module" field on each of this module's rows in the JSON endpoint
    /// list, and the "name" field in the modules array.
    /// </summary>
    public string Name => "meta";
    /// <summary>
    /// Shown beside the name in the JSON modules array. The HTML page does not show it.
    /// </summary>
    public string Description =>
        "Unauthenticated service description and API documentation.";
    public int Order => 0;

    /// <summary>
    /// Null-valued properties are omitted, so fields such as discovery or container vanish from the
    /// JSON rather than appearing as null when the feature is off.
    /// </summary>
    private static readonly JsonSerializerOptions MetaJsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// The three handlers capture the context argument in their closures, so every request reads
    /// the same ServerContext. Values such as the transcoder state or the share count are read when
    /// the request arrives, not when the routes are mapped.
    /// </summary>
    public void MapRoutes(Microsoft.AspNetCore.Routing.IEndpointRouteBuilder routes, ServerContext context)
    {
        // Results.Json uses MetaJsonOptions instead of the default serializer settings, so this
        // response is indented and leaves out null members. Switching to the defaults would bring
        // back keys with null values, such as discovery and container.
        routes.MapGet("/api/meta", (HttpContext http) =>
            Results.Json(BuildDocument(context, http), MetaJsonOptions));

        // The charset in the content type matches the meta charset tag that BuildHtml writes, so
        // the page decodes the same way whether the browser reads the header or the tag.
        routes.MapGet("/meta", (HttpContext http) =>
            Results.Content(BuildHtml(context, http), "text/html; charset=utf-8"));

        // A conventional discovery location, for tools that probe it.
        routes.MapGet("/.well-known/fileserver", () => Results.Redirect("/api/meta", false, false));
    }

    // -- the document ---------------------------------------------------

    private static object BuildDocument(ServerContext context, HttpContext http)
    {
        // Scheme and host come from the incoming request, so baseUrl reflects whatever host the
        // client used; behind a proxy it is the proxy-facing value only if forwarded headers were
        // applied earlier.
        var scheme = http.Request.Scheme;
        var hostname = http.Request.Host.ToString();
        // No path base and no trailing slash are added. Clients can append the documented absolute
        // paths, such as "/api/meta", directly to this value.
        var self = $"{scheme}://{hostname}";

        // The transcoder is read several times while the object is built. When SelectedEncoder is
        // null, container is null and is omitted, initSegment is false and hardwareAcceleration is
        // false. Elsewhere, uptimeSeconds truncates through the int cast, so 90.9 seconds is
        // reported as 90. Discovery is null, and so omitted, unless mDNS is advertising.
        var transcoder = context.Transcoder;

        // The anonymous object's property names become the JSON keys verbatim, so renaming one
        // changes the published contract for every client.
        return new
        {
            service = "golden-file-server",
            apiVersion = "1.0",
            server = new { product = "Gloss Media Server", softwareVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0" },
            serverName = context.Settings.ServerName,
            installationId = context.Settings.InstallationId,
            baseUrl = self,
            serverTimeUtc = DateTimeOffset.UtcNow,
            uptimeSeconds = (int)(DateTimeOffset.UtcNow - context.StartedUtc).TotalSeconds,

            authentication = new
            {
                scheme = "shared-password",
                passwordRequired = context.Auth.PasswordConfigured,
                loginEndpoint = "/api/auth/login",
                loginMethod = "POST a JSON body of {\"password\":\"...\"} to the login endpoint. The response contains a bearer token, and the same token is also set as an HttpOnly cookie so that plain <video> and <img> requests authenticate without JavaScript.",
                headerHeader = "Authorization: Bearer <token>",
                playbackUrls = new
                {
                    endpoint = "/api/playback/url",
                    session = "pt",
                    tokenScope = "a single share and path",
                    lifetimeHours = context.Settings.PlaybackTokenHours,
                    purpose = "A capability URL for devices that cannot authenticate: Chromecast, smart TVs, external players. The credential travels in the URL and is bound to one file, so a leaked link exposes that video and nothing else. Playlists fetched with one come back with tokenised segment URLs. Revoked by changing the shared password."
                },
                cookieName = context.Auth.CookieName,
                tokenLifetimeHours = context.Settings.SessionLifetimeHours,
                rateLimited = "Failed logins are rate limited per client IP with exponential backoff up to 15 minutes."
            },

            capabilities = new
            {
                playlistGeneration = true,
                hlsPlaylists = true,
                writablePlaylists = context.Shares.ServerAllowsWrite,
                httpRangeRequests = true,
                chromecastOriginalFile = true,
                transcoding = transcoder.IsReady,
                adaptiveBitrate = true,
                audioTracks = transcoder.Tools is not null,
                audioExtraction = transcoder.Tools is not null,
                directStream = transcoder.IsReady,
                hlsSegmentation = "HLS (RFC 8216)",
                tls = context.Certificate != null,
                discovery = context.Mdns.IsAdvertising ? "_goldenfs._tcp" : null,
                discoveryHostname = context.Mdns.HostName,
                playlistCount = context.Shares.All.Count
            },

            thumbnails = new
            {
                supported = transcoder.Tools is not null,
                endpoint = "/api/thumbnail",
                outputContentType = "image/jpeg",
                defaultWidth = 320,
                defaultQuality = 80,
                maximumWidth = 1280,
                cacheMaxMegabytes = context.Settings.Transcode.ThumbnailCacheMaxMegabytes,
                cacheMaxAgeDays = context.Settings.Transcode.ThumbnailCacheMaxAgeDays,
                purpose = "Video APIs return versioned thumbnailUrl values. Generated poster frames are cached on disk, concurrent misses are coalesced, and HTTP responses include ETag/Last-Modified validators."
            },

            audio = new
            {
                endpoint = "/api/audio/stream",
                formats = AudioExtractor.Formats.Select(f => new
                {
                    id = f.Id,
                    label = f.DisplayName,
                    contentType = f.MimeType,
                    use = f.Purpose
                }),
                defaultFormat = "pcm16k",
                intendedFor = "Audio can be pulled without the video. pcm16k yields 16 kHz mono PCM WAV, the input format Whisper-class speech models expect, so transcription and dubbing pipelines need no further conversion."
            },

            transcoding = new
            {
                defaultDelivery = "hls",
                playlistType = "vod",
                segmentSeconds = transcoder.SegmentSeconds,
                container = transcoder.SelectedEncoder is null ? null :
                    EncoderCatalog.ContainerFor(transcoder.SelectedEncoder) == SegmentContainer.FragmentedMp4 ? "fmp4" : "mpegts",
                initSegment = transcoder.SelectedEncoder is not null &&
                    EncoderCatalog.ContainerFor(transcoder.SelectedEncoder) == SegmentContainer.FragmentedMp4,
                audioCodec = "aac",

                selectedEncoder = transcoder.SelectedEncoder?.FfmpegName,
                selectedEncoderLabel = transcoder.SelectedEncoder?.DisplayName,
                hardwareAcceleration = transcoder.SelectedEncoder?.IsHardware ?? false,
                maxConcurrent = transcoder.MaxConcurrent,
                maxLadderHeight = transcoder.MaxLadderHeight,

                ladder = new
                {
                    masterPlaylist = "/api/video/hls/master.m3u8",
                    note = "The master playlist offers a bounded set of rungs whose segment boundaries align, so a player may switch level at any boundary. Rungs are capped by both the source resolution and what the selected encoder can sustain.",
                    qualityVariants = true
                },

                rungs = QualityPresets.All.Select(p => new
                {
                    id = p.Id,
                    label = p.DisplayName,
                    height = p.Height,
                    videoBitrateKbps = p.VideoBitrateKbps,
                    audioBitrateKbps = p.AudioBitrateKbps,
                    guidance = p.Guidance
                }),

                suggestedFlow = new[]
                {
                    "GET /api/video/info to get duration, resolution, audio tracks, direct-stream availability and Chromecast direct-play compatibility.",
                    "directPlayUrl is returned for every resolved video. directPlayable means the original file fits the Chromecast Ultra direct-play profile; browserDirectPlayable is the separate conservative HTML5-browser flag. The server returns the URLs and the client chooses the playback route.",
                    "Check video.container before playing. When it is fmp4 the media playlist carries an EXT-X-MAP init segment that must be fetched first; a player that ignores it decodes audio and shows nothing.",
                    "Otherwise GET /api/video/hls/index.m3u8?share=..&path=..&quality=.. and hand the URL to any HLS player.",
                    "For adaptive bitrate, GET /api/video/hls/master.m3u8 with the same parameters and let the player choose."
                }
            },

            modules = context.Modules.Select(m => new { name = m.Name, description = m.Description }),

            endpoints = context.Modules
                .SelectMany(m => m.Describe().Select(d => new
                {
                    module = m.Name,
                    method = d.Method,
                    path = d.Path,
                    summary = d.Summary,
                    requiresAuth = d.RequiresAuth,
                    parameters = d.Parameters?.Select(p => new
                    {
                        name = p.Name,
                        @in = p.In,
                        type = p.Type,
                        required = p.Required,
                        description = p.Description
                    }),
                    notes = d.Notes,
                    responseExample = d.ResponseExample
                }))
                .OrderBy(e => e.path)
                .ThenBy(e => e.method),

            conventions = new[]
            {
                "All paths in this API are virtual: {shareId} identifies a shared folder and {path} is relative to it. Absolute and traversal paths are rejected.",
                "Byte-range requests are supported on every file endpoint, so seeking and resumable downloads work.",
                "This meta document is the only endpoint that never requires authentication."
            }
        };
    }

    /// <summary>
    /// These entries feed both the JSON endpoint list and the HTML table, so each route mapped
    /// above needs a matching entry here.
    /// </summary>
    public IEnumerable<EndpointDoc> Describe()
    {
        // Named arguments set RequiresAuth to false and attach a note. In the HTML table this row
        // is labelled "open", and the note appears under the summary.
        yield return new EndpointDoc("GET", "/api/meta",
            "This document: service description, capabilities and the full endpoint list.",
            RequiresAuth: false,
            Notes: "Intentionally reveals no information about shared content.");
        // The positional false is RequiresAuth, so this row is also marked open in both the JSON
        // list and the table.
        yield return new EndpointDoc("GET", "/meta", "Human-readable rendering of the meta document.", false);
        // The route above calls Results.Redirect with permanent and preserveMethod both false,
        // which sends a temporary 302. Clients are therefore not told to cache the move to
        // /api/meta permanently.
        yield return new EndpointDoc("GET", "/.well-known/fileserver", "Discovery alias that redirects to /api/meta.", false);
    }

    // -- HTML rendering -------------------------------------------------

    // Kept self-contained: no external assets, no framework, nothing to break
    // when the server is behind a proxy or offline.
    private static string BuildHtml(ServerContext context, HttpContext http)
    {
        // The HTML page re-serialises the same document with the same options, so the embedded
        // JSON matches /api/meta byte for byte apart from the per-request time and uptime.
        string json = JsonSerializer.Serialize(BuildDocument(context, http), MetaJsonOptions);

        // The whole page is built in memory and returned as one string. The appends must stay in
        // order because each fragment opens or closes elements that the next ones depend on.
        var sb = new StringBuilder();
        // The doctype keeps browsers in standards mode. The viewport tag stops mobile browsers
        // from rendering a zoomed-out desktop-width page.
        sb.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n");
        sb.Append("<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n");
        sb.Append("<title>API - Gloss Media Server</title>\n");
        // The raw string literal holds the stylesheet inline. The system colours Canvas and
        // CanvasText, together with color-scheme light dark, make the page follow the viewer's
        // light or dark theme. The color-mix borders and backgrounds are derived from CanvasText,
        // so they stay visible in both themes.
        sb.Append("""
<style>
  :root { color-scheme: light dark; }
  body { font-family: ui-sans-serif, system-ui, -apple-system, "Segoe UI", sans-serif;
         margin: 0; padding: 2rem 1.25rem; line-height: 1.55;
         background: Canvas; color: CanvasText; }
  main { max-width: 60rem; margin: 0 auto; }
  h1 { font-size: 1.6rem; margin: 0 0 .25rem; }
  h2 { font-size: 1.1rem; margin: 2rem 0 .75rem; }
  .sub { opacity: .7; margin: 0 0 1.5rem; }
  table { border-collapse: collapse; width: 100%; font-size: .9rem; }
  th, td { text-align: left; padding: .5rem .6rem; border-bottom: 1px solid color-mix(in srgb, CanvasText 15%, transparent); vertical-align: top; }
  th { font-weight: 600; opacity: .75; }
  code { font-family: ui-monospace, "Cascadia Code", Consolas, monospace; font-size: .875em; }
  .m { font-weight: 600; padding: .1rem .4rem; border-radius: .25rem; font-size: .75rem;
       background: color-mix(in srgb, CanvasText 12%, transparent); }
  .open { color: #1a7f37; font-weight: 600; }
  pre { background: color-mix(in srgb, CanvasText 7%, transparent); padding: 1rem;
        border-radius: .5rem; overflow-x: auto; font-size: .8rem; }
  details { margin-top: 1rem; }
</style>
</head>
<body><main>
""");
        // The heading shows the configured server name, while the title above uses a fixed product
        // name. The name is escaped because it is settings text that could contain markup
        // characters.
        sb.Append($"<h1>{Escape(context.Settings.ServerName)}</h1>");
        // This line is static text. It is not generated from the endpoint descriptions, so it has
        // to be edited by hand if the route or its access changes.
        sb.Append("<p class=\"sub\">Machine-readable description at <code>/api/meta</code>. No password required for this page.</p>");

        // The four header cells match the four cells written for each row below: method, path,
        // auth and summary. Adding a column means changing both places.
        sb.Append("<h2>Endpoints</h2><table><thead><tr><th>Method</th><th>Path</th><th>Auth</th><th>Summary</th></tr></thead><tbody>");
        // Describe is called again here, separately from the JSON document. Iterator
        // implementations such as the one above regenerate their entries on each call, so the
        // table and the embedded JSON are built from separate enumerations.
        foreach (var module in context.Modules)
        {
            // Sorted by path within each module only; modules keep their registration order,
            // unlike the JSON list which sorts across all modules by path then method.
            foreach (var e in module.Describe().OrderBy(d => d.Path))
            {
                // The method is appended unescaped, unlike path, summary and notes.
                sb.Append("<tr><td><span class=\"m\">").Append(e.Method).Append("</span></td>");
                // Paths pass through Escape. A documented path containing "&" or "<" renders as
                // literal text instead of being read as markup.
                sb.Append("<td><code>").Append(Escape(e.Path)).Append("</code></td>");
                // A false RequiresAuth is rendered with the "open" class, which the stylesheet
                // above shows in green and bold. Protected endpoints get the plain word "required"
                // with no styling.
                sb.Append("<td>").Append(e.RequiresAuth ? "required" : "<span class=\"open\">open</span>").Append("</td>");
                // The summary cell is left open on purpose so that the optional notes can be
                // appended inside the same cell before it is closed.
                sb.Append("<td>").Append(Escape(e.Summary));
                // Notes is optional on EndpointDoc; the extra line is written only when it has
                // text.
                if (!string.IsNullOrEmpty(e.Notes))
                    sb.Append("<br><small style=\"opacity:.7\">").Append(Escape(e.Notes)).Append("</small>");
                // This closes the summary cell and the row on every iteration, whether or not
                // notes were written.
                sb.Append("</td></tr>");
            }
        }
        // The table is closed only after every module's rows have been written, so all modules
        // share one table under one header.
        sb.Append("</tbody></table>");

        // The whole JSON is escaped so quotes and angle brackets in values render as text inside
        // the pre block.
        sb.Append("<details><summary>Full JSON document</summary><pre>")
          .Append(Escape(json)).Append("</pre></details>");
        // This closes the main, body and html elements opened in the style block and the head
        // section above, which keeps the document well formed.
        sb.Append("</main></body></html>");
        // The resulting string is the whole response body. MapRoutes sends it as text/html with
        // UTF-8, matching the charset declared in the head.
        return sb.ToString();
    }

    /// <summary>
    /// Used on every interpolated string in the page; a null argument throws, so callers must pass
    /// non-null text.
    /// </summary>
    private static string Escape(string value) =>
        value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
