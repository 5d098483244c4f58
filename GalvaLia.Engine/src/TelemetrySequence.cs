namespace GalvaLia.Engine;

/// <summary>
/// The gap arithmetic over one Sysmon collector's <c>RecordID</c> stream.
/// </summary>
/// <remarks>
/// A forward jump counts the skipped records as lost. A backward step is a collector restart; the
/// counts are never reset, so what the previous collector lost stays visible.
/// </remarks>
public sealed class TelemetrySequence
{
    private long _lost;
    private long _gaps;
    private long _restarts;
    /// <summary>
    /// -1 means no record has been seen yet; every real sequence moves it to sequence + 1, so it is
    /// never negative afterwards.
    /// </summary>
    private long _expected = -1;

    /// <summary>Records that were issued but never handed over; never decreases.</summary>
    public long Lost => Interlocked.Read(ref _lost);

    /// <summary>Gaps counted into <see cref="Lost"/>.</summary>
    public long Gaps => Interlocked.Read(ref _gaps);

    /// <summary>Collector restarts observed on the stream.</summary>
    public long Restarts => Interlocked.Read(ref _restarts);

    /// <summary>
    /// Accounts for one record from the collector's own counter.
    /// </summary>
    /// <remarks>
    /// The first record only sets the baseline. A backward step is counted as a restart, and the records
    /// before it on the new stream are charged as missing.
    /// </remarks>
    public TelemetrySequence.Step Note(long sequence)
    {
        // Callers are assumed to be a single writer: only the counters are updated atomically,
        // while _expected is read and written without synchronisation.
        if (_expected < 0)
        {
            _expected = sequence + 1;

            return new TelemetrySequence.Step(0, sequence, CollectorRestarted: false);
        }

        if (sequence == _expected)
        {
            _expected = sequence + 1;

            return new TelemetrySequence.Step(0, sequence, CollectorRestarted: false);
        }

        if (sequence > _expected)
        {
            // Expected 5 and received 9 means 4 records (5 through 8) are charged as lost, in one
            // gap.
            var missed = sequence - _expected;
            var expected = _expected;

            _expected = sequence + 1;

            Count(missed);

            return new TelemetrySequence.Step(missed, expected, CollectorRestarted: false);
        }

        // Any step below the expected value, including a repeat of the last sequence, is counted
        // as a restart.
        Interlocked.Increment(ref _restarts);
        _expected = sequence + 1;

        // After a restart that starts at 3, records 0 to 2 of the new stream are charged as lost;
        // a restart at 0 loses nothing.
        if (sequence > 0)
        {
            Count(sequence);
        }

        return new TelemetrySequence.Step(sequence, 0, CollectorRestarted: true);
    }

    private void Count(long missing)
    {
        Interlocked.Add(ref _lost, missing);
        Interlocked.Increment(ref _gaps);
    }

    public readonly record struct Step(long Missing, long ExpectedSequence, bool CollectorRestarted);
}
