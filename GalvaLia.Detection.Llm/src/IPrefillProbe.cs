using System;
using System.Threading;
namespace GalvaLia.Detection.Llm;

/// <summary>
/// Measures how long prefill takes for a model.
/// </summary>
public interface IPrefillProbe
{
    /// <summary>The model the probe measures.</summary>
    string ProbeModel { get; }

    /// <summary>The number of tokens the probe reports for one measurement.</summary>
    int ProbeTokens { get; }

    /// <summary>Times one prefill on the given number of threads.</summary>
    TimeSpan TimePrefill(int threads, CancellationToken cancellationToken);
}
