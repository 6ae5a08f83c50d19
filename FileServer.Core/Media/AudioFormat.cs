namespace FileServer.Core.Media;

/// <summary>An audio export format that /api/audio/stream can produce.</summary>
public sealed record AudioFormat(string Id, string DisplayName, string MimeType, string Extension, string Purpose)
{
    /// <summary>Whether ffmpeg can write this format straight to the response pipe.</summary>
    public bool IsStreamable => AudioExtractor.CanStreamToPipe(this);
}
