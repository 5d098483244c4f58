/*
 * Runs the deep reasoner and the triager through LLamaSharp on tiny random-weight models, written
 * to a fresh temp folder for each test, so the checks cover plumbing rather than answer quality.
 * Candidates come from the single batch window over the Telemetry chain, with sequence 3 marked as
 * matched. The tests cover a parsed verdict, trimming a prompt that exceeds its token budget, the
 * severity gate in ReasoningCore, a triage read, thread tuning, and a triage read taking the
 * shared InferenceGate from a running deep explanation.
 */
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.Llm;
using GalvaLia.Detection.Reasoning;
using GalvaLia.Reasoning.Io;
using GalvaLia.Reasoning.Windowizing;
using GalvaLia.Stubs.ModelWriter;
using Xunit;

namespace GalvaLia.Tests.Reasoning;

/// <summary>Both tiers through LLamaSharp on the stub writer's tiny random-weight models.</summary>
[Collection(NativeModelsCollection.Name)]
public class LlamaTests
{
    /// <summary>
    /// Upper bound on each inference wait, so a stalled model fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(120);

    private static ReasoningCandidate Candidate(DetectionSeverity severity, int offset = 0)
    {
        // The chain is one process tree, so the builder yields exactly one window.
        var window = Assert.Single(BatchWindowBuilder.Build(Telemetry.Chain(offset), Telemetry.Provenance));
        // Marking sequence 3 as matched is what the budget test relies on to see the matched event
        // survive trimming.
        return new ReasoningCandidate(window, [CandidateTests.Rule(severity)], PromptText.Render(window))
        {
            MatchedSequences = new HashSet<long> { 3 },
        };
    }

    /// <summary>
    /// Loads the model before returning, so callers get a ready reasoner that they must dispose; it
    /// uses two threads and its own gate.
    /// </summary>
    private static LlamaSharpReasoner Deep(TinyModelFolder models, uint context = 4096)
    {
        var reasoner = new LlamaSharpReasoner(new LlmOptions { ModelDirectory = models.Path, ContextSize = context, Threads = 2 }, new InferenceGate(2));
        reasoner.Load();
        return reasoner;
    }

    [Fact]
    public async Task DeepTierAnswersWithAVerdictTheParserAccepts()
    {
        using var models = new TinyModelFolder();
        using var reasoner = Deep(models);
        var phases = new List<ReasoningPhase>();
        reasoner.Progress += p => phases.Add(p.Phase);
        var c = Candidate(DetectionSeverity.High);

        var explanation = await reasoner.ExplainAsync(c.Window, c.MatchedSequences, TestContext.Current.CancellationToken).WaitAsync(Bound);

        Assert.True(explanation.Result.Ok, explanation.Result.Detail + " / " + explanation.Completion);
        Assert.Contains(explanation.Result.Verdict!.Verdict, new[] { "malicious", "suspicious", "benign" });
        // All five chain events fit in the 4096-token context.
        Assert.Equal(5, explanation.EventsShown);
        // The reasoner's own token estimate for the window must equal the token count it actually
        // fed in.
        Assert.Equal(reasoner.ExpectedPromptTokens(c.Window), explanation.PromptTokens);
        Assert.Equal(ReasoningPhase.Done, phases[^1]);
    }

    [Fact]
    public async Task APromptOverTheBudgetKeepsTheMatchedEvents()
    {
        using var models = new TinyModelFolder();
        var c = Candidate(DetectionSeverity.High);
        int whole;
        // A throwaway reasoner with the roomy context measures the full window's prompt tokens
        // before the tight one is built.
        using (var roomy = Deep(models)) whole = roomy.ExpectedPromptTokens(c.Window);
        // One token short of the whole window: some events must go.
        using var reasoner = Deep(models, context: (uint)(whole - 1 + LlamaSharpReasoner.MaxAnswerTokens));

        var explanation = await reasoner.ExplainAsync(c.Window, c.MatchedSequences, TestContext.Current.CancellationToken).WaitAsync(Bound);

        // With the budget one token short, at least one of the five events is dropped and at least
        // one is kept, and the matched event is among those shown.
        Assert.InRange(explanation.EventsShown, 1, 4);
        Assert.Equal(1, explanation.MatchedShown);
        Assert.True(explanation.PromptTokens <= reasoner.PromptTokenBudget);
    }

