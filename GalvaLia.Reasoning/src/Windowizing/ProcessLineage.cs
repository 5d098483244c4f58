using System.Threading;
using GalvaLia.Common.Events;

namespace GalvaLia.Reasoning.Windowizing;

/// <summary>
/// Incremental process tree. Feed every <see cref="ProcessEventPayload"/> as it arrives; <see cref="RootOf"/>
/// then resolves any PID to the root of its lineage.
///
/// Each <c>start</c> costs one <c>Dictionary</c> insert, not a walk.
/// </summary>
public sealed class ProcessLineage
{
    private readonly Lock _gate = new();
    private readonly Dictionary<int, int> _parent = new();   // pid -> parent pid
    private readonly Dictionary<int, string> _image = new(); // pid -> image name

    public void Observe(ProcessEventPayload p)
    {
        using var scope = _gate.EnterScope();
        // An empty image name never overwrites a known one; ImageOf keeps the last non-empty
        // value.
        if (!string.IsNullOrEmpty(p.ImageName)) _image[p.ProcessId] = p.ImageName;
        var op = (p.Operation ?? string.Empty).ToLowerInvariant();
        // An empty or null operation counts as a start, so rows without an operation still record
        // their parent edge.
        if (op is "start" or "create" or "")
        {
            // May re-point an existing pid to a new parent (pid reuse); the old edge is dropped.
            _parent[p.ProcessId] = p.ParentProcessId;
        }
        // "end" rows deliberately keep the edge: a child's later edge-touches still need its ancestry.
    }

    /// <summary>Image name for a pid, or null when the process was never observed (e.g. it predates the capture).</summary>
    public string? ImageOf(int pid)
    {
        using var scope = _gate.EnterScope();
        return _image.TryGetValue(pid, out var img) ? img : null;
    }

    /// <summary>
    /// The root of <paramref name="pid"/>'s lineage: the first ancestor with no known parent. A pid whose
    /// own record was never observed is its own root. Cycle-guarded against corrupt capture data.
    /// </summary>
    public int RootOf(int pid)
    {
        using var scope = _gate.EnterScope();
        var cur = pid;
        var seen = new HashSet<int>();
        // seen.Add fails on a revisit, so a parent cycle such as 5 -> 7 -> 5 ends the walk at the
        // repeated pid instead of looping.
        while (_parent.TryGetValue(cur, out var up) && seen.Add(cur))
        {
            // Stop at an ancestor whose own record is unknown: it is the visible root of the subtree.
            if (!_image.ContainsKey(up) && !_parent.ContainsKey(up)) break;
            cur = up;
        }

        return cur;
    }

    /// <summary>True when the process has no visible ancestry (orphan, idle, system, or pre-capture).</summary>
    public bool IsOrphan(int pid)
    {
        using var scope = _gate.EnterScope();
        // Only the parent map counts: a pid seen solely through an image name or an "end" row is
        // still an orphan.
        return !_parent.ContainsKey(pid);
    }
}
