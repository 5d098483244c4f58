namespace GalvaLia.Collector.Configuration;

/// <summary>
/// The WFP bridge's configuration fields.
/// </summary>
public sealed class WfpOptions
{
    /// <summary>Whether the WFP driver is required.</summary>
    public bool RequireDriver { get; set; }

    /// <summary>Whether the WFP bridge is enabled.</summary>
    public bool EnableBridge { get; set; } = true;
}
