namespace FileServer.Core.Media;

// SKELETON: compiles only; the encoder detection issue fills it in.
public sealed class HardwareProbe
{
    public Task<HardwareReport> RunAsync(FfmpegTools tools, HardwareBackend? preferredBackend, string preferredCodec,
        IProgress<string>? progress, CancellationToken cancellationToken) =>
        Task.FromResult(new HardwareReport([], [], null!, "not implemented"));
    public static EncoderDefinition? Recommend(IEnumerable<EncoderProbeResult> encoders, HardwareBackend? preferredBackend,
        string preferredCodec) => null;
    public static Task<bool> TestEncodeAtResolutionAsync(string ffmpegPath, EncoderDefinition encoder, int width, int height,
        CancellationToken cancellationToken) => Task.FromResult(false);
}
