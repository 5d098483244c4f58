/*
 * Folds live detection hits into provisional incidents keyed by the root of the process subtree
 * that raised them, so hits from parent and child processes score together. Observe records parent
 * edges from process events. Add resolves an envelope's pid to its root through RootOf, keeps a
 * per-root tree of deduplicated hits for up to Span, and scores that tree. Retire strips hits
 * already used in a formed incident. Both the edge maps and the tree map are bounded by clearing
 * at capacity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaLia.Common.Events;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Reasoning.Windowizing;

namespace GalvaLia.Engine;

/// <summary>Live-mode incident trees, process-rooted: one per subtree.</summary>
public sealed class ProvisionalIncidents
{
    public static readonly TimeSpan Span = TimeSpan.FromSeconds(WindowizerOptions.Default.MaxSpanSeconds);

    private readonly Dictionary<int, int> _parent = new Dictionary<int, int>();
    private readonly HashSet<int> _observed = new HashSet<int>();
    private readonly Dictionary<int, Tree> _trees = new Dictionary<int, Tree>();
    public const int ProcessCapacity = 50000;
    public const int TreeCapacity = 1000;
    public const int HitsPerTree = 256;

    /// <summary>Live trees (diagnostics).</summary>
    public int Trees => _trees.Count;

    // Records process start edges. RootOf only walks up to parents in the observed set; both are
    // cleared at capacity.
    public void Observe(EventEnvelope envelope)
    {
        if (envelope.Payload is not ProcessEventPayload process) return;
        // At 50000 observed pids both maps are emptied together, so older edges are forgotten and
        // RootOf stops at a nearer ancestor.
        if (_observed.Count >= ProcessCapacity) { _observed.Clear(); _parent.Clear(); }
        _observed.Add(process.ProcessId);
        // A null or empty Operation counts as a start; any other operation only marks the pid
        // observed.
        if (string.Equals(process.Operation, "start", StringComparison.OrdinalIgnoreCase)
            || string.Equals(process.Operation, "create", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(process.Operation))
            _parent[process.ProcessId] = process.ParentProcessId;
    }

    // Root of pid's subtree: walk up observed edges; unknown pid is its own root; cycles guarded.
    public int RootOf(int pid)
    {
        var p = pid;
        var seen = new HashSet<int>();
        while (_parent.TryGetValue(p, out var up) && seen.Add(p) && _observed.Contains(up)) p = up;
        return p;
    }

    public ProvisionalIncident Add(EventEnvelope envelope, IReadOnlyList<DetectionResult> hits)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(hits);
        var pid = WindowAssembler.PidOf(envelope.Payload);
        if (pid == 0 || hits.Count == 0) return null;
        var root = RootOf(pid);

        var now = envelope.Timestamp;
        // Age is measured from the tree's first hit, not its last, so an older tree is replaced
        // and its hits are dropped.
        if (!_trees.TryGetValue(root, out var tree) || now - tree.First > Span)
        {
            // Pruning happens only when a tree is about to be created.
            Prune(now);
            tree = new Tree(now);
            _trees[root] = tree;
        }
        tree.Last = now;
        // Duplicates are matched on rule id (ordinal, case-sensitive) plus subject pid; once a
        // tree holds 256 hits, further hits are ignored.
        foreach (var hit in hits)
            if (tree.Hits.Count < HitsPerTree
                && !tree.Hits.Any(h => h.RuleId == hit.RuleId && h.Subject?.ProcessId == hit.Subject?.ProcessId))
                tree.Hits.Add(hit);

        // The tree is never empty here, because a new tree always takes the first incoming hit and
        // Retire removes any tree it empties.
        var worst = tree.Hits.OrderByDescending(h => h.Severity).First();
        var rules = tree.Hits.Select(h => h.RuleId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return new ProvisionalIncident(
            IncidentScorer.Score(tree.Hits), worst, rules);
    }

    // Hits already folded into a formed incident must not fold a second time within the span.
    public int Retire(IReadOnlyList<DetectionResult> formed)
    {
        ArgumentNullException.ThrowIfNull(formed);
        if (formed.Count == 0 || _trees.Count == 0) return 0;
        var retired = 0;
        // The map is iterated over a copy so that emptied trees can be removed during the loop.
        foreach (var (root, tree) in _trees.ToList())
        {
            retired += tree.Hits.RemoveAll(h => formed.Any(f => string.Equals(f.RuleId, h.RuleId, StringComparison.OrdinalIgnoreCase)
                                                               && f.Subject?.ProcessId == h.Subject?.ProcessId));
            if (tree.Hits.Count == 0) _trees.Remove(root);
        }
        return retired;
    }

    private void Prune(DateTimeOffset now)
    {
        // Below 1000 trees nothing is pruned; otherwise trees idle longer than Span are dropped,
        // and if the map is still full every tree is cleared.
        if (_trees.Count < TreeCapacity) return;
        foreach (var dead in _trees.Where(t => now - t.Value.Last > Span).Select(t => t.Key).ToList())
            _trees.Remove(dead);
        if (_trees.Count >= TreeCapacity) _trees.Clear();
    }

    private sealed class Tree
    {
        public Tree(DateTimeOffset first)
        {
            First = first;
            Last = first;
        }

        public DateTimeOffset First { get; }
        public DateTimeOffset Last { get; set; }
        public List<DetectionResult> Hits { get; } = new List<DetectionResult>();
    }
}
