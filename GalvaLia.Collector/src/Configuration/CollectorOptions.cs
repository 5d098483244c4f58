namespace GalvaLia.Collector.Configuration;

/// <summary>
/// The "Collector" configuration section. No appsettings file ships, so every default here is a
/// working value.
/// </summary>
public sealed class CollectorOptions
{
    public IntegrityOptions Integrity { get; set; } = new();
    public FilterOptions Filter { get; set; } = new();
    public IpcOptions Ipc { get; set; } = new();
    public EtwOptions Etw { get; set; } = new();
    public WfpOptions Wfp { get; set; } = new();
}
