/*
 * Serves three read-only JSON endpoints over the shared folders: a list of shares, a one-level
 * listing of a folder, and a name search across share trees. Browse and search both turn absolute
 * paths back into share-relative ones through ShareRegistry.ToRelative. Both attach a thumbnail
 * URL to video files only when the transcoder reports tools, using the file's last-write ticks as
 * a version parameter. Browse entries are built as anonymous objects and ordered afterwards by
 * reading their properties through reflection, so the property names in the projections and in
 * Sort must match. Describe publishes the same three routes as documentation records.
 */
using FileServer.Core.Shares;
using Microsoft.AspNetCore.Routing;

namespace FileServer.Core.Endpoints;

/// <summary>Share listing and folder browsing.</summary>
public sealed class BrowseModule : IRouteModule
{
    public string Name => "browse";
    public string Description => "List shared folders and their contents.";
    public int Order => 20;

    public void MapRoutes(IEndpointRouteBuilder routes, ServerContext context)
    {
        // Every share is listed with its id, name and write flag, and no per-caller filtering
        // happens here.
        routes.MapGet("/api/shares", (ServerContext ctx) => Results.Ok(new
        {
            shares = ctx.Shares.All.Select(s => new
            {
                id = s.Id,
                name = s.Name,
                writable = s.AllowWrite
            })
        }));

        routes.MapGet("/api/browse", (string? share, string? path, string? sort, ServerContext ctx) =>
        {
            // TryResolve both checks that the share exists and yields the absolute folder path. A
            // false result and a missing directory give the same 404 body, so the response does
            // not say which part failed.
            if (!ctx.Shares.TryResolve(share, path, out var resolved, out var fullPath))
            {
                return NotFound();
            }

            // A path that resolves to a file rather than a folder also fails this check and gets
            // 404.
            if (!Directory.Exists(fullPath))
            {
                return NotFound();
            }

            List<object> folders;
            List<object> files;
            // Both lists are materialised with ToList inside the try, because enumeration errors
            // surface while iterating; without that they would escape later, during Sort.
            try
            {
                var directory = new DirectoryInfo(fullPath);
                // System entries and reparse points such as symlinks and junctions are left out of
                // the listing.
                folders = directory.EnumerateDirectories()
                    .Where(d => (d.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                    .Select(d => (object)new
                    {
                        name = d.Name,
                        path = ShareRegistry.ToRelative(resolved, d.FullName),
                        kind = "directory",
                        modifiedUtc = d.LastWriteTimeUtc
                    })
                    .ToList();

                files = directory.EnumerateFiles()
                    .Where(f => (f.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                    .Select(f =>
                    {
                        var relative = ShareRegistry.ToRelative(resolved, f.FullName);
                        var isVideo = FileTypes.IsVideo(f.Name);
                        string? thumbnail = null;
                        if (isVideo && ctx.Transcoder.Tools is not null)
                        {
                            // As an example, share id "a b" and relative path "x/y.mp4" give
                            // share=a%20b&path=x%2Fy.mp4. The v value changes whenever the file is
                            // rewritten, so an older thumbnail URL no longer matches.
                            thumbnail = $"/api/thumbnail?share={Uri.EscapeDataString(resolved.Id)}&path={Uri.EscapeDataString(relative)}&width=400&v={f.LastWriteTimeUtc.Ticks}";
                        }
                        return (object)new
                        {
                            name = f.Name,
                            path = relative,
                            kind = "file",
                            fileType = FileTypes.KindName(FileTypes.Classify(f.Name)),
                            sizeBytes = f.Length,
                            modifiedUtc = f.LastWriteTimeUtc,
                            contentType = FileTypes.GetMimeType(f.Name),
                            thumbnailUrl = thumbnail
                        };
                    })
                    .ToList();
            }
            catch (UnauthorizedAccessException)
            {
                // Permission failures get a distinct 403, so a client can tell an unreadable
                // folder from a missing one. Other I/O errors, such as the folder vanishing
                // mid-listing, map to 404.
                return Results.Json(new { error = "access_denied", message = "This folder cannot be read by the server process." }, statusCode: 403);
            }
            catch (IOException)
            {
                return NotFound();
            }

            // An empty relative path is the share root, which has no parent, so parentPath is null
            // there. One level down, ParentOf returns "", which names the root.
            var relativePath = ShareRegistry.ToRelative(resolved, fullPath);
            return Results.Ok(new
            {
                share = new { id = resolved.Id, name = resolved.Name, writable = resolved.AllowWrite },
                path = relativePath,
                parentPath = relativePath.Length == 0 ? (string?)null : ParentOf(relativePath),
                folders = Sort(folders, sort),
                files = Sort(files, sort)
            });
        });

        routes.MapGet("/api/search", (string query, string? share, int? limit, ServerContext ctx) =>
        {
            // Blank queries and single characters are rejected before any disk walk starts.
            if (string.IsNullOrWhiteSpace(query) || query.Length < 2)
            {
                return Results.BadRequest(new { error = "query_too_short", message = "Use at least 2 characters." });
            }

            // If limit is omitted it becomes 200, limit 0 becomes 1, and limit 5000 becomes 1000.
            var max = Math.Clamp(limit ?? 200, 1, 1000);
            var hits = new List<object>();
            foreach (var s in ctx.Shares.All)
            {
                // A missing or blank share value searches every share; otherwise the id comparison
                // ignores case.
                if (!string.IsNullOrWhiteSpace(share) && !s.Id.Equals(share, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Each share receives only the budget left over from earlier shares, so the total
                // never exceeds max.
                foreach (var hit in SearchShare(s, query, max - hits.Count, thumbnailsAvailable: ctx.Transcoder.Tools is not null))
                {
                    hits.Add(hit);
                }
                if (hits.Count >= max)
                {
                    break;
                }
            }
            // truncated is true whenever the cap was reached, including when exactly max matches
            // existed.
            return Results.Ok(new { query, count = hits.Count, truncated = hits.Count >= max, results = hits });
        });
    }

    /// <summary>Walk a share's tree, collecting names that contain the query. Bounded by the caller.</summary>
    private static IEnumerable<object> SearchShare(ResolvedShare share, string query, int remaining, bool thumbnailsAvailable)
    {
        // A zero or negative budget ends the iterator before any directory is read.
        if (remaining <= 0)
        {
            yield break;
        }

        var found = 0;
        // An explicit stack gives a depth-first walk without recursion. Subfolders are pushed in
        // listing order and popped last-first, so they are visited in reverse listing order.
        var pending = new Stack<string>();
        pending.Push(share.RootPath);

        // Folders that cannot be listed are skipped, so one unreadable subtree does not end the
        // whole search.
        while (pending.Count > 0 && found < remaining)
        {
            var current = pending.Pop();
            string[] entries;
            try
            {
                entries = Directory.GetFileSystemEntries(current);
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                // Reparse points are neither descended into nor reported. IsReparsePoint also
                // returns true when attributes cannot be read, so such entries drop out here too.
                if (IsReparsePoint(entry))
                {
                    continue;
                }

                var isDirectory = Directory.Exists(entry);
                // Dot-folders and the two system folders are not descended into, but their own
                // names can still match the query below.
                if (isDirectory && !name.StartsWith('.') && !name.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) && !name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase))
                {
                    pending.Push(entry);
                }

                // Folders are queued before the name test, so a folder whose name does not match
                // is still searched inside.
                if (!name.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                long length = 0;
                DateTime? modified = null;
                // Directories keep size 0 and a null modified time. A file whose metadata cannot
                // be read is dropped from the results entirely.
                if (!isDirectory)
                {
                    try
                    {
                        var file = new FileInfo(entry);
                        length = file.Length;
                        modified = file.LastWriteTimeUtc;
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        continue;
                    }
                }

                var relative = ShareRegistry.ToRelative(share, entry);
                var isVideo = !isDirectory && FileTypes.IsVideo(name);
                string? thumbnailUrl = null;
                // modified is set only for files whose metadata read succeeded, so this also gates
                // on that read.
                if (isVideo && thumbnailsAvailable && modified is { } m)
                {
                    thumbnailUrl = $"/api/thumbnail?share={Uri.EscapeDataString(share.Id)}&path={Uri.EscapeDataString(relative)}&width=400&v={m.Ticks}";
                }

                yield return new
                {
                    name,
                    shareId = share.Id,
                    shareName = share.Name,
                    path = relative,
                    kind = isDirectory ? "directory" : "file",
                    fileType = isDirectory ? "directory" : FileTypes.KindName(FileTypes.Classify(name)),
                    sizeBytes = length,
                    modifiedUtc = modified,
                    thumbnailUrl
                };

                // The budget is checked after each yield. Because the method is lazy, disk reads
                // happen only as the caller's foreach pulls items, and they stop once this share's
                // budget is used.
                if (++found >= remaining)
                {
                    yield break;
                }
            }
        }
    }

    private static bool IsReparsePoint(string path)
    {
        try { return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint); }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// Splits on '/' only, relying on ToRelative's separator. For example, "a/b/c" gives "a/b", and
    /// "a" gives "".
    /// </summary>
    private static string ParentOf(string relative)
    {
        var slash = relative.LastIndexOf('/');
        return slash < 0 ? "" : relative[..slash];
    }

    /// <summary>
    /// Unknown or missing sort values fall back to case-insensitive name order. Folders have no
    /// sizeBytes, so under "largest" each reads as 0, and the stable LINQ sort keeps their listing
    /// order.
    /// </summary>
    private static List<object> Sort(List<object> items, string? sort)
    {
        return sort switch
        {
            "newest" => items.OrderByDescending(i => GetProperty<DateTime>(i, "modifiedUtc")).ToList(),
            "oldest" => items.OrderBy(i => GetProperty<DateTime>(i, "modifiedUtc")).ToList(),
            "largest" => items.OrderByDescending(i => GetProperty<long>(i, "sizeBytes")).ToList(),
            _ => items.OrderBy(i => GetProperty<string>(i, "name") ?? "", StringComparer.OrdinalIgnoreCase).ToList()
        };
    }

    /// <summary>
    /// Reads a property of an anonymous object by name. A missing property or a value of another
    /// type yields default(T), for example 0 for long or null for string.
    /// </summary>
    private static T? GetProperty<T>(object item, string name)
    {
        var property = item.GetType().GetProperty(name);
        return property?.GetValue(item) is T typed ? typed : default;
    }

    private static IResult NotFound()
    {
        return Results.Json(new { error = "not_found", message = "No such share or path." }, statusCode: 404);
    }

    /// <summary>
    /// These are documentation records only. The routes themselves come from MapRoutes, so the two
    /// are kept in step by hand.
    /// </summary>
    public IEnumerable<EndpointDoc> Describe()
    {
        yield return new EndpointDoc("GET", "/api/shares", "List the folders this server is sharing.", RequiresAuth: true,
            ResponseExample: "{\"shares\":[{\"id\":\"a1b2c3\",\"name\":\"Movies\",\"writable\":false}]}");

        yield return new EndpointDoc("GET", "/api/browse", "List the contents of a folder inside a share.", RequiresAuth: true,
            Parameters:
            [
                new ParamDoc("share", "query", "string", "Share id from /api/shares.", true),
                new ParamDoc("path", "query", "string", "Path relative to the share root. Omit for the root.", false),
                new ParamDoc("sort", "query", "string", "name (default), newest, oldest or largest.", false)
            ],
            Notes: "Traversal outside the share root is rejected with 404. Video file entries include a versioned thumbnailUrl when ffmpeg is available.");

        yield return new EndpointDoc("GET", "/api/search", "Search file and folder names within one or all shares.", RequiresAuth: true,
            Parameters:
            [
                new ParamDoc("query", "query", "string", "Substring to match, at least 2 characters.", true),
                new ParamDoc("share", "query", "string", "Restrict to a single share id.", false),
                new ParamDoc("limit", "query", "int", "Maximum results, 1-1000. Default 200.", false)
            ],
            Notes: "Video search results include modifiedUtc and a versioned thumbnailUrl when ffmpeg is available.");
    }
}
