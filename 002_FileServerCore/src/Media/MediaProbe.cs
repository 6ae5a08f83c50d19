namespace FileServer.Core.Media;

// SKELETON: compiles only; the media issue fills it in.
public sealed class MediaProbe
{
    private string? _ffprobePath;
    public bool IsAvailable => _ffprobePath != null;
    public void SetFfprobePath(string? path) => _ffprobePath = path;
    public Task<MediaInfo?> ProbeAsync(string path, CancellationToken cancellationToken) => Task.FromResult<MediaInfo?>(null);
    public Task<bool> HasConstantFrameRateAsync(string path, MediaInfo media, CancellationToken cancellationToken) =>
        Task.FromResult(false);
}
