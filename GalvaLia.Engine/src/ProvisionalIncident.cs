using GalvaLia.Detection.Abstractions;

namespace GalvaLia.Engine;

/// <summary>
/// An incident scored before its reasoning has run.
/// </summary>
/// <param name="Score">How the incident scores so far.</param>
/// <param name="Top">The strongest detection within it, or null when there is none.</param>
/// <param name="Rules">How many detections were pooled to make this.</param>
public sealed record ProvisionalIncident(
    IncidentScore Score,
    DetectionResult? Top,
    int Rules);
