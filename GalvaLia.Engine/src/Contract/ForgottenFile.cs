namespace GalvaLia.Engine.Contract;

using System.Text.Json.Serialization;

/// <summary>
/// A file a rule named, that someone un-quarantined — the engine removed the
/// source copy and noted it, and a person put the file back (the
/// restoration arrives by file watch, <see cref="GalvaLia.Engine.Response.
/// ActionJournal.Watch"/> in GalvaLia.Engine.Response). The scanner will not name
/// a file again until it changes: a copy the rule still calls malicious is
/// given back once and then left alone, visibly — every earlier sensor rings
/// again every time the original comes back, with no ledger at all.
/// Domain-owned: read with <c>aegis forgotten</c>, take out with <c>aegis
/// remember</c> (the source stays removed — a decision to let a detection
/// through belongs to one command).
/// </summary>
public sealed record ForgottenFile
{
    /// <summary>When the engine saw the file come back.</summary>
    [JsonPropertyName("at")]
    public required DateTimeOffset At { get; init; }

    /// <summary>Where the file is now (<see cref="GalvaLia.Engine.Response.ActionJournal.Entry.RestoredPath"/>).</summary>
    [JsonPropertyName("path")]
    public required string Path { get; init; } = "";

    /// <summary>The detections (<see cref="GalvaLia.Common.Models.Detection.Id"/>) the copy was named by — filtered on
    /// these, so a file can be forgotten per rule.</summary>
    [JsonPropertyName("ids")]
    public required IReadOnlyList<string> Ids { get; init; } = [];
}
