namespace GalvaLia.Common.Platform;

/// <summary>What a process recorded about itself at start: see <see cref="RunningBinary.Stamp"/>.</summary>
public sealed class RunningBinaryStamp
{
    public string ExecutablePath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string AssemblyPath { get; set; } = "";
    public string AssemblySha256 { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTime Written { get; set; }
    public int ProcessId { get; set; }
    public DateTimeOffset Started { get; set; }
}
