namespace GalvaLia.Engine.Contract;

using System.Text.Json.Serialization;

/// <summary>
/// What the UI needs to know which protection it has and what the build-up layer
/// is keeping from it.
/// </summary>
public sealed record EngineStatus
{
    /// <summary>One row per subsystem, in the order <c>aegis status</c> shows them.</summary>
    [JsonPropertyName("subsystems")]
    public IReadOnlyList<SubsystemState> Subsystems { get; init; } = [];

    /// <summary>
    /// The protection the engine gave, named for the layer that makes it
    /// (<see cref="Protection"/>); empty while the engine gives none.
    /// </summary>
    [JsonPropertyName("protection")]
    public string Protection { get; init; } = "";

    /// <summary>
    /// How the sensor covers what the protection is made of (<see cref="
    /// Contract.ProtectionDetail"/>) — words rather than a fraction, because
    /// the six things are not weighted alike (<see cref="Protection"/>): which
    /// of them are done, which the engine is waiting on, and what is outside
    /// the protection and so is never counted. Empty while the engine gives
    /// none.
    /// </summary>
    [JsonPropertyName("protection_detail")]
    public string ProtectionDetail { get; init; } = "";

    /// <summary>Events held because of arrival bursts (<see cref="BuildUp"/>).</summary>
    [JsonPropertyName("events_held_during_build_up")]
    public long EventsHeldDuringBuildUp { get; init; }

    /// <summary>File hits held because of arrival bursts (<see cref="BuildUp"/>).</summary>
    [JsonPropertyName("file_hits_held_during_build_up")]
    public long FileHitsHeldDuringBuildUp { get; init; }

    /// <summary>Whether an arrival burst has the sensor on a first look.</summary>
    [JsonPropertyName("auto_suspend")]
    public string AutoSuspend { get; init; } = "";

    /// <summary>Telemetry events handed to the detection pipeline.</summary>
    [JsonPropertyName("events_seen")]
    public long EventsSeen { get; init; }

    /// <summary>Detections produced (includes file-scan hits).</summary>
    [JsonPropertyName("events_matched")]
    public long EventsMatched { get; init; }

    /// <summary>Events seen, by kind.</summary>
    [JsonPropertyName("events_by_kind")]
    public IReadOnlyDictionary<string, long> EventsByKind { get; init; } = new Dictionary<string, long>();

    /// <summary>Events folded into one explanation, from a kind that was decided.</summary>
    [JsonPropertyName("events_folded")]
    public long EventsFolded { get; init; }

    /// <summary>Detections waiting for the detection pipeline.</summary>
    [JsonPropertyName("queue_depth")]
    public int QueueDepth { get; init; }

    /// <summary>Detections being worked on right now.</summary>
    [JsonPropertyName("queue_running")]
    public int QueueRunning { get; init; }

    /// <summary>Files read since the engine started.</summary>
    [JsonPropertyName("files_scanned")]
    public long FilesScanned { get; init; }

    /// <summary>
    /// Kept for the wire; the file scanner keeps no queue in front of its
    /// workers, so always "inactive" now. The pipeline behind it is gone too:
    /// a file that matches is one detection (<see cref="EngineStatus"/>, file
    /// kind), there is nothing to explain afterwards.
    /// </summary>
    [JsonPropertyName("scan_queue_state")]
    public string ScanQueueState { get; init; } = "";

    /// <summary>Always empty now (kept for the wire).</summary>
    [JsonPropertyName("scan_queue_detail")]
    public string ScanQueueDetail { get; init; } = "";

    /// <summary>
    /// Files the OS handed over that no worker ran to the end, since the
    /// engine started — a shutting-down engine's leftovers, or a worker's
    /// failure (both logged; the OS re-offers the file later).
    /// </summary>
    [JsonPropertyName("scan_dropped")]
    public long ScanDropped { get; init; }

    /// <summary>
    /// Every rule the engine has, kept or not, by author
    /// (<see cref="ProtectionDetail"/>'s line) — <c>census=N
    /// own=author:count,…</c>.
    /// </summary>
    [JsonPropertyName("rule_census")]
    public string RuleCensus { get; init; } = "";

