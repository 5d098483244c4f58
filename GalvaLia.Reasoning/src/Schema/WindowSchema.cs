/*
 * Defines immutable records for one time window of telemetry as read and written by
 * System.Text.Json: counters for the window, plus per-event records whose nested views carry
 * detail for each event category. Each JsonPropertyName attribute on a primary-constructor
 * parameter binds that property to its wire key. Renaming a C# property therefore leaves the JSON
 * unchanged, while editing an attribute string breaks compatibility with existing payloads.
 */
using System.Text.Json.Serialization;

namespace GalvaLia.Reasoning.Schema;

/// <summary>
/// C# record mirror of the window JSON contract. Property names are
/// snake_cased to match the JSON contract on the wire. This layer holds shape only.
/// </summary>
public sealed record WindowStats(
    [property: JsonPropertyName("event_count")]         int EventCount,
    [property: JsonPropertyName("process_count")]       int ProcessCount,
    [property: JsonPropertyName("outbound_connections")] int OutboundConnections,
    [property: JsonPropertyName("distinct_remote_ports")] int DistinctRemotePorts,
    [property: JsonPropertyName("image_loads")]         int ImageLoads,
    [property: JsonPropertyName("lolbins")]             IReadOnlyList<string> Lolbins);

/// <summary>
/// The six leading fields have no defaults, but every nested view defaults to null. Code that
/// builds an event supplies only the views it has, and a view missing from incoming JSON stays
/// null, so readers must null-check each view before using it.
/// </summary>
public sealed record WindowEvent(
    [property: JsonPropertyName("seq")]              long Seq,
    [property: JsonPropertyName("t_rel_ms")]         int TRelMs,
    [property: JsonPropertyName("cat")]              string Cat,
    [property: JsonPropertyName("source")]           string Source,
    [property: JsonPropertyName("severity")]         string Severity,
    [property: JsonPropertyName("pid")]              int Pid,
    [property: JsonPropertyName("actor")]            string? Actor = null,
    [property: JsonPropertyName("process")]          ProcessView? Process = null,
    [property: JsonPropertyName("file")]             FileView? File = null,
    [property: JsonPropertyName("registry")]         RegistryView? Registry = null,
    [property: JsonPropertyName("image")]            ImageView? Image = null,
    [property: JsonPropertyName("powershell")]       PowerShellView? PowerShell = null,
    [property: JsonPropertyName("network")]          NetworkView? Network = null,
    [property: JsonPropertyName("sysmon")]           SysmonView? Sysmon = null,
    [property: JsonPropertyName("internal")]         InternalView? Internal = null);

/// <summary>
/// Enriched looks only at Path, so a view with OriginalFileName set but Path null still reports
/// false. JsonIgnore keeps Enriched out of both serialized output and deserialization.
/// </summary>
public sealed record ProcessView(
    [property: JsonPropertyName("ppid")]    int Ppid,
    [property: JsonPropertyName("op")]      string Op,
    [property: JsonPropertyName("image")]   string Image,
    [property: JsonPropertyName("cmdline")] string Cmdline,
    [property: JsonPropertyName("user")]    string User,
    [property: JsonPropertyName("session")] int Session,
    [property: JsonPropertyName("path")]    string? Path = null,
    [property: JsonPropertyName("orig")]     string? OriginalFileName = null)
{
    /// <summary>Whether the rich-fact enrichment ran on this view. False for core-only Process telemetry (no Path forensics).</summary>
    [JsonIgnore]
    public bool Enriched => Path is not null;
}

/// <summary>
/// Unlike the other views here, both members are non-nullable and have no defaults, so a FileView
/// cannot be constructed without an operation and a path.
/// </summary>
public sealed record FileView(
    [property: JsonPropertyName("op")]   string Op,
    [property: JsonPropertyName("path")] string Path);
