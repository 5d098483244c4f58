using System.Collections.Generic;

namespace GalvaLia.Detection.Llm;

/// <summary>
/// Facts mined from a storyline, the reasoner's own conclusion, and the
/// sentences that named no fact.
/// </summary>
public sealed record EvidenceSet(
    IReadOnlyList<string> Facts, string Conclusion, IReadOnlyList<string> Unrecognised);
