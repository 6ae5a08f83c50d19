namespace FileServer.Core.Media;

/// <summary>One rung of the transcode ladder; bandwidths are what the HLS master playlist advertises.</summary>
public sealed record QualityPreset(
    string Id,
    string DisplayName,
    int Height,
    int VideoBitrateKbps,
    int AudioBitrateKbps,
    int AudioChannels,
    string Guidance)
{
    /// <summary>The encoder's maxrate (1.2 x the video rate) plus audio, in bits per second.</summary>
    public int PeakBandwidthBps => ((int)(VideoBitrateKbps * 1.2) + AudioBitrateKbps) * 1000;

    /// <summary>The target video rate plus audio, in bits per second.</summary>
    public int AverageBandwidthBps => (VideoBitrateKbps + AudioBitrateKbps) * 1000;
}
