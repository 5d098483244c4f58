using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaLia.Engine.Contract;

/// <summary>
/// One detection, everything the UI needs to show it and everything the
/// analyst needs to decide. Serialized as one JSON object per line (JSONL).
/// </summary>
public sealed record DetectionRecord
{
    // --- Identity and timing. ---

    [JsonPropertyName("id")] public string Id { get; init; } = "";
    /// <summary>
    /// A DateTimeOffset is not nullable, so a line without "observed" reads back as
    /// DateTimeOffset.MinValue rather than failing.
    /// </summary>
    [JsonPropertyName("observed")] public DateTimeOffset Observed { get; init; }
    [JsonPropertyName("host")] public string Host { get; init; } = "";
    [JsonPropertyName("root")] public string RootImage { get; init; } = "";

    /// <summary>
    /// The binary the engine actually trusted, when its identity did not
    /// match its name.
    /// </summary>
    [JsonPropertyName("renamed_image")]
    public string RenamedImage { get; init; } = "";

    /// <summary>
    /// The name that image impersonates (OriginalFileName), or empty.
    /// </summary>
    [JsonPropertyName("renamed_as")]
    public string RenamedAs { get; init; } = "";

    // --- The SOC contract: does this fire, how hard, and why. ---

    [JsonPropertyName("confidence")] public double Confidence { get; init; }

    /// <summary>
    /// Why the confidence is what it is: "independent sources agree", "one
    /// alert plus a trusted-process corroboration", or "one alert".
    /// </summary>
    [JsonPropertyName("severity_rationale")]
    public string SeverityRationale { get; init; } = "";

    /// <summary>
    /// Whether the confidence floor RAISED this above what the finding's own
    /// level would have shown.
    /// </summary>
    [JsonPropertyName("severity_escalated")]
    public bool SeverityEscalated { get; init; }

    /// <summary>
    /// Count of rules that fired for this detection.
    /// </summary>
    [JsonPropertyName("rules_fired")] public int RulesFired { get; init; }

