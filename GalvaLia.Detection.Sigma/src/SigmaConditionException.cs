namespace GalvaLia.Detection.Sigma;

/// <summary>
/// Thrown when a Sigma condition string cannot be parsed or references selections
/// that are not defined in the detection block. Detection authors see this thrown
/// at rule-load time rather than at evaluation time so a misconfigured condition
/// fails the load step rather than silently never matching.
/// Thread safety: immutable. Allocation behaviour: one exception instance per
/// parse failure, no pooling.
/// </summary>
public sealed class SigmaConditionException : Exception
{
    /// <summary>
    /// Initializes a new instance with no diagnostic message.
    /// </summary>
    public SigmaConditionException()
    {
    }

    /// <summary>
    /// Initializes a new instance with the supplied parse-failure diagnostic.
    /// </summary>
    /// <param name="message">Human-readable diagnostic naming the offending token and position.</param>
    public SigmaConditionException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance carrying both a parse-failure diagnostic and the
    /// underlying exception that triggered the failure.
    /// </summary>
    /// <param name="message">Human-readable diagnostic.</param>
    /// <param name="innerException">Underlying cause preserved for stack diagnostics.</param>
    public SigmaConditionException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