    [Fact]
    public async Task QueueExplainsWhatMeetsTheSeverityGateAndNotTheRest()
    {
        using var models = new TinyModelFolder();
        using var reasoner = Deep(models);
        // With MinimumSeverity at High, the Medium candidate completes as NotEscalated and the
        // Critical one is explained.
        using var core = new ReasoningCore(reasoner, new ReasoningCoreOptions { MinimumSeverity = DetectionSeverity.High });
        var done = new List<ExplainedWindow>();
        var explained = new TaskCompletionSource<ExplainedWindow>();
        // Completed can fire from worker threads, so the list is locked; only an outcome other
        // than NotEscalated completes the wait.
        core.Completed += w => { lock (done) done.Add(w); if (w.Outcome != ExplanationOutcome.NotEscalated) explained.TrySetResult(w); };

        // Offset 1 gives the Medium candidate pids distinct from the Critical one.
        core.Submit(Candidate(DetectionSeverity.Medium, offset: 1));
        core.Submit(Candidate(DetectionSeverity.Critical));
        var result = await explained.Task.WaitAsync(Bound, TestContext.Current.CancellationToken);

        Assert.Equal(ExplanationOutcome.Explained, result.Outcome);
        Assert.NotNull(result.Verdict);
        Assert.True(result.InferenceSeconds > 0);
        // The Medium candidate, submitted first, is the first completion and was not escalated.
        Assert.Equal(ExplanationOutcome.NotEscalated, done[0].Outcome);
        Assert.True(core.Stats.IsConserved);
    }

    [Fact]
    public async Task TriageTierGivesAFirstReadOfTheCard()
    {
        using var models = new TinyModelFolder();
        using var triager = new LlamaSharpTriager(models.File(TinyModels.TriageFile), new InferenceGate(2), 2048u);
        triager.Load();
        using var core = new TriageCore(triager, 10);
        var read = new TaskCompletionSource<TriagedWindow>();
        core.Completed += w => read.TrySetResult(w);
        var c = Candidate(DetectionSeverity.High);

        core.Submit(c, TriageCard.Build(new TriageCardInput(c.Prompt, c.Detections, DetectionSeverity.High)));
        var triaged = await read.Task.WaitAsync(Bound, TestContext.Current.CancellationToken);

        Assert.NotNull(triaged.Result);
        Assert.NotEmpty(triaged.Result!.Summary);
        Assert.True(triaged.Outcome!.PromptTokens > 0);
    }

    [Fact]
    public void ThreadCountIsChosenByTimingPromptReads()
    {
        using var models = new TinyModelFolder();
        using var reasoner = Deep(models);

        // With processors set to 4, the tuner times prompt reads at 2 and 3 threads and picks one
        // of them; its text report names the base model file.
        var tuning = ReasoningThreadTuner.Tune(reasoner, processors: 4, TestContext.Current.CancellationToken);

        Assert.Contains(tuning.Threads, new[] { 2, 3 });
        Assert.Equal(new[] { 2, 3 }, tuning.Measured.Select(m => m.Threads));
        Assert.Contains(TinyModels.BaseFile, tuning.Text);
    }

    [Fact]
    public async Task ATriageReadGoesBeforeARunningDeepExplanation()
    {
        using var models = new TinyModelFolder();
        // Both tiers share this one gate, which is what lets the triage read cut into deep
        // generation.
        var gate = new InferenceGate(2);
        using var deep = new LlamaSharpReasoner(new LlmOptions { ModelDirectory = models.Path, ContextSize = 4096 }, gate);
        deep.Load();
        using var triager = new LlamaSharpTriager(models.File(TinyModels.TriageFile), gate, 2048u);
        triager.Load();
        var c = Candidate(DetectionSeverity.High);
        Task<TriageOutcome>? triage = null;
        var ct = TestContext.Current.CancellationToken;
        // The first generated deep token starts a triage read, between two deep decode steps.
        deep.Progress += p =>
        {
            // The null check starts the triage only once, on the first Generating report.
            if (p.Phase == ReasoningPhase.Generating && triage is null)
                triage = triager.TriageAsync(c.Window.WindowId, "RULES\n- Encoded PowerShell (high)", ct);
        };

        var explanation = await deep.ExplainAsync(c.Window, c.MatchedSequences, ct).WaitAsync(Bound, ct);
        // Awaited after the deep run; the ! relies on a Generating phase having been reported at
        // least once.
        var read = await triage!.WaitAsync(Bound, ct);

        Assert.True(explanation.Result.Ok);
        Assert.True(read.Result.Ok, read.Result.Failure);
        // Exactly one yield of the deep tier to triage, and the deep tier is no longer paused once
        // both have finished.
        Assert.Equal(1, gate.Yields);
        Assert.False(gate.DeepPaused);
    }
}
