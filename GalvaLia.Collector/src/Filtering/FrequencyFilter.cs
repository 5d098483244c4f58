using System.Collections.Concurrent;
using System.Threading;

namespace GalvaLia.Collector.Filtering;

using GalvaLia.Common.Events;

/// <summary>
/// Caps how many events any one key (see <see cref="ComputeKey"/>) may produce per
/// rolling window; anything past the cap within that window is discarded.
/// <b>Critical</b> events always pass through.
/// </summary>
/// <remarks>
/// State is bounded at <see cref="MaxTrackedKeys"/> keys; past that cap, keys not
/// seen for a full window are pruned. Each key's window and counter live together in
/// one immutable <see cref="KeyState"/> record swapped atomically via
/// <see cref="ConcurrentDictionary{TKey,TValue}.AddOrUpdate(TKey,Func{TKey,TValue},Func{TKey,TValue,TValue})"/>,
/// without a lock.
/// </remarks>
public sealed partial class FrequencyFilter
{
    public const int MaxTrackedKeys = 4096;

    private readonly TimeSpan _window;
    private readonly int _maxPerKey;
    private readonly TimeProvider _timeProvider;
    private readonly ConcurrentDictionary<string, KeyState> _state = new();

    private long _lastPruneTicks;

    public FrequencyFilter(TimeSpan window, int maxPerKey, TimeProvider? timeProvider = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(window, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxPerKey, 1);

        _window = window;
        _maxPerKey = maxPerKey;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// <see langword="true"/> if <paramref name="envelope"/> should be kept; <see langword="false"/> if this
    /// key has already produced <see cref="_maxPerKey"/> events in the current window.
    /// </summary>
    public bool ShouldKeep(EventEnvelope envelope)
    {
        // Critical events bypass the counting entirely, so they neither consume nor create a key's
        // budget.
        if (envelope.Severity == EventSeverity.Critical)
        {
            return true;
        }

        string key = ComputeKey(envelope);
        DateTimeOffset now = _timeProvider.GetUtcNow();
        // AddOrUpdate may run a factory more than once under contention; each run overwrites this
        // flag, so the value from the run whose result was stored is the one returned.
        bool keep = false;

        _state.AddOrUpdate(
            key,
            _ =>
            {
                keep = true;
                return new KeyState(now, 1);
            },
            (_, existing) =>
            {
                // The window is fixed from the first event, not sliding: with a 60 s window, an
                // event at 0 s opens it and counts reset only for an event more than 60 s later.
                if (now - existing.WindowStart > _window)
                {
                    // Window rolled over; this is a fresh key tuple.
                    keep = true;
                    return new KeyState(now, 1);
                }

                if (existing.Count >= _maxPerKey)
                {
                    keep = false;
                    // The refused event does not refresh WindowStart, so a key that floods
                    // steadily still reopens once the window has elapsed.
                    return existing;
                }

                keep = true;
                return existing with { Count = existing.Count + 1 };
            });

        // Pruning is attempted only above the key cap and at most once per window; the
        // compare-exchange lets exactly one concurrent caller run it.
        if (_state.Count > MaxTrackedKeys)
        {
            long prev = Interlocked.Read(ref _lastPruneTicks);
            long nowTicks = now.UtcTicks;
            if (nowTicks - prev > _window.Ticks && Interlocked.CompareExchange(ref _lastPruneTicks, nowTicks, prev) == prev)
            {
                PruneOldEntries(now);
            }
        }

        return keep;
    }

    private void PruneOldEntries(DateTimeOffset now)
    {
        foreach (KeyValuePair<string, KeyState> entry in _state)
        {
            // A key seen within the last window survives, so the dictionary can stay above
            // MaxTrackedKeys when every key is active.
            if (now - entry.Value.WindowStart > _window)
            {
                _state.TryRemove(entry.Key, out _);
            }
        }
    }

    /// <summary>
    /// Picks the payload field(s) that tell one Sysmon rule's activity apart, so that
    /// different targets of the same rule land in their own buckets.
    /// <para>
    /// Each branch names which field(s) discriminate that rule; rules not listed here
    /// fall back to an empty discriminator.
    /// </para>
    /// </summary>
    private static string SysmonDiscriminator(SysmonEventPayload s)
    {
        return s.SysmonEventId switch
        {
            1 => Field("ProcessGuid") ?? Field("CommandLine") ?? "",
            3 => Field("DestinationIp") + ":" + Field("DestinationPort"),
            7 => Field("ImageLoaded") ?? "",
            8 or 10 => Field("TargetImage") ?? "",
            11 or 23 or 26 => Field("TargetFilename") ?? "",
            12 or 13 or 14 => Field("TargetObject") ?? "",
            22 => Field("QueryName") ?? "",
            _ => "",
        };

        string? Field(string name) => s.Data.TryGetValue(name, out string? v) ? v : null;
    }

    public int TrackedKeyCount => _state.Count;

    public void Clear() => _state.Clear();

    private sealed record KeyState(DateTimeOffset WindowStart, int Count);
}
