using System.Threading;

namespace GalvaLia.Collector.Filtering;

using GalvaLia.Common.Events;

/// <summary>
/// Thread-safe counters for collector events seen, submitted, and discarded by filtering.
/// </summary>
public sealed class FilterStats
{
    /// <summary>
    /// Every per-category array is indexed by a category's position in this array, so both arrays
    /// are sized from its length and read in its order.
    /// </summary>
    private static readonly EventCategory[] Categories = Enum.GetValues<EventCategory>();

    private long _total;
    private long _droppedAllowList;
    private long _droppedFrequency;
    private long _droppedSampling;
    private long _submitted;
    private readonly long[] _seenByCategory = new long[Categories.Length];
    private readonly long[] _submittedByCategory = new long[Categories.Length];

    private static int Index(EventCategory category)
    {
        // An undefined enum value (for example a cast integer) is not found and is counted under
        // the first declared category rather than throwing.
        int i = Array.IndexOf(Categories, category);
        return i < 0 ? 0 : i;
    }

    /// <summary>
    /// This overload moves only the overall total, so events counted through it never appear in the
    /// per-category breakdown.
    /// </summary>
    public void IncrementTotal() => Interlocked.Increment(ref _total);

    /// <summary>
    /// Counts an observed event, overall and in its category's own breakdown.
    /// </summary>
    public void IncrementTotal(EventCategory category)
    {
        Interlocked.Increment(ref _total);
        Interlocked.Increment(ref _seenByCategory[Index(category)]);
    }

    public void IncrementDroppedAllowList() => Interlocked.Increment(ref _droppedAllowList);

    public void IncrementDroppedFrequency() => Interlocked.Increment(ref _droppedFrequency);

    public void IncrementDroppedSampling() => Interlocked.Increment(ref _droppedSampling);

    /// <summary>
    /// Like the parameterless total, this leaves the per-category submitted counts untouched.
    /// </summary>
    public void IncrementSubmitted() => Interlocked.Increment(ref _submitted);

    /// <summary>
    /// Counts a successful submission, overall and in its category's own breakdown.
    /// </summary>
    public void IncrementSubmitted(EventCategory category)
    {
        Interlocked.Increment(ref _submitted);
        Interlocked.Increment(ref _submittedByCategory[Index(category)]);
    }

    /// <summary>
    /// The per-category breakdown, for every category seen at least once so far, in the
    /// category's own declared order.
    /// </summary>
    public IReadOnlyList<CategorySnapshot> CaptureByCategory()
    {
        // Each counter is read on its own, so a snapshot taken during concurrent updates can pair
        // a seen count and a submitted count from slightly different moments.
        return Categories.Select((c, i) => new CategorySnapshot(
            c, Interlocked.Read(in _seenByCategory[i]), Interlocked.Read(in _submittedByCategory[i])))
            .Where(c => c.Seen > 0)
            .ToList();
    }

    /// <summary>
    /// A compact single-line rendering of <see cref="CaptureByCategory"/>, ordered by
    /// survival rate, lowest first, so the categories whose events are filtered the most
    /// lead: each category's submitted/seen, from the worst-served to the best-served.
    /// </summary>
    public string FormatByCategory()
    {
        // Categories with equal survival keep their declared order, because OrderBy is a stable
        // sort.
        return string.Join(", ", CaptureByCategory()
            .OrderBy(c => c.SurvivalPercent)
            .Select(c => $"{c.Category.ToString().ToLowerInvariant()} {c.Submitted}/{c.Seen} ({c.SurvivalPercent:F1}%)"));
    }

    /// <summary>
    /// One category's counters at the moment of capture.
    /// </summary>
    /// <param name="Category">The event category these counters describe.</param>
    /// <param name="Seen">Events of this category the collector observed.</param>
    /// <param name="Submitted">Events of this category that survived filtering and were delivered.</param>
    public readonly record struct CategorySnapshot(EventCategory Category, long Seen, long Submitted)
    {
        /// <summary>
        /// How many of this category's events survive filtering, 0–100; 0 if none were seen.
        /// </summary>
        public double SurvivalPercent => Seen == 0 ? 0.0 : 100.0 * Submitted / Seen;
    }

    /// <summary>
    /// The five fields are read one after another rather than atomically together, so under load
    /// the drop counts plus submitted need not add up exactly to Total.
    /// </summary>
    public Snapshot Capture()
    {
        return new Snapshot(
            Total: Interlocked.Read(ref _total),
            DroppedAllowList: Interlocked.Read(ref _droppedAllowList),
            DroppedFrequency: Interlocked.Read(ref _droppedFrequency),
            DroppedSampling: Interlocked.Read(ref _droppedSampling),
            Submitted: Interlocked.Read(ref _submitted));
    }

    /// <summary>
    /// A point-in-time copy of the collector-wide filtering counters.
    /// </summary>
    /// <param name="Total">Every event observed by any source.</param>
    /// <param name="DroppedAllowList">Events dropped by the static allow-list.</param>
    /// <param name="DroppedFrequency">Events dropped by the frequency filter.</param>
    /// <param name="DroppedSampling">Events dropped by PID-based chronometric sampling.</param>
    /// <param name="Submitted">Events that survived filtering and were delivered.</param>
    public readonly record struct Snapshot(
        long Total,
        long DroppedAllowList,
        long DroppedFrequency,
        long DroppedSampling,
        long Submitted)
    {
        /// <summary>
        /// Events discarded by any filter, overall.
        /// </summary>
        public long DroppedTotal => DroppedAllowList + DroppedFrequency + DroppedSampling;

        /// <summary>
        /// The share of observed events discarded by any filter, 0–100; 0 if none were observed.
        /// </summary>
        public double DropPercent => Total == 0 ? 0.0 : 100.0 * DroppedTotal / Total;
    }
}
