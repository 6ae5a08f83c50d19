/*
 * Builds a flat list of video files across every registered share, caches it, and answers
 * filtered, sorted and paged queries over it. Query gets the list from GetAll. GetAll returns the
 * cached list while the set of shares is unchanged and the list is under two minutes old.
 * Otherwise it walks each share root through EnumerateFilesSafely and stores the result under the
 * lock. Invalidate empties the cache, so the next query walks the disks again.
 */
using FileServer.Core.Shares;

namespace FileServer.Core.Media;

/// <summary>
/// Flat listing of video files across one or all shares, built by walking the shared roots directly
/// rather than through the mDNS index. This allows a more liberal walk than we do with mDNS, without
/// the overhead and delay of that broadcasted protocol.
/// </summary>
public sealed class VideoLibrary
{
    /// <summary>
    /// Counts every file enumerated, not just matching videos. Once it is exceeded, each remaining
    /// share breaks on its first file, so no more entries are added.
    /// </summary>
    private const int MaxFilesScanned = 100_000;
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(2);

    private readonly ShareRegistry _shares;
    private readonly object _gate = new();
    /// <summary>
    /// The cached list, its key and its timestamp are read and written together, only under _gate.
    /// </summary>
    private List<VideoEntry>? _cache;
    private string _cacheKey = "";
    private DateTimeOffset _cachedAtUtc;

    public VideoLibrary(ShareRegistry shares) => _shares = shares;

    /// <summary>Drop the cached walk. Call when sharing is reconfigured.</summary>
    public void Invalidate()
    {
        // Clearing the list is enough, because GetAll treats a null cache as a miss whatever the
        // key or age.
        lock (_gate) _cache = null;
    }

    public VideoLibraryPage Query(string? shareId, string? search, int offset, int limit, string? sort)
    {
        IEnumerable<VideoEntry> query = GetAll();

        if (!string.IsNullOrWhiteSpace(shareId))
            query = query.Where(v => v.ShareId.Equals(shareId, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(search))
        {
            string[] terms = search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Every term must appear in the name or the relative path. For example, "cat video"
            // matches "videos/cat.mp4": "cat" is in the name and "video" is in the path.
            query = query.Where(v => terms.All(t =>
                v.Name.Contains(t, StringComparison.OrdinalIgnoreCase) ||
                v.RelativePath.Contains(t, StringComparison.OrdinalIgnoreCase)));
        }

        // A null or unrecognised sort falls back to case-insensitive name order.
        query = sort switch
        {
            "newest" => query.OrderByDescending(v => v.ModifiedUtc),
            "oldest" => query.OrderBy(v => v.ModifiedUtc),
            "largest" => query.OrderByDescending(v => v.SizeBytes),
            "smallest" => query.OrderBy(v => v.SizeBytes),
            _ => query.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase),
        };

        // Materialised once so the total count and the page come from the same filtered list.
        List<VideoEntry> ordered = query.ToList();
        offset = Math.Max(0, offset);
        // A negative offset becomes 0. A limit of 0 becomes 1 and a limit of 1000 becomes 500.
        limit = Math.Clamp(limit, 1, 500);

        return new VideoLibraryPage(
            ordered.Skip(offset).Take(limit).ToList(),
            ordered.Count,
            offset,
            limit
        );
    }

    /// <summary>
    /// Walk every share's video extensions, using its own extension allow list rather than the
    /// server-wide one.
    /// </summary>
    private IReadOnlyList<VideoEntry> GetAll()
    {
        IReadOnlyList<ResolvedShare> shares = _shares.All;
        // For example "a:/srv/a|b:/srv/b". Sorting by id makes registry order irrelevant, while
        // any change of id or root path misses the cache.
        string key = string.Join('|',
            shares.OrderBy(s => s.Id, StringComparer.OrdinalIgnoreCase).Select(s => $"{s.Id}:{s.RootPath}"));

        // The lock covers only the check and the store, not the walk. Concurrent misses can each
        // walk, and the last one to finish sets the cache.
        lock (_gate)
        {
            if (_cache is not null && key == _cacheKey &&
                DateTimeOffset.UtcNow - _cachedAtUtc < CacheLifetime)
                return _cache;
        }

        List<VideoEntry> results = [];
        int scanned = 0;

        foreach (ResolvedShare share in shares)
        {
            // enumerate recursively by hand so we can share the same budget and reparse-point
            // checks across every share.
            foreach (string file in EnumerateFilesSafely(share.RootPath))
            {
                if (++scanned > MaxFilesScanned) break;

                string ext = Path.GetExtension(file);
                if (!share.MatchesExtension(ext)) continue;

                string name = Path.GetFileName(file);
                // Dot-prefixed files are skipped.
                if (name.StartsWith('.')) continue;

                long size;
                DateTimeOffset modified;
                try
                {
                    FileInfo info = new(file);
                    size = info.Length;
                    modified = info.LastWriteTimeUtc;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

                // Converted to forward slashes, so "Films\a.mkv" becomes "Films/a.mkv" where the
                // separator is a backslash.
                string rel = Path.GetRelativePath(share.RootPath, file).Replace(Path.DirectorySeparatorChar, '/');

                results.Add(new VideoEntry(
                    share.Id,
                    share.Name,
                    rel,
                    name,
                    size,
                    modified));
            }
        }

        lock (_gate)
        {
            _cache = results;
            _cacheKey = key;
            _cachedAtUtc = DateTimeOffset.UtcNow;
        }

        return results;
    }

    private static IEnumerable<string> EnumerateFilesSafely(string root)
    {
        // An explicit stack walks depth-first without recursion. Because the method yields lazily,
        // the caller's budget break stops the walk as well.
        Stack<string> pending = new();
        pending.Push(root);

        while (pending.Count > 0)
        {
            string current = pending.Pop();
            string[] files;
            string[] subdirectories;

            try { files = Directory.GetFiles(current); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { continue; }

            foreach (string file in files)
                if (!IsReparsePoint(file))
                    yield return file;

            // If this fails, the files of this directory have already been yielded, but none of
            // its subdirectories are visited.
            try { subdirectories = Directory.GetDirectories(current); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { continue; }

            foreach (string directory in subdirectories)
            {
                string name = Path.GetFileName(directory);
                if (IsReparsePoint(directory) ||
                    name.StartsWith('.') ||
                    name.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase))
                    continue;

                pending.Push(directory);
            }
        }
    }

    private static bool IsReparsePoint(string path)
    {
        // Unreadable attributes count as a reparse point, so that path is skipped rather than
        // followed.
        try { return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }
}
