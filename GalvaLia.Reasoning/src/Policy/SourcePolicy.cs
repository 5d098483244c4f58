namespace GalvaLia.Reasoning.Policy;

/// <summary>
/// The licence and shippability of each window source, so no window leaves without saying
/// whether it may be shipped. An unknown source is never shippable.
/// </summary>
public static class SourcePolicy
{
    private static readonly Dictionary<string, (string License, bool Shippable, string? Note)> Known =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["live"] = ("host-telemetry", false, "captured on this host; it stays on this host"),
            ["aegis-engine"] = ("host-telemetry", false, "captured by the engine on this host; it stays on this host"),
        };

    public static (string License, bool Shippable, string? Note) Resolve(string sourceId) =>
        Known.TryGetValue(sourceId ?? "", out var entry)
            ? entry
            : ("unknown", false, $"source '{sourceId}' has no recorded licence; treated as not shippable");
}
