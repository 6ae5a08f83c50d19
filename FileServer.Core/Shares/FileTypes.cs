/*
 * Sorts file names into a FileKind category and picks the content type they are served with. Both
 * answers come from extension tables that static initialisers build once and that are only read
 * afterwards. The kind table is the project's own list. The content types come from ASP.NET Core's
 * FileExtensionContentTypeProvider, with some entries overridden. Any extension the tables do not
 * hold falls back to FileKind.Other or to application/octet-stream, so no lookup throws for an
 * unknown name.
 */
using Microsoft.AspNetCore.StaticFiles;

namespace FileServer.Core.Shares;

/// <summary>What kind of file a name is, and the content type it is served with.</summary>
public static class FileTypes
{
    /// <summary>
    /// Built once by CreateProvider. Its mappings are not changed after that, so every GetMimeType
    /// call reads the same table.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider ContentTypes = CreateProvider();

    /// <summary>
    /// Keys include the leading dot because Classify looks them up with the output of
    /// Path.GetExtension. OrdinalIgnoreCase makes "Films/movie.MKV" classify as Video just like
    /// ".mkv". A name with no extension, such as "README", is looked up as the whole name, misses,
    /// and becomes Other.
    /// </summary>
    private static readonly Dictionary<string, FileKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp4"] = FileKind.Video, [".m4v"] = FileKind.Video, [".mkv"] = FileKind.Video, [".webm"] = FileKind.Video,
        [".avi"] = FileKind.Video, [".mov"] = FileKind.Video, [".wmv"] = FileKind.Video, [".ts"] = FileKind.Video,
        [".m2ts"] = FileKind.Video, [".mts"] = FileKind.Video, [".mpg"] = FileKind.Video, [".mpeg"] = FileKind.Video,
        [".flv"] = FileKind.Video, [".ogv"] = FileKind.Video, [".3gp"] = FileKind.Video,
        [".mp3"] = FileKind.Audio, [".m4a"] = FileKind.Audio, [".aac"] = FileKind.Audio, [".flac"] = FileKind.Audio,
        [".wav"] = FileKind.Audio, [".ogg"] = FileKind.Audio, [".opus"] = FileKind.Audio, [".wma"] = FileKind.Audio,
        [".mka"] = FileKind.Audio,
        [".jpg"] = FileKind.Image, [".jpeg"] = FileKind.Image, [".png"] = FileKind.Image, [".gif"] = FileKind.Image,
        [".webp"] = FileKind.Image, [".bmp"] = FileKind.Image, [".heic"] = FileKind.Image, [".tif"] = FileKind.Image,
        [".tiff"] = FileKind.Image, [".svg"] = FileKind.Image,
        [".pdf"] = FileKind.Document, [".txt"] = FileKind.Document, [".md"] = FileKind.Document, [".doc"] = FileKind.Document,
        [".docx"] = FileKind.Document, [".xls"] = FileKind.Document, [".xlsx"] = FileKind.Document, [".ppt"] = FileKind.Document,
        [".pptx"] = FileKind.Document, [".odt"] = FileKind.Document, [".rtf"] = FileKind.Document, [".csv"] = FileKind.Document,
        [".epub"] = FileKind.Document,
        [".zip"] = FileKind.Archive, [".7z"] = FileKind.Archive, [".rar"] = FileKind.Archive, [".tar"] = FileKind.Archive,
        [".gz"] = FileKind.Archive, [".bz2"] = FileKind.Archive, [".xz"] = FileKind.Archive,
        [".srt"] = FileKind.Subtitle, [".vtt"] = FileKind.Subtitle, [".ass"] = FileKind.Subtitle, [".ssa"] = FileKind.Subtitle,
        [".sub"] = FileKind.Subtitle,
    };

    /// <summary>
    /// Starts from the provider's built-in table and then assigns entries by indexer. Each
    /// assignment adds the extension or replaces the built-in value.
    /// </summary>
    private static FileExtensionContentTypeProvider CreateProvider()
    {
        var provider = new FileExtensionContentTypeProvider();
        // The receiver needs the real muxer type, never a guessed video/mp4.
        provider.Mappings[".mkv"] = "video/x-matroska";
        // ".mka" gets the audio form of the Matroska type, while ".mkv" above gets the video form.
        provider.Mappings[".mka"] = "audio/x-matroska";
        // All three transport stream extensions share one type, so "clip.m2ts" and "clip.ts" are
        // both served as video/mp2t.
        provider.Mappings[".ts"] = "video/mp2t";
        provider.Mappings[".m2ts"] = "video/mp2t";
        provider.Mappings[".mts"] = "video/mp2t";
        provider.Mappings[".vtt"] = "text/vtt";
        // Of the subtitle extensions that Kinds lists, only ".vtt" and ".srt" get an explicit type
        // here.
        provider.Mappings[".srt"] = "application/x-subrip";
        provider.Mappings[".ogg"] = "audio/ogg";
        // Opus files are given the Ogg container type, the same as ".ogg".
        provider.Mappings[".opus"] = "audio/ogg";
        provider.Mappings[".flac"] = "audio/flac";
        provider.Mappings[".webp"] = "image/webp";
        provider.Mappings[".heic"] = "image/heic";
        return provider;
    }

    /// <summary>Takes a file name, a path or a bare extension such as ".mkv".</summary>
    public static FileKind Classify(string name) =>
        Kinds.TryGetValue(Path.GetExtension(name) is { Length: > 0 } ext ? ext : name, out var kind) ? kind : FileKind.Other;

    /// <summary>
    /// Uses Classify, so it follows the same case-insensitive extension rules and returns false for
    /// anything not listed as video.
    /// </summary>
    public static bool IsVideo(string name) => Classify(name) == FileKind.Video;

    /// <summary>The lower-case word that browse and search put in fileType.</summary>
    public static string KindName(FileKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>
    /// The provider decides from the name's extension. "clip.ts" gives video/mp2t because of the
    /// override above, and a name with no known extension gives application/octet-stream.
    /// </summary>
    public static string GetMimeType(string name) =>
        ContentTypes.TryGetContentType(name, out var type) ? type : "application/octet-stream";
}
