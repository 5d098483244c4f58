using GalvaLia.Common.Events;
using GalvaLia.Detection.Abstractions;

namespace GalvaLia.Detection.Sigma;

/// <summary>
/// A compiled and ready rule set. Construct it <b>once</b>: compiling a
/// <c>|re</c> pattern dominates the cost, and a per-event instance would
/// re-pay it for every event.
/// </summary>
public sealed class SigmaEvaluator : IEventDetector
{
    /// <summary>
    /// Shared empty result, so an event that matches nothing allocates no list.
    /// </summary>
    private static readonly IReadOnlyList<DetectionResult> None = Array.Empty<DetectionResult>();

    public const string DetectorId = "sigma";

    /// <summary>How many unexamined evaluations are kept for <see cref="UnexaminedSince"/>.</summary>
    private const int UnexaminedKept = 1000;

    /// <summary>
    /// Rules grouped by log-source category, compared case-insensitively; every rule sits under
    /// exactly one category.
    /// </summary>
    private readonly Dictionary<string, List<SigmaRule>> _byCategory;
    private readonly FieldMapper _mapper;
    private readonly ProcessLineage _lineage;
    /// <summary>
    /// Oldest entries leave first once more than UnexaminedKept are held, so UnexaminedSince only
    /// sees the most recent thousand.
    /// </summary>
    private readonly Queue<UnexaminedEvaluation> _unexamined = new();

    /// <summary>
    /// When Sysmon last reported a file creation. Two drivers watch file creation
    /// — the Sysmon one and the kernel one — so <see cref="FieldMapper.RouteCategories(EventEnvelope, bool)"/>
    /// asks whether Sysmon is still doing it, rather than one driver being retired for the other.
    /// </summary>
    private DateTimeOffset? _lastSysmonFileCreate;

    /// <summary>
    /// How long after the last Sysmon file-create event a file-create is still treated as Sysmon's
    /// to evaluate. Past it, the kernel driver answers file rules again.
    /// </summary>
    public static readonly TimeSpan SysmonFileCreateQuiet = TimeSpan.FromSeconds(60);

    /// <param name="report">
    /// The load result. Every active rule in it is registered.
    /// </param>
    public SigmaEvaluator(SigmaLoadReport report, ProcessLineage? lineage = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        Report = report;
        _lineage = lineage ?? new ProcessLineage();
        _mapper = new FieldMapper(_lineage);
        _byCategory = new Dictionary<string, List<SigmaRule>>(StringComparer.OrdinalIgnoreCase);
        // Rules sharing a category keep the order the report lists them in, which is the order
        // they are evaluated and results are returned.
        foreach (var rule in report.Active)
        {
            if (!_byCategory.TryGetValue(rule.LogsourceCategory, out var bucket))
                _byCategory[rule.LogsourceCategory] = bucket = [];
            bucket.Add(rule);
        }
    }

    public string Name => DetectorId;

    /// <summary>
    /// True while there is anything to evaluate. A detector without rules is
    /// reported unavailable rather than quietly silent.
    /// </summary>
    public bool IsAvailable => _byCategory.Count > 0;

    public SigmaLoadReport Report { get; }

    /// <summary>The lineage the enrichment reads.</summary>
    public ProcessLineage Lineage => _lineage;

    /// <summary>When Sysmon last reported a file creation, if ever.</summary>
    public DateTimeOffset? LastSysmonFileCreate => _lastSysmonFileCreate;

    public long SysmonFileCreatesRouted { get; private set; }

    public long KernelFileOpensIgnored { get; private set; }

    public long KernelFileCreatesDeferred { get; private set; }

    public long KernelFileCreatesRouted { get; private set; }

