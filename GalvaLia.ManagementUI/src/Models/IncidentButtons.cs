using System.Text.Json;
using GalvaLia.Engine.Contract;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// Which of an incident's offered buttons a control panel shows, and what
/// pressing one sends - both pure, so the routing is testable without a window.
/// </summary>
public static class IncidentButtons
{
    /// <summary>The kinds a file incident's panel shows.</summary>
    public static readonly IReadOnlyList<string> FileKinds =
        ["quarantine", "delete_file", "delete_file_and_written", "restore", "delete"];

    /// <summary>The kinds a process incident's panel shows.</summary>
    public static readonly IReadOnlyList<string> ProcessKinds =
        ["pause", "resume", "stop", "force_kill", "force_kill_tree"];

    /// <summary>The kinds offered for every detection, kind and state alike.</summary>
    public static readonly IReadOnlyList<string> IncidentKinds = ["explain", "declare_safe", "dismiss"];

    /// <summary>
    /// The buttons a panel should show, in the engine's order and with its
    /// Enabled verdicts and tooltips - so a button the limit refuses greys out
    /// with the engine's own reason.
    /// </summary>
    public static IReadOnlyList<IncidentButton> Of(
        IReadOnlyList<OfferedAction> offered,
        IReadOnlyList<string> group,
        bool actionsEnabled,
        object row)
    {
        ArgumentNullException.ThrowIfNull(offered);
        ArgumentNullException.ThrowIfNull(group);

        // The filter leaves the engine's order unchanged, and a button is enabled only when the
        // engine allows it and the panel's actions are on.
        return offered.Where(a => group.Contains(a.Kind, StringComparer.Ordinal))
            .Select(a => new IncidentButton(a.Kind, a.Label, a.Tip, a.Enabled && actionsEnabled, row))
            .ToList();
    }

    /// <summary>
    /// One button's command, or nothing for a kind the engine does not know.
    /// </summary>
    public static EngineCommand? Command(
        string kind,
        string detectionId,
        string quarantineId,
        string suspensionId,
        IReadOnlyList<string> groupMembers)
    {
        ArgumentNullException.ThrowIfNull(groupMembers);

        EngineCommandKind commandKind;
        try
        {
            // The kind string goes through a JSON round trip so it matches the contract's own
            // serialised names, such as "delete_file"; an unknown name throws and is caught below.
            commandKind = JsonSerializer.Deserialize<EngineCommandKind>(JsonSerializer.Serialize(kind))!;
        }
        catch (JsonException)
        {
            return null;
        }

        // Each kind carries only the ids it needs: restore and delete use the quarantine id,
        // resume uses the suspension id, and safe or dismiss take the whole group.
        return commandKind switch
        {
            EngineCommandKind.Restore or EngineCommandKind.Delete => new()
            {
                Kind = commandKind,
                DetectionId = detectionId,
                QuarantineId = quarantineId,
            },
            EngineCommandKind.Resume => new()
            {
                Kind = commandKind,
                DetectionId = detectionId,
                SuspensionId = suspensionId,
            },
            EngineCommandKind.DeclareSafe or EngineCommandKind.Dismiss => new()
            {
                Kind = commandKind,
                DetectionId = detectionId,
                DetectionIds = groupMembers,
            },
            EngineCommandKind.Explain
                or EngineCommandKind.Quarantine
                or EngineCommandKind.DeleteFile
                or EngineCommandKind.DeleteFileAndWritten
                or EngineCommandKind.Pause
                or EngineCommandKind.Stop
                or EngineCommandKind.ForceKill
                or EngineCommandKind.ForceKillTree => new() { Kind = commandKind, DetectionId = detectionId },
            _ => null,
        };
    }
}

/// <summary>
/// One row of a control panel's offered-action list: the kind it sends, its
/// label and tooltip, whether it is enabled, and the row it acts on.
/// </summary>
public sealed record IncidentButton(string Kind, string Label, string Tip, bool IsEnabled, object Row);