    /// <summary>
    /// Counted separately from RulesFired. Several fired rules may count here as fewer when they
    /// share a source.
    /// </summary>
    [JsonPropertyName("independent_rules")]
    public int IndependentRules { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, not by content, so two records with equal
    /// hits still compare unequal. The empty default applies only when the key is absent. An
    /// explicit JSON null still yields null.
    /// </summary>
    [JsonPropertyName("hits")]
    public IReadOnlyList<RuleHit> Hits { get; init; } = [];

    /// <summary>
    /// Free text, not an enum, so any consumer comparing it must match the writer's exact spelling
    /// and case.
    /// </summary>
    [JsonPropertyName("severity")] public string Severity { get; init; } = "";

    // --- The SOC contract's third leg: how trustworthy the evidence is. ---

    /// <summary>
    /// Whether an evidence source that should have reported, did not.
    /// </summary>
    [JsonPropertyName("incomplete")]
    public bool IsIncomplete { get; init; }

    /// <summary>
    /// Nullable although it defaults to empty, so a JSON null here arrives as null. Readers must
    /// treat null and empty alike as "nothing missing named".
    /// </summary>
    [JsonPropertyName("missing")]
    public string? MissingEvidence { get; init; } = "";

    /// <summary>
    /// The event window already rendered as text, stored so the UI does not rebuild it.
    /// </summary>
    [JsonPropertyName("window")]
    public string RenderedWindow { get; init; } = "";

    // --- The response outcome: computed fact, not model output. ---

    /// <summary>
    /// What actually happened to the response.
    /// </summary>
    [JsonPropertyName("response_outcome")]
    public string ResponseOutcome { get; init; } = "";

    /// <summary>What the attempt actually did and what it could not reach.</summary>
    [JsonPropertyName("response_detail")]
    public string ResponseDetail { get; init; } = "";

    /// <summary>
    /// Text, not a flag, so a skipped scan and a clean scan can be told apart.
    /// </summary>
    [JsonPropertyName("memory_scan")]
    public string MemoryScan { get; init; } = "";

    /// <summary>
    /// Empty when nothing was quarantined. QuarantineReleased only has meaning when this is set.
    /// </summary>
    [JsonPropertyName("quarantine_id")]
    public string QuarantineId { get; init; } = "";

    /// <summary>
    /// False covers both an analyst-driven response and no response at all. Read ResponseOutcome to
    /// know which.
    /// </summary>
    [JsonPropertyName("response_automatic")]
    public bool ResponseWasAutomatic { get; init; }

    /// <summary>
    /// Kept apart from ResponseOutcome, so a response can succeed while containment fails, or the
    /// reverse.
    /// </summary>
    [JsonPropertyName("containment_outcome")]
    public string ContainmentOutcome { get; init; } = "";

    [JsonPropertyName("containment_detail")]
    public string ContainmentDetail { get; init; } = "";

    /// <summary>
    /// Pairs with SuspendedAtStartPid and SubjectPid. Releasing a hold needs this id, not only a
    /// PID.
    /// </summary>
    [JsonPropertyName("suspension_id")]
    public string SuspensionId { get; init; } = "";

    /// <summary>The PID the suspension was RECORDED against.</summary>
    [JsonPropertyName("suspended_at_start_pid")]
    public int SuspendedAtStartPid { get; init; }

    // --- The explanation -- the slow tier. ---

    [JsonPropertyName("state")]
    public ExplanationState State { get; init; }

    /// <summary>
    /// Model output, kept apart from ResponseOutcome, which is computed fact. A verdict here never
    /// changes what the response did.
    /// </summary>
    [JsonPropertyName("model_verdict")]
    public string ModelVerdict { get; init; } = "";

    [JsonPropertyName("model_technique")]
    public string ModelTechnique { get; init; } = "";

    /// <summary>
    /// Not nullable, so a record with no model answer also reads 0 here. Check State before
    /// trusting this value.
    /// </summary>
    [JsonPropertyName("model_confidence")]
    public double ModelConfidence { get; init; }

    /// <summary>
    /// The model's narrative. It may cite paths also listed in InvolvedFiles.
    /// </summary>
    [JsonPropertyName("storyline")]
    public string Storyline { get; init; } = "";

    /// <summary>What happened and why it stopped, shown to the analyst.</summary>
    [JsonPropertyName("state_detail")]
    public string StateDetail { get; init; } = "";

    /// <summary>How long the model took.</summary>
    [JsonPropertyName("inference_seconds")]
    public double InferenceSeconds { get; init; }

    /// <summary>How many prompt tokens the model read.</summary>
    [JsonPropertyName("prompt_tokens")]
    public int PromptTokens { get; init; }

    /// <summary>How many prompt tokens were expected.</summary>
    [JsonPropertyName("expected_prompt_tokens")]
    public int ExpectedPromptTokens { get; init; }

    /// <summary>How many behavioural events the model was shown.</summary>
    [JsonPropertyName("model_events_shown")]
    public int ModelEventsShown { get; init; }

    /// <summary>How many of the shown events its cited evidence actually related to.</summary>
    [JsonPropertyName("model_matched_shown")]
    public int ModelMatchedShown { get; init; }

    /// <summary>How many distinct events the finding pins as its evidence.</summary>
    [JsonPropertyName("matched_events")]
    public int MatchedEvents { get; init; }

    /// <summary>How many events the reasoner examined.</summary>
    [JsonPropertyName("window_events")]
    public int WindowEvents { get; init; }

    /// <summary>When the call began, so a still-running one can say for how long.</summary>
    [JsonPropertyName("explaining_since")]
    public DateTimeOffset? ExplainingSince { get; init; }

    // --- The three numbers the analyst's questions are really asking for. ---

    /// <summary>What was acted on: the full path.</summary>
    [JsonPropertyName("subject_path")]
    public string SubjectPath { get; init; } = "";

    /// <summary>How many times this record was folded in after the first.</summary>
    [JsonPropertyName("repeats")]
    public int Repeats { get; init; }

    /// <summary>When the latest repeat was seen.</summary>
    [JsonPropertyName("last_seen")]
    public DateTimeOffset? LastSeen { get; init; }

    /// <summary>The PID the suspension targeted -- an analyst releasing "the pid" needs the right one.</summary>
    [JsonPropertyName("subject_pid")]
    public int? SubjectPid { get; init; }

    /// <summary>Whether the analyst has dismissed this record -- independent of its lifecycle outcome.</summary>
    [JsonPropertyName("dismissed")]
    public bool Dismissed { get; init; }

    /// <summary>Who dismissed it, when it is dismissed.</summary>
    [JsonPropertyName("dismissed_by")]
    public string? DismissedBy { get; init; } = "";

    /// <summary>When the dismissal was recorded.</summary>
    [JsonPropertyName("dismissed_at")]
    public DateTimeOffset? DismissedAt { get; init; }

    /// <summary>Whether the isolated file has been restored.</summary>
    [JsonPropertyName("quarantine_released")]
    public bool QuarantineReleased { get; init; }

    /// <summary>Whether the hold on the stopped process has been released.</summary>
    [JsonPropertyName("suspension_released")]
    public bool SuspensionReleased { get; init; }

    // --- What triage said before the forensics ran, in words. ---

    /// <summary>
    /// The triage state, as text.
    /// </summary>
    [JsonPropertyName("triage_state")]
    public string TriageState { get; init; } = "";

    /// <summary>
    /// Prose for display only. TriageFacts carries the individual observations.
    /// </summary>
    [JsonPropertyName("triage_summary")]
    public string TriageSummary { get; init; } = "";

    /// <summary>The model's own assessment -- text, never a parsed decision.</summary>
    [JsonPropertyName("triage_assessment")]
    public string TriageAssessment { get; init; } = "";

    /// <summary>Why a model's own call failed, or what stopped the rest -- the analyst must not read a miss as agreement.</summary>
    [JsonPropertyName("triage_detail")]
    public string TriageDetail { get; init; } = "";

    /// <summary>
    /// Zero both when triage was instant and when it never ran. TriageState tells the two apart.
    /// </summary>
    [JsonPropertyName("triage_seconds")]
    public double TriageSeconds { get; init; }

    /// <summary>
    /// What the filter observed, one finding per entry.
    /// </summary>
    [JsonPropertyName("triage_facts")]
    public IReadOnlyList<string> TriageFacts { get; init; } = [];

    // --- The router's call. ---

    [JsonPropertyName("route_rank")]
    public int RouteRank { get; init; }

    /// <summary>
    /// Set by the router. This is independent of SeverityEscalated, which reflects the confidence
    /// floor, and the two can differ on the same record.
    /// </summary>
    [JsonPropertyName("route_escalated")]
    public bool RouteEscalated { get; init; }

    /// <summary>
    /// One entry per reason the router gave. An empty list does not by itself mean the route was
    /// not escalated.
    /// </summary>
    [JsonPropertyName("route_reasons")]
    public IReadOnlyList<string> RouteReasons { get; init; } = [];

    /// <summary>
    /// Empty when the tiers agree. Otherwise it holds text describing the disagreement.
    /// </summary>
    [JsonPropertyName("tier_disagreement")]
    public string TierDisagreement { get; init; } = "";

    /// <summary>
    /// Nullable on purpose: null means no score was produced. A genuine 0.0 remains a real score.
    /// </summary>
    [JsonPropertyName("behaviour_score")]
    public double? BehaviourScore { get; init; }

    [JsonPropertyName("novelty_score")]
    public double? NoveltyScore { get; init; }

    /// <summary>
    /// These latencies are nullable so a stage that never ran shows as null instead of a misleading
    /// 0 seconds.
    /// </summary>
    [JsonPropertyName("latency_collect_seconds")]
    public double? LatencyCollectSeconds { get; init; }

    [JsonPropertyName("latency_window_seconds")]
    public double? LatencyWindowSeconds { get; init; }

    [JsonPropertyName("latency_response_seconds")]
    public double? LatencyResponseSeconds { get; init; }

    /// <summary>When the acted-on process began.</summary>
    [JsonPropertyName("subject_started")]
    public DateTimeOffset? SubjectStarted { get; init; }

    /// <summary>
    /// Paths written by behaviour the window attributes to the suspect --
    /// not proven causation.
    /// </summary>
    [JsonPropertyName("written_files")]
    public IReadOnlyList<string> WrittenFiles { get; init; } = [];

    /// <summary>
    /// Paths the reasoner's own words placed in the verdict.
    /// </summary>
    [JsonPropertyName("involved_files")]
    public IReadOnlyList<string> InvolvedFiles { get; init; } = [];

    /// <summary>The response actions offered for this detection.</summary>
    [JsonPropertyName("actions")]
    public IReadOnlyList<OfferedAction> Actions { get; init; } = [];

    /// <summary>
    /// How the acted-on process's lineage reads, when that is worth saying.
    /// </summary>
    [JsonPropertyName("process_note")]
    public string ProcessNote { get; init; } = "";
}
