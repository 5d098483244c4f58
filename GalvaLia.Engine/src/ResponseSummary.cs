using GalvaLia.Engine.Contract;

namespace GalvaLia.Engine;

/// <summary>How an incident's automatic response is put into words.</summary>
public static class ResponseSummary
{
    /// <summary>The rule whose match decided the response, with the engine that matched it; empty when the
    /// record holds no hit.</summary>
    public static string DecidedBy(DetectionRecord record)
        => DetectorName.Deciding(record) is { } hit
            ? $"{hit.RuleName} ({DetectorName.Display(hit.Detector)})"
            : "";
}
