using System.Diagnostics;
using System.Text.Json;
using LLama;
using LLama.Common;

namespace GalvaLia.Detection.Llm;

/// <summary>
/// The triage tier on LLamaSharp: a small stock instruct model reads the triage card and gives a
/// one-sentence first read, answering under a grammar that admits only its JSON object. A read
/// holds the <see cref="InferenceGate"/> for its whole length, going before a deep explanation.
/// </summary>
public sealed class LlamaSharpTriager : ITriageReasoner, IReasoningProgressSource
{
    public const int MaxAnswerTokens = 256;

    internal const string SystemPrompt =
        "You give the first read of a security incident from the brief below: the rules that fired and the facts " +
        "drawn from the telemetry. Answer with one JSON object and nothing else: " +
        "{\"assessment\":\"likely_benign|suspicious|likely_malicious\",\"summary\":\"one sentence\"}";

    internal const string AnswerGrammar =
        "root ::= \"{\\\"assessment\\\":\\\"\" assessment \"\\\",\\\"summary\\\":\\\"\" summary \"\\\"}\"\n" +
        "assessment ::= \"likely_benign\" | \"suspicious\" | \"likely_malicious\"\n" +
        "summary ::= [A-Za-z0-9 ,.;:()'/-]{1,200}\n";

    private readonly string _modelPath;
    private readonly InferenceGate? _gate;
    private readonly uint _contextSize;
    private LLamaWeights? _weights;
    private ModelParams? _parameters;

    public LlamaSharpTriager(string modelPath, InferenceGate? gate, uint contextSize)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
        _modelPath = modelPath;
        _gate = gate;
        _contextSize = contextSize;
    }

    public event Action<ReasoningProgress>? Progress;

    public bool IsAvailable => _weights is not null;

    /// <summary>Loads the model. Throws <see cref="LlmLoadException"/>.</summary>
    public void Load()
    {
        try
        {
            _parameters = new ModelParams(_modelPath) { ContextSize = _contextSize, GpuLayerCount = 0 };
            _weights = LLamaWeights.LoadFromFile(_parameters);
        }
        catch (Exception ex)
        {
            throw new LlmLoadException($"the triage model failed to load: {ex.Message}", ex);
        }
    }

    public async Task<TriageOutcome> TriageAsync(string windowId, string card, CancellationToken cancellationToken)
    {
        var weights = _weights ?? throw new InvalidOperationException("the triage model is not loaded");
        var tokens = LlamaGeneration.Tokenize(weights, LlamaGeneration.ChatPrompt(SystemPrompt, card));
        var budget = Math.Max(1, (int)_contextSize - MaxAnswerTokens);
        if (tokens.Length > budget) tokens = tokens[..budget];

        var wait = Stopwatch.StartNew();
        using var turn = _gate is null ? null : await _gate.EnterTriageAsync(cancellationToken).ConfigureAwait(false);
        var turnWait = wait.Elapsed;
        var run = await LlamaGeneration.RunAsync(
            weights, _parameters!, null, tokens, AnswerGrammar, MaxAnswerTokens,
            () => _gate?.Budget ?? Math.Max(1, Environment.ProcessorCount - 1), null,
            ReasoningTier.Triage, windowId, p => Progress?.Invoke(p), cancellationToken).ConfigureAwait(false);
        return new TriageOutcome(Parse(run.Text), run.Text, run.Elapsed, turnWait, run.PromptTokens, run.ReadingTime);
    }

    /// <summary>The triage answer as a result; a failure names what was wrong with it.</summary>
    internal static TriageResult Parse(string completion)
    {
        var start = completion.IndexOf('{');
        var end = completion.LastIndexOf('}');
        if (start < 0 || end <= start)
            return new TriageResult("", TriageAssessment.LikelyBenign, "no JSON object in the answer");
        try
        {
            using var doc = JsonDocument.Parse(completion[start..(end + 1)]);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("assessment", out var a) || a.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("summary", out var s) || s.ValueKind != JsonValueKind.String)
                return new TriageResult("", TriageAssessment.LikelyBenign, "the answer lacks assessment or summary");
            if (!TriageResult.TryParseWire(a.GetString(), out var assessment))
                return new TriageResult("", TriageAssessment.LikelyBenign, $"unknown assessment '{a.GetString()}'");
            var summary = s.GetString()!.Trim();
            return summary.Length == 0
                ? new TriageResult("", assessment, "the summary is empty")
                : new TriageResult(summary, assessment);
        }
        catch (JsonException ex)
        {
            return new TriageResult("", TriageAssessment.LikelyBenign, "malformed JSON: " + ex.Message);
        }
    }

    public void Dispose()
    {
        _weights?.Dispose();
        _weights = null;
    }
}
