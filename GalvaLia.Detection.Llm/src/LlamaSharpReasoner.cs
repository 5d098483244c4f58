using GalvaLia.Reasoning.Io;
using GalvaLia.Reasoning.Schema;
using LLama;
using LLama.Common;
using LLama.Native;

namespace GalvaLia.Detection.Llm;

/// <summary>
/// The deep tier on LLamaSharp: the base GGUF with the fine-tuned LoRA adapter applied, reading
/// a prompt bounded to <see cref="PromptTokenBudget"/> and answering under a grammar that admits
/// only the JSON object <see cref="VerdictParser"/> reads.
/// </summary>
public sealed class LlamaSharpReasoner : ILlmReasoner, IPrefillProbe, IReasoningProgressSource, IDisposable
{
    /// <summary>Tokens reserved for the answer.</summary>
    public const int MaxAnswerTokens = 512;

    /// <summary>The answer's shape: exactly the four keys the parser requires, in order.</summary>
    internal const string AnswerGrammar =
        "root ::= \"{\\\"verdict\\\":\\\"\" verdict \"\\\",\\\"mitre_technique\\\":\\\"\" technique " +
        "\"\\\",\\\"confidence\\\":\" confidence \",\\\"storyline\\\":\\\"\" story \"\\\"}\"\n" +
        "verdict ::= \"malicious\" | \"suspicious\" | \"benign\"\n" +
        "technique ::= \"none\" | \"T\" [0-9] [0-9] [0-9] [0-9] (\".\" [0-9] [0-9] [0-9])?\n" +
        "confidence ::= \"0.\" [0-9] [0-9]? | \"1.0\"\n" +
        "story ::= [A-Za-z0-9 ,.;:()'/-]{1,400}\n";

    private readonly LlmOptions _options;
    private readonly InferenceGate? _gate;
    private LLamaWeights? _weights;
    private LoraAdapter? _adapter;
    private ModelParams? _parameters;
    private string _baseFile = "";

    public LlamaSharpReasoner(LlmOptions options, InferenceGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _gate = gate;
    }

    public event Action<ReasoningProgress>? Progress;

    public bool IsAvailable => _weights is not null;

    public int PromptTokenBudget => Math.Max(0, (int)_options.ContextSize - MaxAnswerTokens);

    public string ProbeModel => _baseFile;

    public int ProbeTokens => 128;

    /// <summary>Checks the files, then loads the base and the adapter. Throws <see cref="LlmLoadException"/>.</summary>
    public void Load()
    {
        var check = ModelFiles.Check(_options);
        if (!check.Ok)
            throw new LlmLoadException(check.Problems.FirstOrDefault(p => p.Severity == "ERROR")?.Message ?? "model files are not usable");
        try
        {
            var parameters = new ModelParams(check.Files!.BasePath)
            {
                ContextSize = _options.ContextSize,
                GpuLayerCount = 0,
                Threads = _gate?.Budget ?? _options.Threads,
            };
            var weights = LLamaWeights.LoadFromFile(parameters);
            try
            {
                _adapter = weights.NativeHandle.LoadLoraFromFile(check.Files.AdapterPath);
            }
            catch
            {
                weights.Dispose();
                throw;
            }
            _parameters = parameters;
            _baseFile = Path.GetFileName(check.Files.BasePath);
            _weights = weights;
        }
        catch (Exception ex) when (ex is not LlmLoadException)
        {
            throw new LlmLoadException($"the model failed to load: {ex.Message}", ex);
        }
    }

    public int ExpectedPromptTokens(ReasoningWindow window) => Bound(window, new HashSet<long>()).Tokens.Length;

    public async Task<Explanation> ExplainAsync(
        ReasoningWindow window, IReadOnlySet<long> matchedSequences, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(window);
        var bounded = Bound(window, matchedSequences ?? new HashSet<long>());
        var run = await LlamaGeneration.RunAsync(
            _weights!, _parameters!, _adapter, bounded.Tokens, AnswerGrammar, MaxAnswerTokens,
            () => _gate?.Budget ?? _options.Threads,
            _gate is null ? null : _gate.EnterDeepStepAsync,
            ReasoningTier.Deep, window.WindowId, p => Progress?.Invoke(p), cancellationToken).ConfigureAwait(false);
        return new Explanation(VerdictParser.Parse(run.Text), run.Text, run.Elapsed, run.PromptTokens,
            bounded.Shown, window.Events.Count, bounded.MatchedShown, bounded.MatchedTotal);
    }

    public TimeSpan TimePrefill(int threads, CancellationToken cancellationToken)
    {
        var weights = Loaded();
        var adapter = _adapter;
        return ReasoningThreadTuner.TimePrefill(weights, _parameters!, threads, ProbeTokens,
            adapter is null ? null : c => c.NativeHandle.SetLoraAdapters([(adapter, 1.0f)]));
    }

    /// <summary>
    /// The prompt cut to the budget: the matched events are kept first, then the others in window
    /// order, as many as fit; the kept events stay in window order.
    /// </summary>
    private (LLamaToken[] Tokens, int Shown, int MatchedShown, int MatchedTotal) Bound(
        ReasoningWindow window, IReadOnlySet<long> matched)
    {
        var weights = Loaded();
        var events = window.Events;
        var order = Enumerable.Range(0, events.Count)
            .OrderByDescending(i => matched.Contains(events[i].Seq)).ThenBy(i => i).ToList();
        var matchedTotal = events.Count(e => matched.Contains(e.Seq));

        LLamaToken[] Tokens(int keep)
        {
            var kept = order.Take(keep).Order().Select(i => events[i]).ToList();
            var text = PromptText.Render(window with { Events = kept });
            return LlamaGeneration.Tokenize(weights, LlamaGeneration.ChatPrompt(ModelContract.SystemPrompt, text));
        }

        var all = Tokens(events.Count);
        if (all.Length <= PromptTokenBudget)
            return (all, events.Count, matchedTotal, matchedTotal);

        int lo = 0, hi = events.Count - 1;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (Tokens(mid).Length <= PromptTokenBudget) lo = mid; else hi = mid - 1;
        }
        var tokens = Tokens(lo);
        if (tokens.Length > PromptTokenBudget) tokens = tokens[..PromptTokenBudget];
        return (tokens, lo, Math.Min(lo, matchedTotal), matchedTotal);
    }

    private LLamaWeights Loaded() => _weights ?? throw new InvalidOperationException("the reasoning model is not loaded");

    public void Dispose()
    {
        _weights?.Dispose();
        _weights = null;
    }
}
