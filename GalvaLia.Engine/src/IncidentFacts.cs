using GalvaLia.Engine.Contract;

namespace GalvaLia.Engine;

/// <summary>
/// What the machine says now about the things an incident names: its files, its process, the
/// suspension GalvaLia holds on it, and what its rules condemn. <see cref="IncidentActions"/> decides
/// the offered actions from these; a test supplies its own.
/// </summary>
public interface IIncidentFacts
{
    bool FileExists(string path);

    /// <summary>Why this file must not be deleted or moved from here, or null when nothing floors it.</summary>
    string? FileFloor(string path);

    /// <summary>Whether the process is still the one recorded, and whether it is one Windows needs.</summary>
    ProcessFact Process(int processId, string imagePath, DateTimeOffset? started);

    /// <summary>The processes the recorded one started that are still running.</summary>
    IReadOnlyList<(int ProcessId, string Name)> StartedBy(int processId, DateTimeOffset started);

    /// <summary>Whether GalvaLia's suspension is still held on the same process.</summary>
    bool StillSuspended(string suspensionId);

    /// <summary>What an incident's rules condemn about <paramref name="path"/>; null when it has no rule.</summary>
    RuleCondemnation? Condemns(string path, IReadOnlyList<RuleHit> hits);
}

/// <summary>The state of an incident's process.</summary>
public enum ProcessFact
{
    /// <summary>Exited, or its number now belongs to another program.</summary>
    Gone,
    Running,
    /// <summary>Running, and a process Windows needs: never paused or ended from here.</summary>
    Protected,
}

/// <summary>What a declaration of a file as safe may clear.</summary>
public enum RuleCondemnation
{
    Unknown,
    /// <summary>The rules condemn the file itself: declaring it safe answers them.</summary>
    NamesPath,
    /// <summary>A rule matched what the file's process did, and the file is signed, a system file, or gone:
    /// declaring it safe does not answer that.</summary>
    Behaviour,
}

/// <summary>Which kinds of action this engine can carry out at all.</summary>
public sealed record EngineAbilities(bool Quarantine, bool Contain, bool Explain, bool Declare);
