using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaLia.Engine.Contract;

/// <summary>
/// Maps a detector's plain-data name onto its user-facing product name.
///
/// The stored value (the lowercase tokens <i>sigma</i>, <i>yara</i>,
/// <i>yara-memory</i>, <i>clamav</i>) is a closed lowercase vocabulary the rest of the
/// engine filters and branches on, so it never changes; this is the one place that
/// turns it into the name the operator reads.
/// </summary>
public static class DetectorName
{
    /// <summary>The product name for a stored detector value. An unknown value comes
    /// back trimmed and lowercased.</summary>
    public static string Display(string detector) => (detector?.Trim().ToLowerInvariant()) switch
    {
        "clamav" => "ClamAV",
        "yara" => "YARA",
        "yara-memory" => "YARA (memory)",
        "sigma" or "" or null => "Sigma",
        var other => other!,
    };

    /// <summary>The hit that drove a verdict — <c>null</c> for a record the scanner
    /// passed without any check firing.</summary>
    public static RuleHit? Deciding(DetectionRecord? record) => record?.Hits.FirstOrDefault();
}

/// <summary>
/// The action id a row of <see cref="OfferedAction"/> carries, so the app dialog maps
/// a row to a correctly-worded operator dialog.
///
/// An open <c>string</c> rather than an enum on purpose: a future engine reply may
/// carry an action id this build does not know, and an enum would make every such
/// reply fail to decode. The constants name the ids both sides agree on.
/// </summary>
public static class IncidentActionKind
{
    /// <summary>
    /// These strings are the wire values of the kind field, so renaming one breaks agreement with
    /// the engine; only the C# names can change freely.
    /// </summary>
    public const string Quarantine = "quarantine";
    public const string DeleteFile = "delete_file";
    public const string DeleteFileAndWritten = "delete_file_and_written";
    public const string Restore = "restore";
    /// <summary>
    /// The wire id is the plain word delete, while the C# name says what it deletes: a quarantined
    /// record, not the live file.
    /// </summary>
    public const string DeleteQuarantined = "delete";
    public const string Pause = "pause";
    public const string Resume = "resume";
    public const string Stop = "stop";
    public const string ForceKill = "force_kill";
    public const string ForceKillTree = "force_kill_tree";
    public const string Explain = "explain";
    public const string DeclareSafe = "declare_safe";
    public const string Dismiss = "dismiss";

    /// <summary>Every action the engine can offer, in the engine's own fixed
    /// order.</summary>
    public static readonly IReadOnlyList<string> Order =
    [
        Quarantine, DeleteFile,
        DeleteFileAndWritten, Restore, DeleteQuarantined,
        Pause, Resume, Stop,
        ForceKill, ForceKillTree,
        Explain, DeclareSafe, Dismiss,
    ];
}

/// <summary>One row the clicked overview item offers, in the order given.
/// Disabled-with-a-reason rather than omitted, so the operator sees what is unavailable
/// and why. <paramref name="Enabled"/> says which; <paramref name="Tip"/> carries
/// the reason a row is disabled.</summary>
public sealed record OfferedAction(
    [property: System.Text.Json.Serialization.JsonPropertyName("kind")]    string Kind,
    [property: System.Text.Json.Serialization.JsonPropertyName("label")]   string Label,
    [property: System.Text.Json.Serialization.JsonPropertyName("tip")]     string Tip,
             [property: System.Text.Json.Serialization.JsonPropertyName("enabled")] bool Enabled = true);


/// <summary>
/// A command the operator invokes by name rather than by running a scan:
/// quarantining something GalvaLia flagged.
///
/// Sent <b>by the operator, never by the model.</b> GalvaLia is defensive, not
/// offensive, so nothing the reasoning layer suggests can become one of
/// these; the boundary is the opposite of what the model does with a
/// <see cref="ToolCallRequest"/>.
/// </summary>
public sealed record EngineCommand
{
    /// <summary>
    /// Every string and list starts non-null, so a reply that omits a field decodes to an empty
    /// value rather than null; Kind and the bool and count fields keep their defaults.
    /// </summary>
    public EngineCommand() { DetectionId = ""; DetectionIds = Array.Empty<string>(); QuarantineId = ""; SuspensionId = ""; Path = ""; Value = ""; Without = ""; }

    /// <summary>
    /// The kind goes over the wire as an EngineCommandKind value, so its members must match what
    /// the engine decodes.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("kind")]
    public EngineCommandKind Kind { get; init; }

    /// <summary>
    /// A single detection, used when DetectionIds is empty.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("detection_id")]
    public string DetectionId { get; init; }

    // Open by detection id so a quarantine of a finding (which arrives as ids) reuses
    // this command rather than adding a parallel shape per home. Empty -> fall back to
    // DetectionId.
    [System.Text.Json.Serialization.JsonPropertyName("detection_ids")]
    public IReadOnlyList<string> DetectionIds { get; init; }

    // Addresses the record to restore or delete - the vault's own id, not the detection
    // it was made from.
    [System.Text.Json.Serialization.JsonPropertyName("quarantine_id")]
    public string QuarantineId { get; init; }

    // Addresses the paused process to resume.
    [System.Text.Json.Serialization.JsonPropertyName("suspension_id")]
    public string SuspensionId { get; init; }

    // The excluded path. The allowlist key in the add-exclusion command; the
    // folder or file a scan is limited to in the target commands.
    [System.Text.Json.Serialization.JsonPropertyName("path")]
    public string Path { get; init; }

