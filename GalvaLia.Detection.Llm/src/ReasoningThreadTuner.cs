using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using LLama;
using LLama.Abstractions;
using LLama.Native;

namespace GalvaLia.Detection.Llm;

/// <summary>
/// Measured decisions for how many CPU threads the reasoning pass runs on,
/// rather than inherited statics.
/// </summary>
/// <remarks>
/// <para>
/// The count is chosen by timing. The tuner times the work it is about to do,
/// which is the model decoding a fixed probe text (<see cref="ProbeText"/>),
/// at each candidate. It takes the <b>median</b> of <see cref="Rounds"/> runs
/// and picks the fewest threads whose median is within
/// <see cref="TieMargin"/> of the fastest. Among runs that cannot be told
/// apart, fewer wins. The threads it releases are left for the server's own
/// collection, detection and relay in the same process.
/// </para>
/// </remarks>
public static class ReasoningThreadTuner
{
    /// <summary>
    /// Timed reads per candidate.
    /// </summary>
    public const int Rounds = 3;

    /// <summary>
    /// Never measure more than this many thread counts.
    /// </summary>
    public const int MaxCandidates = 5;

    /// <summary>
    /// The fastest of the measured runs plus this fraction is "the same", and
    /// among runs inside it the fewest threads wins.
    /// </summary>
    public const double TieMargin = 0.02;

    /// <summary>
    /// Warm-up reads before measuring, at most this many. They stop early once
    /// two consecutive reads agree within 5%.
    /// </summary>
    public const int MaxWarmups = 4;

    /// <summary>
    /// Every visit to a thread count decodes this text, so timings are comparable
    /// however many times a count is measured: a fixed text at a fixed tokeniser.
    /// </summary>
    private const string ProbeText =
        "Process powershell.exe started by explorer.exe in C:\\Users\\operator\\Downloads "
      + "with command line -NoProfile -WindowStyle Hidden, wrote a file under AppData Roaming, "
      + "then opened a network connection to port 443. The rule matched on the image name "
      + "and the parent process. ";

    /// <summary>
    /// The counts that will actually be measured on this machine. They run from
    /// half the processors, rounded up, to all processors but one. There are at
    /// most <see cref="MaxCandidates"/> of them, spread evenly over that range.
    /// </summary>
    public static IReadOnlyList<int> Candidates(int processors)
    {
        // The top candidate leaves one processor free for the rest of the process; on a
        // single-processor machine the floor of 1 keeps it at one thread.
        var high = Math.Max(1, processors - 1);
        var low = Math.Max(1, (processors + 1) / 2);
        // With 2 processors, low (1) and high (1) meet; the clamp keeps low from passing high so
        // the range is never empty.
        low = Math.Min(low, high);

        var count = high - low + 1;
        if (count <= MaxCandidates)
        {
            return [.. Enumerable.Range(low, count)];
        }

        // For 16 processors the range is 8..15, so the steps are 0, 1.75, 3.5, 5.25 and 7, which
        // round to 8, 10, 12, 13 and 15. Distinct drops any count that rounding lands on twice, so
        // fewer than five may be returned.
        return
        [
            .. Enumerable.Range(0, MaxCandidates)
                .Select(i => low + (int)Math.Round((double)i * (high - low) / (MaxCandidates - 1)))
                .Distinct()
        ];
    }

    /// <summary>
    /// Fewest threads whose median reading is within <see cref="TieMargin"/> of
    /// the fastest, together with the median of every measured count in
    /// ascending thread order.
    /// </summary>
    public static (int Threads, IReadOnlyList<(int Threads, TimeSpan Median)> Measured) Choose(
        IReadOnlyDictionary<int, List<TimeSpan>> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // A candidate with no readings has no median, and Median would index an empty list.
        if (runs.Count == 0 || runs.Values.Any(r => r.Count == 0))
        {
            throw new ArgumentException("every candidate needs at least one timed run", nameof(runs));
        }

        // Sorting by thread count first lets First return the fewest threads among the tied
        // medians.
        var measured = runs
            .OrderBy(r => r.Key)
            .Select(r => (r.Key, Median(r.Value)))
            .ToList();
        var fastest = measured.Min(m => m.Item2);
        // Worked in ticks as a double: a fastest median of 1.00 s sets the limit at 1.02 s.
        var limit = fastest.Ticks * (1.0 + TieMargin);
        // The fastest median always meets the limit, so First always finds a match.
        return (measured.First(m => m.Item2.Ticks <= limit).Key, measured);
    }

    /// <summary>
    /// Chooses the thread count for this machine and records what it measured.
    /// </summary>
    public static ThreadTuning Tune(
        IPrefillProbe probe, int processors, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(probe);

        var candidates = Candidates(processors);
        // Processor counts of 1 through 3 all give a single candidate, so no decode runs at all.
        if (candidates.Count == 1)
        {
            // A single candidate: there is nothing to decide between.
            return new ThreadTuning(
                candidates[0], processors, Array.Empty<(int, TimeSpan)>(), 0,
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"{candidates[0]} of {processors} processors; "
                  + $"nothing to measure, one core stays for collection and detection"));
        }

        // Warming up at the widest count covers the most threads; the result is only the number of
        // reads and is used for the report.
        var warmups = WarmUp(probe, candidates[^1], cancellationToken);
        var (threads, measured) = Choose(Measure(probe, candidates, cancellationToken));
        var remeasured = "";
        // When the medians are flat, Choose already returns the fewest threads, so the second pass
        // matters only if it turns out not to be flat.
        if (IsFlat(measured))
        {
            // Flat read: either scheduler noise shuffled the ranks, or the
            // response is genuinely flat. The counts are measured once more and
            // the second reading decides.
            var (again, againMeasured) = Choose(Measure(probe, candidates, cancellationToken));
            threads = again;
            measured = againMeasured;
            // Only the second pass is kept; the first pass's readings are discarded.
            remeasured = IsFlat(measured)
                ? $"; every count read within {TieMargin * 100:0}% of the fastest twice, so the fewest was taken"
                : "; measured twice, because the first pass could not tell the counts apart";
        }

