namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// The engine's explanation state as the window shows it: every state still on its way to an explanation
/// (waiting, being enriched, being explained, held back by the thermal limit) is Pending.
/// </summary>
public enum ExplanationPhase
{
    Pending,
    Explained,
    NotEscalated,
    NotObserved,
    Unavailable,
    Failed,
    Dropped,
}
