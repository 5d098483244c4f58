using System.Text.Json.Serialization;

namespace GalvaLia.Engine.Contract;

/// <summary>What an <see cref="EngineMessage"/> on the push pipe carries; a number on the wire.</summary>
public enum EngineMessageKind
{
    Snapshot = 0,
    Detection = 1,
    Status = 2,
    Reasoning = 3,
    Scan = 4,
    Removed = 5,
    Forgotten = 6,
}

/// <summary>
/// An operator command's kind. A string on the wire; the names of the incident actions are the
/// action ids of <see cref="IncidentActionKind"/>, so a button's id decodes straight to its command.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<EngineCommandKind>))]
public enum EngineCommandKind
{
    [JsonStringEnumMemberName("ping")] Ping,
    [JsonStringEnumMemberName("quarantine")] Quarantine,
    [JsonStringEnumMemberName("restore")] Restore,
    [JsonStringEnumMemberName("delete")] Delete,
    [JsonStringEnumMemberName("dismiss")] Dismiss,
    [JsonStringEnumMemberName("resume")] Resume,
    [JsonStringEnumMemberName("scan")] Scan,
    [JsonStringEnumMemberName("explain")] Explain,
    [JsonStringEnumMemberName("set_auto_suspend")] SetAutoSuspend,
    [JsonStringEnumMemberName("scan_cancel")] ScanCancel,
    [JsonStringEnumMemberName("rescan_file")] RescanFile,
    [JsonStringEnumMemberName("pause")] Pause,
    [JsonStringEnumMemberName("stop")] Stop,
    [JsonStringEnumMemberName("force_kill")] ForceKill,
    [JsonStringEnumMemberName("force_kill_tree")] ForceKillTree,
    [JsonStringEnumMemberName("delete_file")] DeleteFile,
    [JsonStringEnumMemberName("delete_file_and_written")] DeleteFileAndWritten,
    [JsonStringEnumMemberName("declare_safe")] DeclareSafe,
}

/// <summary>Where a detection's model explanation stands.</summary>
public enum ExplanationState
{
    Pending,
    Explained,
    NotEscalated,
    Unavailable,
    Failed,
    Dropped,
    NotObserved,
}

/// <summary>One reasoning tier as the live page shows it: its model, what it is doing now, and its queue.</summary>
public sealed record ReasoningTierLive
{
    [JsonPropertyName("tier")] public string Tier { get; init; } = "";
    [JsonPropertyName("model")] public string Model { get; init; } = "";
    [JsonPropertyName("state")] public string State { get; init; } = "";
    [JsonPropertyName("detail")] public string Detail { get; init; } = "";
    /// "idle" | "reading" | "generating".
    [JsonPropertyName("phase")] public string Phase { get; init; } = "idle";
    [JsonPropertyName("active_id")] public string ActiveId { get; init; } = "";
    [JsonPropertyName("active_title")] public string ActiveTitle { get; init; } = "";
    [JsonPropertyName("active_severity")] public string ActiveSeverity { get; init; } = "";
    [JsonPropertyName("prompt_tokens")] public int PromptTokens { get; init; }
    [JsonPropertyName("generated")] public int Generated { get; init; }
    [JsonPropertyName("text")] public string Text { get; init; } = "";
    /// Prompt tokens read so far, when the reasoner counts them.
    [JsonPropertyName("prompt_read")] public int? PromptRead { get; init; }
    [JsonPropertyName("reading_s")] public double ReadingSeconds { get; init; }
    [JsonPropertyName("elapsed_s")] public double ElapsedSeconds { get; init; }
    [JsonPropertyName("tokens_per_s")] public double TokensPerSecond { get; init; }
    [JsonPropertyName("threads")] public int Threads { get; init; }
    [JsonPropertyName("completed")] public long Completed { get; init; }
    [JsonPropertyName("average_s")] public double AverageSeconds { get; init; }
    [JsonPropertyName("queue")] public IReadOnlyList<ReasoningQueueEntry> Queue { get; init; } = [];
}

/// <summary>One detection waiting in a reasoning tier's queue.</summary>
public sealed record ReasoningQueueEntry
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("title")] public string Title { get; init; } = "";
    [JsonPropertyName("severity")] public string Severity { get; init; } = "";
    [JsonPropertyName("rank")] public int Rank { get; init; }
    /// Asked for by an operator (Explain now) rather than queued by the engine.
    [JsonPropertyName("requested")] public bool Requested { get; init; }
}

/// <summary>One file an on-demand scan found, for the scan page's list.</summary>
public sealed record ScanFinding
{
    [JsonPropertyName("path")] public string Path { get; init; } = "";
    [JsonPropertyName("signature")] public string Signature { get; init; } = "";
    [JsonPropertyName("severity")] public string Severity { get; init; } = "";
    [JsonPropertyName("detector")] public string Detector { get; init; } = "";
    [JsonPropertyName("author")] public string Author { get; init; } = "";
}

/// <summary>One file a scan could not examine: which engine gave up and why.</summary>
public sealed record ScanUnexaminedFile
{
    [JsonPropertyName("path")] public string Path { get; init; } = "";
    [JsonPropertyName("engine")] public string Engine { get; init; } = "";
    [JsonPropertyName("reason")] public string Reason { get; init; } = "";
    [JsonPropertyName("seconds")] public double Seconds { get; init; }
}

/// <summary>How many paths one exclusion kept out of a scan.</summary>
public sealed record ScanSkipCount
{
    [JsonPropertyName("because")] public string Because { get; init; } = "";
    [JsonPropertyName("count")] public long Count { get; init; }
}

/// <summary>Where a scan's time went.</summary>
public sealed record ScanTiming
{
    [JsonPropertyName("files")] public long Files { get; init; }
    [JsonPropertyName("list_s")] public double ListSeconds { get; init; }
    [JsonPropertyName("scan_s")] public double ScanSeconds { get; init; }
    [JsonPropertyName("workers")] public int Workers { get; init; }
    [JsonPropertyName("clamav_s")] public double ClamAvSeconds { get; init; }
    [JsonPropertyName("yara_s")] public double YaraSeconds { get; init; }
    [JsonPropertyName("response_s")] public double ResponseSeconds { get; init; }
}
