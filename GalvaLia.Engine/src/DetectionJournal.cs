using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Engine;

using GalvaLia.Engine.Contract;

/// <summary>
/// The detections the engine has decided, <b>kept so they are still there tomorrow</b>:
/// an append-only journal plus the live view the GUI renders.
///
/// <para>
/// It is the seam the pivot goes through. A detection used to be an event that went by:
/// a contained process was still frozen next week with the single chance to decide on it
/// gone, and a scanner caught every afternoon produced the same panel every afternoon.
/// Now the engine writes its decision here and the GUI <i>subscribes to it</i> — which is
/// where it had to end up anyway, since the out-of-process narrator publishes by pushing
/// through an engine-side method and only this journal answers "what should the console
/// show", whether the detection landed seconds ago or last Tuesday.
/// </para>
///
/// <para>
/// Two rules it holds:
/// </para>
/// <list type="number">
/// <item><description>
/// <b>Restart-safe.</b> The journal is written <i>before</i> the narrative is requested.
/// A crash between the two loses a narrative, never a detection — which is the invariant
/// the whole out-of-process split exists to keep.
/// </description></item>
/// <item><description>
/// <b>Bounded.</b> A machine that detects constantly does not grow the file without
/// limit: past the capacity the oldest <i>settled</i> entries are dropped and the file
/// is rewritten compacted. Detections still waiting on their narrative survive that —
/// but only up to a ceiling, because the narrator can die for good (a quarantined plugin)
/// and a pending entry that is kept and kept is a progress bar lying forever. Past the
/// ceiling the oldest pending entry is evicted rather than kept for someone
/// less patient.
/// </description></item>
/// </list>
///
/// <para>
/// <b>Revision is in place.</b> A row keeps its id before and after its narrative arrives,
/// which is why the console can swap a panel's text without the entry jumping or a new
/// one appearing: there is exactly one per detection.
/// </para>
/// </summary>
public sealed class DetectionJournal
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly System.Threading.Lock _gate = new();
    private readonly Dictionary<string, DetectionRecord> _byId = [];
    private readonly List<string> _order = [];
    private readonly string _path;
    private readonly int _capacity;
    private readonly ILogger _logger;

    /// <summary>Appends since the last compaction; a long-running engine should not have to wait for a restart to shed the dropped entries.</summary>
    private long _appendsSinceCompaction;

    /// <summary>
    /// The most pending entries the journal keeps past its capacity. Pending detections
    /// are protected from trimming — but a narrator that has died for good would pin its
    /// detections and their progress bars forever, so past this bound the oldest pending
    /// entry is evicted instead of kept for someone less patient.
    /// </summary>
    public const int DefaultPendingCeiling = 5000;

    private readonly int _pendingCeiling;

    /// <summary>Pending detections the journal has given up on rather than keep forever.</summary>
    private long _pendingEvicted;

    /// <summary>How many pending entries the journal evicted past the ceiling; non-zero means a narrator is gone for good and detections lost their explanations.</summary>
    public long PendingEvicted => Interlocked.Read(ref _pendingEvicted);

    /// <summary>Whether the journal still holds the detection waiting on this narrative — the out-of-process narrative waiter asks before blocking an engine shutdown on it: a narrative whose detection has been evicted is one that can never be delivered.</summary>
    public bool IsPending(string id)
    {
        using var _ = _gate.EnterScope();

        // An unknown or already-trimmed id reports false, the same as a settled one.
        return _byId.TryGetValue(id, out var existing) && existing.State == ExplanationState.Pending;
    }

    /// <summary>
    /// Raised after every upsert, on the thread that made it. <b>Not</b> the cross-thread
    /// mechanism — the GUI pulls through a snapshot API — but it lets the engine-side
    /// controller count what it holds, which an in-process GUI cannot tell it.
    /// </summary>
    public event Action<DetectionRecord>? Changed;

    /// <summary>
    /// <paramref name="pendingCeiling"/> is clamped to at least the capacity.
    /// </summary>
    public DetectionJournal(string path, int capacity = 500, ILogger? logger = null, int pendingCeiling = DefaultPendingCeiling)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);

        _path = path;
        _capacity = capacity;
        // A ceiling below capacity would evict pending entries before settled ones ever crowded
        // them. So capacity 500 with pendingCeiling 100 becomes a ceiling of 500.
        _pendingCeiling = Math.Max(capacity, pendingCeiling);
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

        // The journal's directory is created before Load and any append.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        Load();
    }

    /// <summary>The retained detections, oldest first.</summary>
    public IReadOnlyList<DetectionRecord> Snapshot()
    {
        using var _ = _gate.EnterScope();

        // The list is copied under the lock, so callers can enumerate it while upserts continue.
        return [.. _order.Select((id) => _byId[id])];
    }

    /// <summary>The number of retained detections.</summary>
    public int Count
    {
        get { using var _ = _gate.EnterScope(); return _order.Count; }
    }

    /// <summary>
    /// Adds or replaces a detection and persists it; replacing an existing id keeps its position.
    /// </summary>
    public void Upsert(DetectionRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        using (_gate.EnterScope())
        {
            if (!_byId.ContainsKey(record.Id))
            {
                _order.Add(record.Id);
            }

            _byId[record.Id] = record;
            // Trimming happens before the append. A replaced id keeps its slot, so only a new id
            // can raise the count past capacity.
            TrimToCapacity();
            Append(record);
        }

        // Raised after the lock is released, so a handler never runs while holding the gate.
        Changed?.Invoke(record);
    }

    /// <summary>
    /// Replaces a retained detection wholesale and rewrites its journal line — how the
    /// narrator lands a narrative, and how it reports a failure instead of leaving the progress bar to turn forever.
    /// </summary>
    /// <param name="id">The detection to revise.</param>
    /// <param name="revision">A function of the current record; its id must be the same, so the entry keeps its position in the view.</param>
    /// <returns>The revised record, or <see langword="null"/> if the detection is no longer retained (trimmed away while the narrator worked).</returns>
    public DetectionRecord? Revise(string id, Func<DetectionRecord, DetectionRecord> revision)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        ArgumentNullException.ThrowIfNull(revision);

        DetectionRecord revised;
        using (_gate.EnterScope())
        {
            if (!_byId.TryGetValue(id, out var existing))
            {
                return null;
            }

            revised = revision(existing);
            _byId[id] = revised;
            // A revision is persisted as another full line for the same id. Load lets the last
            // line for an id win, so the revised state is what a restart sees.
            Append(revised);
        }

        // Raised outside the lock, like Changed in Upsert.
        Changed?.Invoke(revised);

        return revised;
    }

    /// <summary>
    /// Forgets retained detections and reports each one actually removed — the console's
    /// removal seam, since this journal is the single issuer of everything the GUI renders,
    /// retention included: a live un-journaled list would resurrect the forgotten the moment
    /// anything pushes an upsert.
    /// </summary>
    /// <param name="ids">The ids to remove; unknown ids are ignored.</param>
    /// <param name="persisted"><see langword="false"/> when the compacted journal could not be written — the forgetting then lasts only until the next restart, and the console should say so (no silent half-effect).</param>
    /// <returns>The removed records, oldest first.</returns>
    public IReadOnlyList<DetectionRecord> Remove(IReadOnlyCollection<string> ids, out bool persisted)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var removed = new List<DetectionRecord>();
        persisted = true;

        using (_gate.EnterScope())
        {
            foreach (var id in ids)
            {
                if (_byId.Remove(id, out var record))
                {
                    // The id is removed from the order as well as the map. Both must stay in step,
                    // because Snapshot and Compact index the map by every id in the order.
                    _order.Remove(id);
                    removed.Add(record);
                }
            }

            if (removed.Count > 0)
            {
                // Only a removal that actually dropped something rewrites the file. Unknown ids
                // alone leave persisted true and touch no disk.
                persisted = Compact();
            }
        }

        foreach (var record in removed)
        {
            // Removals are reported only after the compaction attempt. By then persisted already
            // says whether the forgetting reached disk.
            Removed?.Invoke(record);
        }

        return removed;
    }

    /// <summary>Raised for each record forgotten, on the thread that made the decision — like <see cref="Changed"/>, not the cross-thread mechanism, which is the snapshot.</summary>
    public event Action<DetectionRecord>? Removed;

    /// <summary>
    /// Settles every detection still waiting on its narrative as failed — for shutdown, when the narrator has been asked to stop and is about to take the cancellable
    /// waiter down with it: this engine's explanation push can never succeed afterwards, and a
    /// pending detection that outlives it is a spinner no engine ever settles again. They should
    /// be rare — the controller holds shutdown on the narrative waiter first — and a failed panel
    /// is the right theater. Restart recovery settles orphans independently.
    /// </summary>
    /// <param name="reason">The state detail recorded on each settled detection.</param>
    /// <returns>Number of detections settled.</returns>
    public int SettlePending(string reason)
    {
        var settled = 0;
        // This iterates a copy taken under the lock. Each Revise then takes the lock on its own,
        // so records can be added or removed between steps.
        foreach (var record in Snapshot().Where((r) => r.State == ExplanationState.Pending))
        {
            // A detection removed since the snapshot makes Revise return null without writing
            // anything.
            Revise(
                record.Id,
                (r) => r with { State = ExplanationState.Failed, StateDetail = reason });

            settled++;
        }

        return settled;
    }

    private void TrimToCapacity()
    {
        // settled detections go first: one still waiting for its narrative is a promise to the
        // console that an explanation is coming, and dropping it would strand a panel forever.
        while (_order.Count > _capacity)
        {
            // The search stops before the last entry in the order, so the newest position is never
            // picked as the settled entry to drop. After an upsert of a new id, the record just
            // added always survives its own trim.
            var droppable = _order.FindIndex(
                0,
                _order.Count - 1,
                (id) => _byId[id].State != ExplanationState.Pending);

            if (droppable < 0)
            {
                // every retained entry is pending — keep them up to the ceiling, because a
                // progress bar whose narrator is gone for good would turn forever; past the
                // ceiling the oldest pending entry is evicted, so its panel stops waiting.
                if (_order.Count <= _pendingCeiling)
                {
                    return;
                }

                // Reaching here means every entry except possibly the last is pending. Because the
                // count exceeds a capacity of at least 1, there are at least two entries, so index
                // 0 is the oldest pending one.
                droppable = 0;
                // Only a pending eviction is counted and logged. PendingEvicted and this warning
                // are how callers learn that a narrative can no longer be delivered.
                if (_byId[_order[0]].State == ExplanationState.Pending)
                {
                    Interlocked.Increment(ref _pendingEvicted);
                    _logger.LogWarning(
                        "Detection {Id} was evicted from the journal while its explanation was still pending: more than {Ceiling} detections were waiting. Its explanation is lost.",
                        _order[0],
                        _pendingCeiling);
                }
            }

            _byId.Remove(_order[droppable]);
            _order.RemoveAt(droppable);
        }
    }

    private void Append(DetectionRecord record)
    {
        // single-line JSON — detection content can hold arbitrary text, which is why
        // the delimiter is a newline and not a comma.
        try
        {
            File.AppendAllText(_path, JsonSerializer.Serialize(record, Json) + Environment.NewLine);

            // This rewrites the file after more than twice the capacity in appends. With capacity
            // 500, the 1001st append since the last rewrite compacts the file, so revisions and
            // trimmed entries stop piling up between restarts. It runs under the caller's lock.
            if (++_appendsSinceCompaction > _capacity * 2)
            {
                Compact();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "Could not append to the detection journal at {Path}.", _path);
        }
    }

    /// <summary>Best-effort: a missed compaction costs disk, not correctness, so the caller may ignore the result — <see cref="Remove"/> is the exception, reporting it so the console can say the forgetting will not survive a restart.</summary>
    private bool Compact()
    {
        try
        {
            // rewrite oldest-first: a bare restart's Load() trims down to capacity, and it
            // must retain the same newest set the running session had.
            var tmp = _path + ".tmp";
            File.WriteAllLines(tmp, _order.Select((id) => JsonSerializer.Serialize(_byId[id], Json)));
            // The rewrite goes to a side file and is then moved over the journal. A failure
            // mid-write leaves the previous journal intact rather than a half-written one.
            File.Move(tmp, _path, overwrite: true);
            // The counter resets only on a successful rewrite. A failed compaction is retried on
            // the next append.
            _appendsSinceCompaction = 0;

            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "Could not compact the detection journal at {Path}.", _path);

            return false;
        }
    }

    private void Load()
    {
        if (!File.Exists(_path))
        {
            return;
        }

        var loaded = 0;
        var skipped = 0;
        foreach (var line in File.ReadLines(_path))
        {
            // Blank lines are skipped without being counted as unreadable, for example a trailing
            // newline.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            DetectionRecord? record;
            try
            {
                // Default options are used here and on the writing side, so property names
                // round-trip unchanged.
                record = JsonSerializer.Deserialize<DetectionRecord>(line);
            }
            catch (JsonException)
            {
                // A line that fails to parse, such as one cut short by a crash mid-append, is
                // counted and skipped instead of aborting the load.
                skipped++;
                continue;
            }

            // never let one bad line take the journal down with it.
            if (record == null || string.IsNullOrEmpty(record.Id))
            {
                skipped++;
                continue;
            }

            // A later line for a known id replaces the record but keeps the position of its first
            // line, which mirrors Upsert and Revise. A narrative landing for an old detection does
            // not move it to the end after a restart.
            if (!_byId.ContainsKey(record.Id))
            {
                _order.Add(record.Id);
            }

            _byId[record.Id] = record;
            loaded++;
        }

        // The file can hold more ids than the capacity, since it may not have been compacted
        // before shutdown. Trimming here applies the same settled-first rule as the running
        // session. A journal of 800 distinct ids with capacity 500 keeps 500.
        TrimToCapacity();
        _logger.LogInformation(
            "Detection journal loaded: {Retained} retained from {Lines} lines, {Skipped} unreadable.", _order.Count, loaded, skipped);
    }
}