    /// <summary>Budget for the second attempt at an evaluation whose first attempt timed out.</summary>
    public TimeSpan RetryBudget { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Budget for the first attempt at an evaluation; <c>null</c> uses the default.</summary>
    public TimeSpan? FirstBudget { get; init; }

    public long EvaluationsRetried { get; private set; }

    public long EvaluationsUnexamined { get; private set; }

    public UnexaminedEvaluation? LastUnexamined { get; private set; }

    /// <summary>
    /// True while Sysmon reported a file creation no longer than
    /// <see cref="SysmonFileCreateQuiet"/> before <paramref name="at"/>.
    /// </summary>
    public bool SysmonFileCreatesLiveAt(DateTimeOffset at) =>
        _lastSysmonFileCreate is { } t && at - t <= SysmonFileCreateQuiet;

    public IReadOnlyList<DetectionResult> Inspect(EventEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // Lineage is fed before any routing or subject lookup, so an event can resolve its own
        // process.
        _lineage.Observe(envelope);
        // Sysmon event 11 is FileCreate. The mark only moves forward, so an event
        // delivered late never pulls it back.
        if (envelope.Payload is SysmonEventPayload s && s.SysmonEventId == FieldMapper.SysmonFileCreateEventId
            && (_lastSysmonFileCreate is not { } prior || envelope.Timestamp > prior))
            _lastSysmonFileCreate = envelope.Timestamp;
        // Counted for every Sysmon FileCreate, including late ones that did not move the mark.
        if (envelope.Payload is SysmonEventPayload sysmonPayload
            && sysmonPayload.SysmonEventId == FieldMapper.SysmonFileCreateEventId)
        {
            SysmonFileCreatesRouted++;
        }

        // Judged at the event's own timestamp, not the wall clock: with the 60 second quiet
        // window, a kernel create at 10:00:45 is deferred after a Sysmon create at 10:00:00, and
        // one at 10:01:01 is routed.
        var sysmonLive = SysmonFileCreatesLiveAt(envelope.Timestamp);

        var categories = FieldMapper.RouteCategories(envelope, sysmonLive);
        // Only counters are kept here; the routing decision itself was already made by
        // RouteCategories with the same sysmonLive value.
        if (envelope.Payload is FileEventPayload { Operation: "create" } fileCreatePayload)
        {
            // A kernel create whose disposition cannot create a file is an open and is counted as
            // ignored whether or not Sysmon is live.
            if (!FileDisposition.MayCreate(fileCreatePayload.Disposition))
                KernelFileOpensIgnored++;
            else if (sysmonLive)
                KernelFileCreatesDeferred++;
            else
                KernelFileCreatesRouted++;
        }
        // An event that routes to no category never reaches rule evaluation.
        if (categories.Count == 0) return None;

        List<DetectionResult>? results = null;
        foreach (var category in categories)
        {
            if (!_byCategory.TryGetValue(category, out var rules)) continue;
            // One lookup per category is shared by every rule of that category and later by
            // ToResult, so matched fields report the same values the rule saw.
            var lookup = _mapper.CreateLookup(envelope, category);
            // The process the verdict lands on; null when no image path is known for it.
            var subject = ResolveSubject(envelope);
            foreach (var rule in rules)
            {
                // Rules for another product cannot fire on the Windows pipeline:
                // only `product: windows` or an empty product run.
                if (rule.LogsourceProduct.Length > 0
                    && !rule.LogsourceProduct.Equals("windows", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A rule without a detection block never matches.
                if (rule.Detection is null || !Evaluate(rule, lookup, category, envelope)) continue;
                (results ??= new List<DetectionResult>()).Add(ToResult(rule, lookup, subject));
            }
        }
        // None rather than a fresh empty list for every envelope that matched no rule.
        return results ?? None;
    }

    /// <summary>Counts the evaluations left unexamined at or after <paramref name="since"/>.</summary>
    public int UnexaminedSince(DateTimeOffset since) =>
        _unexamined.Count(u => u.At >= since);

    /// <summary>
    /// Matches the rule within <see cref="FirstBudget"/>; a timed-out attempt is retried once
    /// within <see cref="RetryBudget"/>, and one that times out again is recorded as unexamined.
    /// </summary>
    private bool Evaluate(SigmaRule rule, Func<string, string?> lookup, string category, EventEnvelope envelope)
    {
        try
        {
            // The modifier timeout state is ambient, so every attempt starts a fresh budget before
            // matching.
            SigmaModifiers.BeginEvaluation(FirstBudget);
            var matched = rule.Detection!.Matches(lookup);
            // A plain non-match that did not time out is final; only a timeout earns the second
            // attempt.
            if (matched || !SigmaModifiers.TimedOut) return matched;

            EvaluationsRetried++;
            SigmaModifiers.BeginEvaluation(RetryBudget);
            if (rule.Detection!.Matches(lookup)) return true;

            // A second non-match within budget is a real non-match and is not recorded.
            if (SigmaModifiers.TimedOut)
            {
                var unexamined = new UnexaminedEvaluation(
                    rule.Title, rule.Id, category, envelope.Sequence, envelope.Timestamp, DateTimeOffset.UtcNow);
                EvaluationsUnexamined++;
                LastUnexamined = unexamined;
                _unexamined.Enqueue(unexamined);
                while (_unexamined.Count > UnexaminedKept)
                    _unexamined.Dequeue();
            }
            return false;
        }
        finally
        {
            // Runs on every exit, including exceptions, so the budget set here never carries over
            // to evaluations outside this method.
            SigmaModifiers.BeginEvaluation(null);
        }
    }

    private static DetectionResult ToResult(
        SigmaRule rule,
        Func<string, string?> lookup,
        DetectionSubject? subject)
    {
        // Keyed case-insensitively; a field named in several selections keeps the first value
        // read, which is the same lookup result anyway.
        var matched = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        if (rule.Detection is {} ruleDetectionPresent)
        {
            foreach (var selection in ruleDetectionPresent.Selections)
            foreach (var group in selection.Groups)
            foreach (var condition in group.Conditions)
                if (!matched.ContainsKey(condition.Field)) matched[condition.Field] = lookup(condition.Field);
        }

        // The map reuses the same lookup the match evaluated.
        var degraded = rule.LoadStatus == SigmaRuleStatus.Degraded;
        // Stays empty for rules that loaded without degradation.
        var gaps = string.Empty;
        if (degraded)
        {
            // Duplicate gap names are dropped and the rest sorted ordinally, so the same rule
            // always yields the same text, such as "missing telemetry: A, B".
            var names = rule.Gaps.Select(g => g.Name).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.Ordinal);
            gaps = "missing telemetry: " + string.Join(", ", names);
        }
        return new DetectionResult(
            DetectorId,
            rule.Id,
            rule.Title,
            rule.Author,
            rule.Level,
            rule.Description,
            rule.TechniqueIds,
            matched,
            rule.References,
            degraded,
            gaps)
        {Subject = subject};
    }

    private DetectionSubject? ResolveSubject(EventEnvelope envelope)
    {
        // Sysmon payloads yield a process only for FileCreate (event 11); other Sysmon events get
        // no subject.
        var id = envelope.Payload switch
        {
            ProcessEventPayload p => p.ProcessId,
            FileEventPayload f => f.ProcessId,
            RegistryEventPayload r => r.ProcessId,
            ImageEventPayload i => i.ProcessId,
            PowerShellEventPayload ps => ps.ProcessId,
            WfpFlowEventPayload w => w.ProcessId,
            SysmonEventPayload { SysmonEventId: FieldMapper.SysmonFileCreateEventId } sysmonPayload => sysmonPayload.ProcessId,
            _ => (int?)null
        };
        if (id is not { } value) return null;

        // An image path captured at process creation wins over lineage, since it needs no later
        // lookup.
        if (envelope.Payload is ProcessEventPayload { PathSource: ImagePathSource.Kernel } created
            && !string.IsNullOrWhiteSpace(created.ImagePath))
            return new DetectionSubject(created.ProcessId, created.ImagePath);

        var lineage = _lineage.Resolve(value);
        var kernel = lineage?.KernelImagePath;
        // No subject when lineage does not know the process or holds no kernel image path for it.
        return kernel is not { Length: > 0 } ? null : new DetectionSubject(value, kernel);
    }

    /// <summary>An evaluation that timed out on both attempts, so its rule was never decided for the event.</summary>
    public sealed record UnexaminedEvaluation(
        string RuleTitle,
        string RuleId,
        string Category,
        long EventSequence,
        DateTimeOffset EventTime,
        DateTimeOffset At);
}
