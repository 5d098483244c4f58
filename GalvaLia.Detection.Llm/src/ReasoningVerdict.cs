using System.Text.Json;
namespace GalvaLia.Detection.Llm;

/// <summary>
/// One escalation's structured judgement, as parsed from the model's completion.
/// </summary>
/// <remarks>
/// A completion that does not parse produces no verdict at all; it never produces a guessed one.
/// </remarks>
/// <param name="Verdict"><c>malicious</c>, <c>suspicious</c> or <c>benign</c>, folded to lower case.</param>
/// <param name="MitreTechnique">A technique ID such as <c>T1059.001</c>, or <c>none</c>.</param>
/// <param name="Confidence">0.0 to 1.0. The parser rejects anything outside that range rather than clamping it.</param>
/// <param name="Storyline">One short paragraph. A value that is not a JSON string is kept as its raw JSON text.</param>
/// <param name="StrictJson">
/// Whether the model complied with the terse contract.
/// <c>True</c> on a clean parse, <c>false</c> when the parser had to extract the object from
/// surrounding prose. Either counts as a verdict; an unparseable completion is a failure, not a
/// <c>false</c> here.
/// </param>
public sealed record ReasoningVerdict(
    string Verdict,
    string MitreTechnique,
    double Confidence,
    string Storyline,
    bool StrictJson);
