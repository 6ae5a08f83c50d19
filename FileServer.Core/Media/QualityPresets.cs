namespace FileServer.Core.Media;

/// <summary>
/// The output resolutions the transcode ladder understands, each with conservative CRF-free targets.
///
/// These are deliberate, evenly-spaced targets rather than "whatever the client would like to see at". The
/// reason is caching: a variant's segments are keyed by quality id in the session id, so if the player picks the
/// ladder from its own viewport and measured throughput, two people two pixels apart in window size produce
/// two different keys and nobody's cache is ever reusable. A fixed ladder of presets means the
/// second viewer of a film reuses the first viewer's disk segments unconditionally.
///
/// Ids are stable strings on purpose: they appear in URLs, in the session ids that name cached segment folders
/// and in <see cref="HlsSession.Preset"/>, so renaming one strands every cache built for it.
/// </summary>
public static class QualityPresets
{
    public const string DefaultId = "720p-3000";

    public static readonly IReadOnlyList<QualityPreset> All =
    [
        new("240p-400",   "240p - 0.4 Mbps",    240,  320,   64, 2, "Mobile data or a badly congested link."),
        new("360p-800",   "360p - 0.8 Mbps",    360,  700,   96, 2, "Works on almost any connection, including tethering."),
        new("480p-1200",  "480p - 1.2 Mbps",    480,  1100, 128, 2, "Comfortable on a slow DSL or a 1-2 Mbps upstream."),
        new("720p-3000",  "720p - 3 Mbps",       720,  2800, 128, 2, "Good default for remote viewing over a typical home upstream."),
        new("1080p-6000", "1080p - 6 Mbps",      1080, 5800, 192, 2, "Needs roughly 8 Mbps upstream to stay ahead of the player."),
        new("1080p-10000","1080p - 10 Mbps",     1080, 9500, 192, 2, "High quality; realistically LAN or fibre upstream only."),
        new("2160p-20000","4K - 20 Mbps",        2160, 19000,256, 2, "LAN only in practice, and heavy on the encoder."),
    ];

    public static QualityPreset Get(string id)
        => All.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? All.First(p => p.Id == DefaultId);

    public static bool Exists(string id)
        => All.Any(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Ladder variants that make sense for a source that is <paramref name="sourceHeight"/> lines tall.
    /// Never offers anything above the source height (or above 1080 if the source is unknown), because
    /// upscaling burns encoder time to make a larger number without making anything clearer.
    /// </summary>
    public static IReadOnlyList<QualityPreset> LadderFor(int sourceHeight, int maxHeight = int.MaxValue)
    {
        // A non-positive height means the source size is unknown, and 1080 is used as the ceiling.
        // The plan cap applies in both cases.
        int ceiling = sourceHeight > 0 ? Math.Min(sourceHeight, maxHeight) : Math.Min(1080, maxHeight);
        var ladder = All.Where(p => p.Height <= ceiling).ToList();
        // A source shorter than 240 lines matches no preset, so the smallest rung is offered
        // instead of an empty ladder.
        if (ladder.Count == 0) ladder.Add(All[0]);
        return ladder;
    }

    /// <summary>
    /// The smaller ladder the adaptive player switches between: the lowest rung, 720p, 1080p and
    /// the highest rung (deduplicated), padded from the remaining rungs up to <paramref name="count"/>.
    /// </summary>
    public static IReadOnlyList<QualityPreset> AdaptiveSubset(IReadOnlyList<QualityPreset> ladder, int count = 4)
    {
        // A ladder already no longer than the target comes back as the same instance, unsorted and
        // unpadded.
        if (ladder.Count <= count) return ladder;

        // 720 and 1080 are fixed heights, so they only count when the ladder has a rung at that
        // height. At the lowest or highest height, Distinct stops the same height from being
        // chosen twice.
        var heights = new[] { ladder[0].Height, 720, 1080, ladder[^1].Height }.Distinct().ToList();
        var chosen = new List<QualityPreset>();
        foreach (var height in heights)
        {
            // Two rungs can share a height, as 1080p does at 6000 and 10000. Taking the lower
            // bitrate keeps the cheaper of the two as the anchor.
            var at = ladder.Where(p => p.Height == height).MinBy(p => p.VideoBitrateKbps);
            if (at is not null && !chosen.Contains(at)) chosen.Add(at);
        }

        // Pad from the remaining rungs in ladder order.
        foreach (var rung in ladder.Where(p => !chosen.Contains(p)))
        {
            if (chosen.Count >= count) break;
            chosen.Add(rung);
        }

        // Padding happens in ladder order, so the result is re-sorted by height and bitrate.
        // Take(count) is a final guard on the length.
        return chosen.OrderBy(p => p.Height).ThenBy(p => p.VideoBitrateKbps).Take(count).ToList();
    }

    /// <summary>
    /// Drops adaptive rungs above a plan cap. Family devices and household hard caps may choose a lower rung,
    /// never a higher one. Unknown caps keep the unrestricted generated ladder.
    /// </summary>
    public static IReadOnlyList<QualityPreset> CapTo(IReadOnlyList<QualityPreset> ladder, string? maxQualityId)
    {
        if (string.IsNullOrWhiteSpace(maxQualityId) || !Exists(maxQualityId)) return ladder;

        var ceiling = Get(maxQualityId);
        var capped = ladder
            .Where(rung => rung.Height <= ceiling.Height && rung.VideoBitrateKbps <= ceiling.VideoBitrateKbps)
            .ToList();
        // When the cap removes every rung, the ladder's first rung is kept so playback always has
        // a variant.
        return capped.Count > 0 ? capped : [ladder[0]];
    }
}
