namespace GalvaLia.ManagementUI.Models;

/// <summary>A detection's severity, least to most severe, so ordering by it puts the most severe last.</summary>
public enum Severity
{
    Unknown,
    Informational,
    Low,
    Medium,
    High,
    Critical,
}