    /// <summary>Authors in the census.</summary>
    [JsonPropertyName("rule_authors")]
    public int RuleAuthors { get; init; }

    /// <summary>Rules the consoled have written (<see cref="RulePath"/>/local).</summary>
    [JsonPropertyName("local_rules")]
    public int LocalRules { get; init; }

    /// <summary>
    /// The YARA census (<see cref="Contract.YaraCensus"/>) — which author /
    /// ruleset wrote each rule that runs and how many, plus what the local
    /// sources were refused over (it is not refused silently); empty while
    /// it runs none.
    /// </summary>
    [JsonPropertyName("yara_census")]
    public string YaraCensus { get; init; } = "";

    /// <summary>YARA authors in the census.</summary>
    [JsonPropertyName("yara_authors")]
    public int YaraAuthors { get; init; }

    /// <summary>
    /// Whether the sensor holds what it took since it started (nothing
    /// dropped for space). Always true now: the bounded feed went, the
    /// pipeline is unbounded and memory-bounded (<c>sigma.max_working_megabytes</c>),
    /// so there is nothing to drop for space — kept for the wire.
    /// </summary>
    [JsonPropertyName("conserved")]
    public bool Conserved { get; init; } = true;

    /// <summary>
    /// When the engine last probed that Sysmon is installed and producing
    /// events; empty while it never did (Sysmon absent — see <see
    /// cref="ProtectionDetail"/>). One probe, at start-up.
    /// </summary>
    [JsonPropertyName("sysmon_probed_at")]
    public DateTimeOffset? SysmonProbedAt { get; init; }

    /// <summary>Strictly monotone clock — unaffected by wall-clock adjustments.</summary>
    [JsonPropertyName("uptime_seconds")]
    public double UptimeSeconds { get; init; }

    /// <summary>How long a detection named by a model usually waits for it.</summary>
    [JsonPropertyName("typical_inference_seconds")]
    public double TypicalInferenceSeconds { get; init; }

    /// <summary>What a model is weighed against, on the sizes seen since the start.</summary>
    [JsonPropertyName("seconds_per_prompt_token")]
    public double SecondsPerPromptToken { get; init; }

    /// <summary>Bounded sample over which the two means above are computed.</summary>
    [JsonPropertyName("explanation_timings")]
    public IReadOnlyList<TimingSample> ExplanationTimings { get; init; } = [];

    /// <summary>
    /// Input size beyond which an explanation's model is given up on entirely;
    /// 0 = no budget in force. Lets a client say why one is showing a name —
    /// and which — rather than a summary.
    /// </summary>
    [JsonPropertyName("prompt_token_budget")]
    public int PromptTokenBudget { get; init; }

    /// <summary>
    /// The detection an explanation is asking for at this moment; empty while
    /// the explainer is idle or running without a model.
    /// </summary>
    [JsonPropertyName("explaining_id")]
    public string ExplainingId { get; init; } = "";

    /// <summary>Model explanations submitted since the engine started, each stopped before its model finished.</summary>
    [JsonPropertyName("explanations_interrupted")]
    public long ExplanationsInterrupted { get; init; }

    /// <summary>
    /// Which a detection must rate, as the engine enforces it and as
    /// <c>sigma.rule_minimum_level</c> names it; empty while the engine
    /// enforces none.
    /// </summary>
    [JsonPropertyName("explanation_threshold")]
    public string ExplanationThreshold { get; init; } = "";

    /// <summary>
    /// The file-relevant entries of what the engine would do right now on a
    /// detection of each level (<see cref="ResponsePolicy"/>) — e.g.
    /// ["High: quarantine file"], ["Medium: suspend (model agrees)"],
    /// ["Low: notify"], ["no response set — the engine would act on nothing"].
    /// Empty while the engine does none. This line says what the engine
    /// DOES; what it would KILL is shown with process restraint, separately.
    /// </summary>
    [JsonPropertyName("response_policy")]
    public IReadOnlyList<string> ResponsePolicy { get; init; } = [];
}
