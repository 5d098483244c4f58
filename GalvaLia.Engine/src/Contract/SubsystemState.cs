using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaLia.Engine.Contract;

/// <summary>
/// Canonical subsystem display names — the contract. The service reports
/// these states and the shells render them verbatim.
/// </summary>
public static class SubsystemNames
{
    public const string SigmaRules = "Sigma rules";
    public const string Telemetry = "Telemetry";
    public const string ReasoningModel = "Local reasoning model";
    public const string TriageModel = "Triage model";
    public const string RealTimeScanning = "Real-time file scanning";
    public const string YaraRules = "YARA rules";
    public const string FileScanQueue = "File scan queue";
    public const string ExplanationQueue = "Explanation queue";
    public const string ServiceGuard = "Service guard";

    /// <summary>
    /// The set and order shells use to list components; a name added above but not here is left out
    /// of that list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        SigmaRules, Telemetry, ReasoningModel, TriageModel,
        RealTimeScanning, YaraRules, FileScanQueue, ExplanationQueue, ServiceGuard,
    ];
}

/// <summary>
/// Name should be one of SubsystemNames, since shells render it verbatim.
/// </summary>
public sealed record SubsystemState(
    [property: JsonPropertyName("name")] string Name,
    // Plain ASCII: "ok" | "warn" | "error".
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("detail")] string Detail);
