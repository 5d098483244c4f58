using System;
using System.Text.Json.Serialization;

/*
 *  Engine.Contract.ScanLive — what a running scan is doing right now, for the
 *  dashboard banner.
 */

namespace GalvaLia.Engine.Contract;

/// <summary>
/// Built whole and replaced on each update through init-only setters, so a reader always sees one
/// consistent set of values.
/// </summary>
public sealed record ScanLive
{
    /// "idle" | "starting" | "listing" | "scanning" | "cancelling".
    [JsonPropertyName("state")] public string State { get; init; } = "idle";
    /// Normalized path of the target.
    [JsonPropertyName("path")] public string Path { get; init; } = "";
    [JsonPropertyName("quick")] public bool Quick { get; init; }
    /// Who started it ("gui", "cli", "tray").
    [JsonPropertyName("caller")] public string Caller { get; init; } = "";
    /// When the scan started.
    [JsonPropertyName("started_at")] public DateTimeOffset? StartedAt { get; init; }
    /// <summary>
    /// Files found so far while listing; it can keep growing before Total is set.
    /// </summary>
    [JsonPropertyName("listed")] public long Listed { get; init; }
    /// <summary>
    /// Starts at -1 so a client can tell "not counted yet" from a real total of zero; Fraction
    /// stays null while this is negative.
    /// </summary>
    [JsonPropertyName("total")] public long Total { get; init; } = -1;
    [JsonPropertyName("done")] public long Done { get; init; }
    [JsonPropertyName("hits")] public long Hits { get; init; }
    /// Normalized path of the file being scanned.
    [JsonPropertyName("current")] public string Current { get; init; } = "";
    /// done/total when known, else null.
    [JsonPropertyName("fraction")] public double? Fraction { get; init; }
    /// Seconds remaining, estimated — null until there is a rate.
    [JsonPropertyName("seconds_left")] public double? SecondsLeft { get; init; }

    /* This caller's last terminal scan result. */
    [JsonPropertyName("last")] public EngineCommandResult? Last { get; init; }
    /// Normalized path of that scan's target.
    [JsonPropertyName("last_path")] public string LastPath { get; init; } = "";
    /// When that scan finished.
    [JsonPropertyName("last_finished_at")] public DateTimeOffset? LastFinishedAt { get; init; }

    /// <summary>
    /// Derived from State and left out of the JSON, so clients must get the same answer from
    /// "state" alone; "idle" is the only listed state that counts as not running.
    /// </summary>
    [JsonIgnore]
    public bool Running => State is "starting" or "listing" or "scanning" or "cancelling";
}