    // The selector's lowercased value: on add-exclusion, the exact process binary path
    // (empty -> the whole tool-config tree); on start-scan, a pid or name sought in
    // authored command text.
    [System.Text.Json.Serialization.JsonPropertyName("value")]
    public string Value { get; init; }

    /// <summary>
    /// Defaults to false when the field is absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("quick")]
    public bool Quick { get; init; }

    // The file.written path a delete/delete-record also removes. Empty -> removes
    // nothing.
    [System.Text.Json.Serialization.JsonPropertyName("without")]
    public string Without { get; init; }
}

/// <summary>
/// What an engine-command produced.
///
/// Session-scoped, exactly like
/// <see cref="CheckPoliciesResult"/>: a record's integrity
/// across restarts is the engine's records and the repository's concern, not what
/// happened to be true this session.
///
/// <see cref="Outcome"/> is a closed vocabulary because the operator's status line
/// distinguishes states one at a time rather than inferring them: an action that
/// was <i>suppressed</i> must not read like one that simply succeeded.
/// </summary>
public sealed record EngineCommandResult
{
    /// <summary>
    /// Every string and list starts non-null, so a result that omits outcome, detail, findings,
    /// unexamined_files or skipped_because still reads as empty rather than null; AuditNote is
    /// never sent, so it stays empty after a decode.
    /// </summary>
    public EngineCommandResult() { Outcome = ""; Detail = ""; AuditNote = ""; Findings = Array.Empty<ScanFinding>(); UnexaminedFiles = Array.Empty<ScanUnexaminedFile>(); SkippedBecause = Array.Empty<ScanSkipCount>(); Limits = ""; }

    /// <summary>
    /// Ok and Outcome are read together: an outcome such as suppressed can arrive beside Ok, so the
    /// status line has to go by Outcome rather than treat Ok alone as plain success.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("ok")]
    public bool Ok { get; init; }

    /// <summary>One of the wire's outcome words (<c>moved</c>, <c>moved_unrestricted</c>,
    /// <c>suppressed</c>, <c>truncated</c>, ...), or <c>error</c>.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("outcome")]
    public string Outcome { get; init; }

    // The carried reason for this outcome, in the engine's own words, when Outcome is
    // "error". Absent for every other outcome, which has its own wording.
    [System.Text.Json.Serialization.JsonPropertyName("detail")]
    public string Detail { get; init; }

    // One line naming what the engine did and did not do, for the operator's record;
    // kept off the wire.
    [System.Text.Json.Serialization.JsonIgnore]
    public string AuditNote { get; init; }

    // The scan counters, carried as the engine computed them.
    [System.Text.Json.Serialization.JsonPropertyName("scanned")]
    public long Scanned { get; init; }

    /// <summary>
    /// An int, while the other counters are long, so a detection count past int.MaxValue will not
    /// decode.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("detections")]
    public int Detections { get; init; }

    /// <summary>
    /// Unexamined, TooLarge, Excluded and Absent are the engine's own tallies, sent as computed;
    /// nothing here checks them against Scanned or against each other.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("unexamined")]
    public long Unexamined { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("too_large")]
    public long TooLarge { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("excluded")]
    public long Excluded { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("absent")]
    public long Absent { get; init; }

    // The on-screen cap for the Findings field below.
    public const int MaxFindingsListed = 60;

    /// <summary>
    /// Holds up to MaxFindingsListed entries for display; Detections carries the count, so
    /// Findings.Count can be smaller than it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("findings")]
    public IReadOnlyList<ScanFinding> Findings { get; init; }

    // The files this scan could not examine, capped at MaxUnexaminedFilesListed so
    // the listing stays bounded.
    public const int MaxUnexaminedFilesListed = 100;

    /// <summary>
    /// Holds at most MaxUnexaminedFilesListed entries, for example 100 of 250 files, while
    /// UnexaminedFileCount still reports 250.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("unexamined_files")]
    public IReadOnlyList<ScanUnexaminedFile> UnexaminedFiles { get; init; }

    // The true count of unexamined files, not limited by MaxUnexaminedFilesListed.
    [System.Text.Json.Serialization.JsonPropertyName("unexamined_file_count")]
    public long UnexaminedFileCount { get; init; }

    // Of Scanned, how many skipped scanning entirely because a previous scan
    // already knows their current content is clean.
    [System.Text.Json.Serialization.JsonPropertyName("cached")]
    public long Cached { get; init; }

    // Files passed by the detectors' quick tier this pass, unexamined rather
    // than examined and not found anything - "passed a quick check, not
    // confirmed safe".
    [System.Text.Json.Serialization.JsonPropertyName("quick_skipped")]
    public long QuickSkipped { get; init; }

    // The structured answer to "why was anything skipped?": which exclusion and
    // how many records each one accounts for, in the engine's order.
    [System.Text.Json.Serialization.JsonPropertyName("skipped_because")]
    public IReadOnlyList<ScanSkipCount> SkippedBecause { get; init; }

    /// <summary>
    /// Has no default in the constructor, so if the reply omits timing this holds whatever default
    /// ScanTiming has.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("timing")]
    public ScanTiming Timing { get; init; }

    // Why this sweep's Detections/Unexamined counts cover what they cover, in the
    // engine's own words.
    [System.Text.Json.Serialization.JsonPropertyName("limits")]
    public string Limits { get; init; }
}
