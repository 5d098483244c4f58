using System.Globalization;
using GalvaLia.Detection.Llm;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Engine;

public sealed partial class EngineHost : IDisposable
{
    /// <summary>
    /// Settles the reasoning thread count and records how it was chosen. A count
    /// from configuration is used as given. Without a probe from the loaded reasoner,
    /// the default budget stays. Otherwise the fastest count on this machine is
    /// measured and the inference gate is re-tuned to it. A failed measurement keeps
    /// the budget, and cancellation is passed on to the caller.
    /// </summary>
    private async Task MeasureReasoningThreadsAsync(IPrefillProbe? probe, CancellationToken cancellationToken)
    {
        // Read once up front so every branch reports the same processor count and memory figure.
        int processors = Environment.ProcessorCount;
        // Bytes to GiB: 1.073741824e+09 is 1024³, so 8589934592 bytes reads as "8.0 GB".
        double memoryGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1.073741824e+09;
        // Invariant culture keeps the decimal point fixed, so the text reads alike on any locale.
        string machine = string.Create(CultureInfo.InvariantCulture, $"{processors} processors, {memoryGb:0.0} GB");

        // Any positive configured count wins; zero or less means measure or fall back.
        if (_options.ReasoningThreads > 0)
        {
            _reasoningThreadsText = $"{_options.ReasoningThreads}, set in configuration (ReasoningThreads), not measured; this machine has {machine}";
        }
        else if (probe is null)
        {
            _reasoningThreadsText = $"{ReasoningThreadBudget()} of {processors}, not measured: the loaded reasoner cannot time a prompt read; this machine has {machine}";
        }
        else
        {
            SetModel("loading", "measuring the fastest reasoning thread count on this machine (" + machine + ")");
            try
            {
                // The measurement runs on the thread pool so the startup caller is not blocked
                // while timing.
                ThreadTuning tuning = await Task.Run(
                    () => ReasoningThreadTuner.Tune(probe, processors, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                // The gate may be absent; the measured text is still recorded either way.
                _inferenceGate?.Retune(tuning.Threads);
                _reasoningThreadsText = tuning.Text + "; memory " + memoryGb.ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _reasoningThreadsText = $"{ReasoningThreadBudget()} of {processors}, not measured: the measurement failed "
                    + $"({ex.GetType().Name}: {ex.Message}); this machine has {machine}";
                _logger.LogWarning(ex, "Reasoning thread measurement failed; keeping {Threads} threads.", ReasoningThreadBudget());
            }
        }

        _logger.LogInformation("Reasoning threads: {Threads}", _reasoningThreadsText);
    }
}
