namespace FileServer.Core.Media;

/// <summary>
/// One progress event while ffmpeg is being acquired. <paramref name="Stage"/>
/// is a short machine-readable verb ("download", "extract") so a UI can
/// distinguish "waiting on the network" from "unpacking", which take very
/// different amounts of time.
/// </summary>
public readonly record struct DownloadProgress(
    string Stage,
    long BytesReceived,
    long? TotalBytes)
{
    /// <summary>
    /// Null when the total is unknown or zero, avoiding division by zero; it can exceed 1 if more
    /// bytes arrive than announced.
    /// </summary>
    public double? Fraction => TotalBytes is > 0 ? (double)BytesReceived / TotalBytes.Value : null;
}
