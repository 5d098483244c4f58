using GalvaLia.Reasoning.Policy;

namespace GalvaLia.Reasoning.Windowizing;

/// <summary>
/// Konfiguracja windowizera.
/// </summary>
public sealed record WindowizerOptions
{
    /// <summary>
    /// This is one shared instance. Records are immutable through init, so callers change it with
    /// "with" rather than by mutating it.
    /// </summary>
    public static WindowizerOptions Default { get; } = new();

    /// <summary>Sufit długości okna [s].</summary>
    public double MaxSpanSeconds { get; init; } = 120.0;

    /// <summary>Sufit liczby zdarzeń w oknie.</summary>
    public int MaxEvents { get; init; } = 400;

    /// <summary>Minimalna liczba zdarzeń w oknie; poniżej — okno pomijane (szum).</summary>
    public int MinEvents { get; init; } = 4;

    /// <summary>Okno wypychania zdarzeń spóźnionych [s].</summary>
    public double LatenessSeconds { get; init; } = 5.0;

    /// <summary>Czy pomijać zdarzenia wewnętrzne.</summary>
    public bool DropInternal { get; init; } = true;

    /// <summary>Polityka dla zdarzeń sierocych.</summary>
    public OrphanPolicy OrphanPolicy { get; init; }

    /// <summary>Polityka redakcji; domyślnie <see cref="RedactionPolicy.Disabled"/>.</summary>
    public RedactionPolicy Redaction { get; init; } = RedactionPolicy.Disabled;
}
