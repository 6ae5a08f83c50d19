namespace FileServer.Core.Media;

/// <summary>One display adapter.</summary>
public sealed record GpuInfo(string Name, string Vendor)
{
    /// <summary>
    /// Only the exact strings "NVIDIA", "Intel" and "AMD" map to a backend; any other spelling or
    /// vendor gives null.
    /// </summary>
    public HardwareBackend? LikelyBackend => Vendor switch
    {
        "NVIDIA" => HardwareBackend.Nvenc,
        "Intel"  => HardwareBackend.QuickSync,
        "AMD"    => HardwareBackend.Amf,
        _        => null,
    };
}

/// <summary>Whether a specific encoder works on this machine, not just whether it is compiled in.</summary>
public sealed record EncoderProbeResult(
    EncoderDefinition Encoder,
    bool CompiledIn,
    bool Working,
    string? FailureReason,
    TimeSpan TestDuration);

/// <summary>
/// What the machine can actually do, and what we recommend.
/// </summary>
public sealed record HardwareReport(
    IReadOnlyList<GpuInfo> Gpus,
    IReadOnlyList<EncoderProbeResult> Encoders,
    EncoderDefinition Recommended,
    string Summary)
{
    /// <summary>
    /// Compiled-in encoders that failed their test are excluded, so this can be empty even when
    /// Encoders is not.
    /// </summary>
    public IEnumerable<EncoderProbeResult> Working => Encoders.Where(e => e.Working);
}
