/*
 * Five detection severity levels, from informational up to critical.
 */
namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// Underlying values run 0 to 4, so numeric comparisons follow severity.
/// </summary>
public enum DetectionSeverity { Informational, Low, Medium, High, Critical }
