namespace GalvaLia.Reasoning.Policy;

/// <summary>Where events of a process with no visible ancestry are windowed.</summary>
public enum OrphanPolicy
{
    /// <summary>The orphan is its own root.</summary>
    OwnPid,

    /// <summary>All orphans of a host share the ambient root.</summary>
    AmbientPerHost,

    /// <summary>Orphans' events are not windowed.</summary>
    Drop,
}
