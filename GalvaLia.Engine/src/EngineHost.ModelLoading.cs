/*
 * Brings the reasoning tiers online and publishes each tier's state through SetModel and
 * SetTriage. A configured reasoner factory skips every file check and uses the supplied objects.
 * Otherwise the model files under the content root's models folder are checked, then the deep
 * reasoner loads, then the optional triager, and thread measurement runs before either tier
 * starts. A failed check or an LlmLoadException leaves the model "off" and abandons work awaiting
 * it. Both loaded tiers share _inferenceGate.
 */
using GalvaLia.Detection.Llm;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Engine;

public sealed partial class EngineHost : IDisposable
{
    private async Task LoadModelAsync(CancellationToken cancellationToken)
    {
        var factory = _options.ReasonerFactory;
        if (factory is not null)
        {
            SetModel("loading", "loading a supplied reasoner");
            // Returns an incomplete task to the caller, so the factory calls below run after the
            // caller has resumed.
            await Task.Yield();
            var suppliedTriager = _options.TriagerFactory?.Invoke();
            var supplied = factory();
            // The cast yields null when the supplied reasoner does not implement IPrefillProbe.
            await MeasureReasoningThreadsAsync(supplied as IPrefillProbe, cancellationToken).ConfigureAwait(false);
            if (suppliedTriager is not null)
                StartTriage(suppliedTriager, "supplied triager");
            else
                SetTriage("off", "a supplied reasoner is in use and no triager was supplied");
            StartCore(supplied, "supplied reasoner");
            return;
        }

        var llm = new LlmOptions
        {
            ModelDirectory = Path.Combine(_options.ContentRoot, "models"),
            ContextSize = _options.ReasoningContextSize,
            Threads = ReasoningThreadBudget(),
        };
        var check = ModelFiles.Check(llm, false);
        if (!check.Ok)
        {
            // Reports the first ERROR-severity problem; if there is none, the generic message is
            // used.
            var problem = check.Problems.FirstOrDefault(p => p.Severity == "ERROR");
            SetModel("off", problem?.Message ?? "model files are not usable");
            _logger.LogWarning("Reasoning model unavailable: {Reason}", _modelDetail);
            AbandonAwaitingModel("no local model is loaded; the rule verdict stands alone");
            return;
        }

        SetModel("loading", "loading the 3B base and adapter");
        try
        {
            var reasoner = new LlamaSharpReasoner(llm, _inferenceGate);
            // Task.Run's token only stops the load if cancellation comes before it starts; a
            // running Load is not interrupted.
            await Task.Run(() => reasoner.Load(), cancellationToken).ConfigureAwait(false);
            // A null triager means LoadTriageAsync has already recorded why triage is off.
            var triager = await LoadTriageAsync(llm, cancellationToken).ConfigureAwait(false);
            await MeasureReasoningThreadsAsync(reasoner, cancellationToken).ConfigureAwait(false);
            // Triage is started before the core reasoner.
            if (triager is not null)
                StartTriage(triager, _triageModel);
            StartCore(reasoner, check.Files.Manifest.Adapter.File);
        }
        catch (LlmLoadException ex)
        {
            SetModel("off", ex.Message);
            _logger.LogError(ex, "Reasoning model failed to load.");
            AbandonAwaitingModel("the model failed to load; the rule verdict stands alone");
        }
    }

    private async Task<LlamaSharpTriager?> LoadTriageAsync(LlmOptions deepOptions, CancellationToken cancellationToken)
    {
        if (!_options.EnableTriage)
        {
            SetTriage("off", "the triage tier is disabled in this engine's configuration");
            return null;
        }

        var (modelPath, problems) = ModelFiles.CheckTriage(deepOptions, false);
        if (modelPath is null)
        {
            var problem = problems.FirstOrDefault(p => p.Severity == "ERROR");
            SetTriage("off", (problem?.Message ?? "the triage model is not usable") + "; every behavioural incident is still explained by the deep tier");
            _logger.LogWarning("Triage model unavailable: {Reason}", _triageDetail);
            return null;
        }

        _triageModel = Path.GetFileName(modelPath);
        SetTriage("loading", "loading " + _triageModel);
        try
        {
            var triager = new LlamaSharpTriager(modelPath, _inferenceGate, 2048u);
            await Task.Run(() => triager.Load(), cancellationToken).ConfigureAwait(false);
            return triager;
        }
        catch (LlmLoadException ex)
        {
            // A triage failure is not fatal: returning null lets the deep reasoner start alone.
            SetTriage("off", ex.Message + "; every behavioural incident is still explained by the deep tier");
            _logger.LogError(ex, "Triage model failed to load.");
            return null;
        }
    }
}
