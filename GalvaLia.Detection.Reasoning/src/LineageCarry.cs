using System.Globalization;
using GalvaLia.Reasoning.Schema;
using GalvaLia.Reasoning.Windowizing;

namespace GalvaLia.Detection.Reasoning;

/// <summary>
/// Keeps the ppid chain of a process the window cut.
///
/// A process started before the window opened has no <c>start</c> inside it,
/// so without this the matched process arrives without its parent. Process
/// starts seen in earlier windows from the same host are remembered, and when
/// a later window's matched evidence needs them they are put back in front of
/// its events.
///
/// Continuous in a way a single window is not: long-lived state (a start
/// several windows back) has to survive the windows in between, and it holds
/// no data that expires.
/// </summary>
public sealed class LineageCarry
{
    /// <summary>
    /// Started processes remembered for the lineages still open in a window.
    /// Evicted first-in first-out, so a process the capacity had already
    /// dropped is simply not restored - the same outcome as never having
    /// seen it.
    /// </summary>
    public const int Capacity = 4096;

    /// <summary>
    /// How deep to walk a chain. The bound also stops a cycle in the parent
    /// links from being walked forever.
    /// </summary>
    public const int MaxDepth = 16;

    /// <summary>
    /// Keyed by host and pid, so the same pid on two hosts never collides. A later start of the
    /// same pid on the same host overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<(string Host, int Pid), Kept> _starts = new();
    /// <summary>
    /// Records every start in arrival order, including ones later overwritten. The Seq tells an
    /// entry that still owns its key from a stale one.
    /// </summary>
    private readonly Queue<(string Host, int Pid, long Seq)> _order = new();

    /// <summary>
    /// Events the carry added since it started.
    /// </summary>
    public long Restored { get; private set; }

    /// <summary>Process starts held.</summary>
    public int Remembered => _starts.Count;

    /// <summary>
    /// Remember every process the window starts, so that a later window from
    /// the same host can ask for it. The kept event is the full window event -
    /// an ancestor is safe to carry whole, because <see cref="Restore"/> only
    /// ever offers it to windows from the same host.
    /// </summary>
    public void Remember(ReasoningWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);

        var windowStart = Start(window);
        foreach (var e in window.Events)
        {
            if (e.Process is not { Op: "start" })
            {
                continue;
            }

            var key = (window.Host, e.Pid);
            _starts[key] = new Kept(window.Anchor.RootPid, windowStart.AddMilliseconds(e.TRelMs), e);
            _order.Enqueue((window.Host, e.Pid, e.Seq));

            // The queue, not the dictionary, is what gets bounded. Once the queue holds at most
            // Capacity entries, the dictionary holds no more than that either.
            while (_order.Count > Capacity)
            {
                var (host, pid, seq) = _order.Dequeue();
                // Removes the entry only if it is still the start that was queued. If the pid was
                // started again later, the newer Kept stays.
                if (_starts.TryGetValue((host, pid), out var kept) && kept.Event.Seq == seq)
                {
                    _starts.Remove((host, pid));
                }
            }
        }
    }

    /// <summary>
    /// Extend the lineages of the window's own processes with whatever the
    /// earlier windows still remember of them, and report how many events were
    /// added. The window returned is a copy; the original is left as it was.
    /// <paramref name="matched"/> is the rules' evidence: only the chains of
    /// matched events are extended.
    /// </summary>
    public ReasoningWindow Restore(ReasoningWindow window, IReadOnlySet<long> matched, out int restored)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(matched);

        restored = 0;
        var windowStart = Start(window);

        // The window's own starts are consulted first and override anything remembered. Restored
        // ancestors are added here too, so a pid shared by two chains is carried once.
        var parents = new Dictionary<int, int>();
        foreach (var e in window.Events)
        {
            if (e.Process is { Op: "start" })
            {
                parents[e.Pid] = e.Process.Ppid;
            }
        }

        // Walk up from every process the rules matched. Pid 0 is not a
        // process this window can name as a parent.
        var needed = window.Events
            .Where(e => matched.Contains(e.Seq) && e.Pid != 0)
            .Select(e => e.Pid)
            .Distinct();

        var added = new List<Kept>();
        foreach (var start in needed)
        {
            var pid = start;
            for (var depth = 0; depth < MaxDepth && pid != 0; depth++)
            {
                if (parents.TryGetValue(pid, out var known))
                {
                    pid = known;
                    continue;
                }

                // Stops the walk when the process was never remembered, or was evicted. It also
                // stops when the process belongs to another root, or started after this window
                // opened, because then it cannot be an ancestor here.
                if (!_starts.TryGetValue((window.Host, pid), out var kept)
                    || kept.RootPid != window.Anchor.RootPid
                    || kept.At > windowStart)
                {
                    break;
                }

                // The depth limit applies per matched pid. With duplicates ruled out by the
                // parents map, each walk adds at most MaxDepth events.
                added.Add(kept);
                parents[pid] = kept.Event.Process!.Ppid;
                pid = kept.Event.Process.Ppid;
            }
        }

        if (added.Count == 0)
        {
            return window;
        }

        restored = added.Count;
        Restored += added.Count;

        // Place every event relative to the new start, or a viewer reading the
        // window sees events older than the window that carries them.
        var newStart = added.Min(a => a.At);
        // Example: a window opening at 10:00:05.000 with a restored start at 10:00:02.250 gives a
        // shift of 2750 ms. An event at TRelMs 100 becomes 2850.
        var shift = (int)Math.Round((windowStart - newStart).TotalMilliseconds);

        // Ancestors come first, oldest first, with Seq breaking ties. The window's own events
        // follow in their original order.
        var events = added
            .OrderBy(a => a.At).ThenBy(a => a.Event.Seq)
            .Select(a => a.Event with { TRelMs = (int)Math.Round((a.At - newStart).TotalMilliseconds) })
            .Concat(window.Events.Select(e => e with { TRelMs = e.TRelMs + shift }))
            .ToList();

        // Keeps the lolbin summary consistent with the added images. The result is lowercased,
        // deduplicated and sorted ordinally, the same as the assembled list.
        var lolbins = window.Stats.Lolbins.Concat(added
            .Select(a => a.Event.Process!.Image)
            .Where(image => image is not null && WindowAssembler.Lolbins.Contains(image))
            .Select(image => image!.ToLowerInvariant()))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();

        return window with
        {
            TStart = newStart.ToString("o", CultureInfo.InvariantCulture),
            Stats = window.Stats with
            {
                EventCount = events.Count,
                ProcessCount = events.Where(e => e.Pid != 0).Select(e => e.Pid).Distinct().Count(),
                Lolbins = lolbins,
            },
            Events = events,
        };
    }

    private static DateTimeOffset Start(ReasoningWindow window)
        => DateTimeOffset.Parse(window.TStart, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <param name="Event">
    /// The event the earlier window carried - not a parallel record that
    /// could drift from it. Carrying the window event is safe for an
    /// ancestor: the carry only offers it to a window from the same host,
    /// and only a process on a matched event's chain.
    /// </param>
    private sealed record Kept(int RootPid, DateTimeOffset At, WindowEvent Event);
}