        var line = string.Create(
            CultureInfo.InvariantCulture,
            $"{threads} of {processors} processors, measured at this start (median of {Rounds} "
          + $"interleaved reads of {probe.ProbeTokens} tokens by {probe.ProbeModel}: "
          + $"{string.Join(", ", measured.Select(m => $"{m.Threads}: {m.Median.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture)} s"))}"
          + $"; {warmups} warm-up read(s){remeasured})");
        return new ThreadTuning(threads, processors, measured, Rounds, line);
    }

    /// <summary>
    /// Untimed decodes at the widest candidate until the clock settles: one
    /// after another inside 5%, or the budget is spent.
    /// </summary>
    private static int WarmUp(IPrefillProbe probe, int threads, CancellationToken cancellationToken)
    {
        // The first read is never judged as settled by itself, so at least two reads run unless
        // MaxWarmups drops below 2.
        var previous = probe.TimePrefill(threads, cancellationToken);
        var warmups = 1;
        while (warmups < MaxWarmups)
        {
            var next = probe.TimePrefill(threads, cancellationToken);
            warmups++;
            // The 5% is taken from the earlier read: 1.00 s then 1.04 s counts as settled, and
            // 1.00 s then 1.06 s does not.
            if (Math.Abs(next.Ticks - previous.Ticks) <= previous.Ticks * 0.05)
            {
                break;
            }

            previous = next;
        }

        return warmups;
    }

    /// <summary>
    /// Round-robins the candidates so slow-machine drift spreads across counts
    /// instead of loading one of them, and alternates which end of the list each
    /// round starts from for the same reason.
    /// </summary>
    private static Dictionary<int, List<TimeSpan>> Measure(
        IPrefillProbe probe, IReadOnlyList<int> candidates, CancellationToken cancellationToken)
    {
        var slots = candidates.ToDictionary(c => c, _ => new List<TimeSpan>());
        for (var round = 0; round < Rounds; round++)
        {
            // Odd rounds run in reverse, so each count sits early in some rounds and late in
            // others.
            var order = round % 2 == 0 ? candidates.AsEnumerable() : candidates.Reverse();
            foreach (var threads in order)
            {
                // Cancellation is honoured between decodes, never inside one.
                cancellationToken.ThrowIfCancellationRequested();
                // Each reading goes into its own count's slot, so the keys match the candidates
                // exactly; duplicate candidates would make ToDictionary throw.
                slots[threads].Add(probe.TimePrefill(threads, cancellationToken));
            }
        }

        return slots;
    }

    /// <summary>
    /// <c>true</c> when the <b>medians</b> are tied to <see cref="TieMargin"/>,
    /// i.e. the response is flat here. <see cref="Choose"/> compares medians, so
    /// the flat test reads the same statistic.
    /// </summary>
    public static bool IsFlat(IReadOnlyList<(int Threads, TimeSpan Median)> medians)
    {
        ArgumentNullException.ThrowIfNull(medians);
        // An empty list makes Min throw, so callers pass the output of Choose, which is never
        // empty.
        var fastest = medians.Min(m => m.Median).Ticks;
        return medians.Max(m => m.Median).Ticks <= fastest * (1.0 + TieMargin);
    }

    /// <summary>Median of the readings, without mutating the caller's list.</summary>
    public static TimeSpan Median(IReadOnlyList<TimeSpan> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var sorted = values.OrderBy(v => v).ToList();
        var mid = sorted.Count / 2;
        return sorted.Count % 2 == 1
            ? sorted[mid]
            : TimeSpan.FromTicks((sorted[mid - 1].Ticks + sorted[mid].Ticks) / 2);
    }

    /// <summary>
    /// The measurement itself: a prefill of the probe text as one batch, timed,
    /// through a context of its own.
    /// </summary>
    internal static TimeSpan TimePrefill(
        LLamaWeights weights, IContextParams parameters, int threads, int tokens,
        Action<LLamaContext>? prepare = null)
    {
        using var context = weights.CreateContext(parameters, null);
        // The prepare hook runs before the thread settings are applied, so ApplyThreads has the
        // final say on the counts.
        prepare?.Invoke(context);
        ApplyThreads(context, threads);
        // The text is repeated so tokenising yields at least the requested number of tokens,
        // roughly one copy per 60 tokens plus one spare.
        var text = string.Concat(Enumerable.Repeat(ProbeText, 1 + tokens / 60));
        var prompt = context.Tokenize(text, addBos: true, special: false);
        // A single decode cannot exceed the context's batch size, so the probe is capped there and
        // may end up shorter than requested.
        var decoded = Math.Min(tokens, Math.Min(prompt.Length, (int)context.BatchSize));

        var batch = new LLamaBatch();

        // The only thing timed is the decode; creating the context and tokenising happen before
        // the watch starts.
        batch.AddRange(prompt.AsSpan(0, decoded), 0, LLamaSeqId.Zero, true);
        var watch = Stopwatch.StartNew();
        var result = context.Decode(batch);
        watch.Stop();
        if (result != DecodeResult.Ok)
        {
            throw new InvalidOperationException(
                $"llama_decode returned {result} for the {decoded}-token thread probe.");
        }

        return watch.Elapsed;
    }

    internal static void ApplyThreads(LLamaContext context, int threads)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A count below 1 is raised to 1.
        var count = Math.Max(1, threads);
        context.GenerationThreads = count;
        context.BatchThreads = count;
    }
}
