using System;
using System.Collections.Generic;
using System.Threading;
using GalvaLia.Common.Events;

namespace GalvaLia.Detection.Sigma;

/// <summary>
/// Bounded process-lineage map fed from the process telemetry stream, so that
/// network events (which only carry pids) can resolve their image and command line
/// for Sigma matching.
///
/// The capacity is enforced INDEPENDENTLY of process exits: a short-lived process
/// can vanish from the stream without any exit being recognized. Without an own
/// upper bound the map would grow by one entry per distinct pid and never evict.
/// The oldest-admitted entries are dropped first. Observed exits (stop/end/exit/
/// terminate) additionally prune the map.
/// </summary>
public sealed class ProcessLineage
{
    public const int Capacity = 8192;

    private readonly Lock _gate = new();
    private readonly Dictionary<int, ProcessInfo> _processes = new();

    // Insertion order of admitted processes, for capacity eviction (bounded by
    // Capacity + the set size; a re-admitted pid adds a duplicate entry).
    private readonly Queue<int> _insertionOrder = new();

    // Conservation counters (guarded by _gate like the map): every admitted
    // process ends in exactly one of removed-on-exit / evicted-by-capacity /
    // replaced-by-recycled-pid / still resident, so a leak or a broken bound
    // shows up as a number, not as memory growth.
    private long _admitted;
    private long _evictedByCapacity;
    private long _removedOnExit;
    private long _replacedByRecycledPid;

    public int Count { get { lock (_gate) return _processes.Count; } }
    public long Admitted { get { lock (_gate) return _admitted; } }
    public long EvictedByCapacity { get { lock (_gate) return _evictedByCapacity; } }
    public long RemovedOnExit { get { lock (_gate) return _removedOnExit; } }
    public long ReplacedByRecycledPid { get { lock (_gate) return _replacedByRecycledPid; } }

    /// <summary>
    /// Conservation invariant: every admitted process is resident, was removed on
    /// exit, was evicted by the capacity bound, or was replaced by a recycled pid —
    /// never silently lost. Snapshot taken under the gate.
    /// </summary>
    public bool IsConserved
    {
        get
        {
            lock (_gate)
            {
                // This holds only while every change to the map goes through Observe under the
                // same gate.
                return _admitted == _processes.Count + _evictedByCapacity + _removedOnExit + _replacedByRecycledPid;
            }
        }
    }

    public void Observe(EventEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // Non-process payloads are ignored. Only process telemetry feeds the map.
        if (envelope.Payload is not ProcessEventPayload payload)
        {
            return;
        }

        // Stop events are handled before the start check. An exit for an unknown pid is a no-op
        // and is not counted.
        if (IsStop(payload.Operation))
        {
            lock (_gate)
            {
                // Only successful removals are counted. A duplicate stop for the same pid leaves
                // the counters unchanged.
                if (_processes.Remove(payload.ProcessId))
                {
                    _removedOnExit++;
                }
            }

            return;
        }

        if (!IsStart(payload.Operation))
        {
            return;
        }

        // ImagePath is only kept when PathSource marks it as a real executable
        // path; fallbacks are admitted for lineage without an image path.
        var info = new ProcessInfo(
            payload.ImageName,
            payload.CommandLine,
            payload.UserName,
            payload.ParentProcessId,
            payload.PathSource == ImagePathSource.Kernel && !string.IsNullOrWhiteSpace(payload.ImagePath)
                ? payload.ImagePath
                : null);

        lock (_gate)
        {
            // Every start counts as admitted, including duplicates. The replaced branch balances
            // the duplicates in the conservation sum.
            _admitted++;
            // A pid already in the map is not enqueued again, so the queue holds one entry per
            // resident pid plus stale entries left by exits.
            if (_processes.ContainsKey(payload.ProcessId))
            {
                // A pid being reused after exit (or a duplicate start): the new
                // owner replaces the entry, the old one is accounted, not lost.
                _replacedByRecycledPid++;
            }
            else
            {
                _insertionOrder.Enqueue(payload.ProcessId);
            }

            // A replaced entry keeps its original queue position, so a recycled pid is evicted as
            // if it had been admitted when the earlier owner was.
            _processes[payload.ProcessId] = info;

            // Independent of exit observation: bounds the map under fork bursts
            // and short-lived processes that were never seen exiting.
            while (_processes.Count > Capacity && _insertionOrder.Count > 0)
            {
                var oldest = _insertionOrder.Dequeue();
                // Queue entries for pids that already exited are skipped without counting. They
                // were already counted in _removedOnExit, so counting them here would break
                // IsConserved.
                if (_processes.Remove(oldest))
                {
                    _evictedByCapacity++;
                }
            }

            // Exits leave stale queue entries behind; compact the queue to one entry
            // per resident pid so it stays bounded while the map is below capacity.
            if (_insertionOrder.Count > 2 * Capacity)
            {
                var seen = new HashSet<int>();
                var live = new List<int>(_processes.Count);
                foreach (var pid in _insertionOrder)
                {
                    if (_processes.ContainsKey(pid) && seen.Add(pid))
                    {
                        live.Add(pid);
                    }
                }

                _insertionOrder.Clear();
                foreach (var pid in live)
                {
                    _insertionOrder.Enqueue(pid);
                }
            }
        }
    }

    // Returns a copy of the recorded process info, or null when the pid is unknown.
    public ProcessInfo? Resolve(int processId)
    {
        lock (_gate)
        {
            return _processes.TryGetValue(processId, out var info) ? info : null;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _processes.Clear();
            _insertionOrder.Clear();
        }
    }

    /// <summary>
    /// Operations are matched case-insensitively. Any operation that is neither a start nor a stop
    /// is ignored.
    /// </summary>
    internal static bool IsStart(string operation) =>
        operation.Equals("start", StringComparison.OrdinalIgnoreCase) ||
        operation.Equals("create", StringComparison.OrdinalIgnoreCase);

    private static bool IsStop(string operation) =>
        operation.Equals("stop", StringComparison.OrdinalIgnoreCase) ||
        operation.Equals("end", StringComparison.OrdinalIgnoreCase) ||
        operation.Equals("exit", StringComparison.OrdinalIgnoreCase) ||
        operation.Equals("terminate", StringComparison.OrdinalIgnoreCase);
}
