using GalvaLia.Reasoning.Schema;

namespace GalvaLia.AICore.Scoring;

/// <summary>
/// The scorers' input: one row of five features, in the model input "X" [1,5] order.
/// </summary>
public sealed record WindowFeatures(
    float ProcessCount,
    float OutboundConnections,
    float DistinctRemotePorts,
    float Lolbins,
    float ImageRarity)
{
    public float[] ToArray() => [ProcessCount, OutboundConnections, DistinctRemotePorts, Lolbins, ImageRarity];
}

/// <summary>
/// Turns a window into <see cref="WindowFeatures"/>: the volume counts come from its stats, and
/// the rarity is the rarest process or image the window shows, as rated by the frequency table
/// (each sighting counted once more; a sighting without a path is keyed by its name).
/// </summary>
public sealed class WindowFeatureExtractor
{
    private readonly IImageFrequencyTable _images;

    public WindowFeatureExtractor(IImageFrequencyTable images)
    {
        ArgumentNullException.ThrowIfNull(images);
        _images = images;
    }

    public WindowFeatures Extract(ReasoningWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var rarity = 0f;
        if (!string.IsNullOrWhiteSpace(window.Host))
        {
            foreach (var e in window.Events)
            {
                ImageSighting? seen = e switch
                {
                    { Process: { Op: "start" } p } when !string.IsNullOrWhiteSpace(p.Image)
                        => new ImageSighting(p.Image, p.Path!, p.OriginalFileName!),
                    { Image: { } i } when !string.IsNullOrWhiteSpace(i.Image)
                        => new ImageSighting(i.Image, string.IsNullOrEmpty(i.Path) ? null! : i.Path, null!),
                    _ => null,
                };
                if (seen is { } s) rarity = Math.Max(rarity, _images.ObserveAndRate(window.Host, s));
            }
        }
        var st = window.Stats;
        return new WindowFeatures(st.ProcessCount, st.OutboundConnections, st.DistinctRemotePorts, st.Lolbins.Count, rarity);
    }
}
