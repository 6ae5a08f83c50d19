/*
 * Records for a video file found in a share, and for one paged slice of them with the total count.
 */
namespace FileServer.Core.Media;

public sealed record VideoEntry(
    string ShareId,
    string ShareName,
    string RelativePath,
    string Name,
    long SizeBytes,
    DateTimeOffset ModifiedUtc);

public sealed record VideoLibraryPage(
    IReadOnlyList<VideoEntry> Items,
    int TotalCount,
    int Offset,
    int Limit);
