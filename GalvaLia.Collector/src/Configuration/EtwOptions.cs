namespace GalvaLia.Collector.Configuration;

/// <summary>
/// Etw section: the kernel and PowerShell session names, which kernel providers are enabled, the
/// sessions' buffers and flush period, and how long a partial script block waits for its parts.
/// </summary>
public sealed class EtwOptions
{
    public string SessionName { get; set; } = "GalvaLia-Collector-Kernel";
    public string PowerShellSessionName { get; set; } = "GalvaLia-Collector-PowerShell";
    public bool EnablePowerShell { get; set; } = true;

    public bool EnableKernelProcess { get; set; } = true;
    public bool EnableKernelImage { get; set; } = true;
    public bool EnableKernelRegistry { get; set; } = true;
    public bool EnableKernelFile { get; set; } = true;

    public int BufferSizeMb { get; set; } = 64;
    public int BufferQuantumKb { get; set; } = 64;
    public int PowerShellBufferSizeMb { get; set; } = 32;
    public int PowerShellBufferQuantumKb { get; set; } = 64;

    /// <summary>Period of the kernel session flush; 0 turns it off.</summary>
    public int FlushIntervalMs { get; set; } = 1_000;

    public int ScriptBlockAssemblyTimeoutSeconds { get; set; } = 30;
}
