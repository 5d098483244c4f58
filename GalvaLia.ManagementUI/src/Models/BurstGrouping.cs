using System.Globalization;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// A flood that is still arriving: how many files it has, how many of them were stopped,
/// the folder they land in, and the rule that detected them.
/// </summary>
public sealed record BurstFlood(int Files, int Stopped, string Directory, string Signature = "");

/// <summary>
/// What the feed would otherwise spend on one file at a time: rows a guard's eyes slide
/// off. When the same rule fires again seconds later, in the same folder, with the same
/// response, that is not new information. It is the guard's own loop running at scan
/// speed — and one row of these is worth several times the ordinary kind, because the
/// guard counts it.
///
/// Detections that differ in the rule that matched, the folder, or the response stay
/// their own rows, however close they arrive; only a group of the same signature is one
/// accountable decision. "Would a person count these by hand?" is the test.
/// </summary>
public sealed class BurstPlan
{
    /// <summary>The detections of a decided group, in the order they should read.</summary>
    public Dictionary<string, List<string>> MembersByLead { get; } = new(StringComparer.Ordinal);

    /// <summary>Everything that belongs to some group; in the compact feed the one row stands for them all.</summary>
    public HashSet<string> Hidden { get; } = new(StringComparer.Ordinal);

    /// <summary>The one sentence a group of arriving files has until it settles.</summary>
    public Dictionary<string, BurstFlood> FloodByLead { get; } = new(StringComparer.Ordinal);
}

public static class BurstGrouping
{
    /// <summary>
    /// The longest pause between two files of the same rule and folder that still keeps
    /// them in one burst.
    /// </summary>
    public static readonly TimeSpan Gap = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How long a burst that may still be arriving is shown as arriving rather than as a
    /// finished group. A scanner hits a hundred files in the time it takes to describe them,
    /// and every growth of a group would otherwise rewrite the row a guard may already be
    /// reading.
    /// </summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(8);

    /// <summary>The smallest run that is still a burst.</summary>
    public const int MinimumFiles = 2;

    /// <summary>
    /// Every burst — live or decided — for the simple feed's queue, and who owns it. No row
    /// carries its whole burst's time: the lead's own time is shown, and the group's end is
    /// said in its words instead.
    /// </summary>
    public static BurstPlan Plan(IEnumerable<BurstItem> items, DateTimeOffset now)
    {
        var plan = new BurstPlan();
        // Only shown items whose Id starts with "file-" and that have a folder take part; sorting
        // by time then Id keeps the grouping the same for equal timestamps.
        var ordered = items.Where(i => i.Shown && i.Id.StartsWith("file-", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(i.Directory)).OrderBy(i => i.Observed).ThenBy(i => i.Id, StringComparer.Ordinal).ToList();
        var bursts = new List<List<BurstItem>>();
        var open = new Dictionary<string, List<BurstItem>>(StringComparer.Ordinal);
        foreach (var item in ordered)
        {
            // The folder is lowercased so paths differing only in case share a burst; the rule
            // name is compared exactly.
            string key = item.RuleName + "|" + item.Directory.ToLowerInvariant();
            // The gap is measured from the stream's latest file, not its first, so a steady
            // trickle with one file every 50 seconds grows without limit.
            if (open.TryGetValue(key, out var stream) && item.Observed - stream[^1].Observed <= Gap)
            {
                stream.Add(item);
                continue;
            }
            // A pause longer than Gap starts a new stream under the same key; the old stream stays
            // in bursts and is judged on its own.
            open[key] = stream = [item];
            bursts.Add(stream);
        }
        foreach (var burst in bursts)
        {
            if (burst.Count < MinimumFiles)
            {
                continue;
            }
            // Settle counts from the newest file: with Settle at 8 seconds, a burst whose last
            // file is 5 seconds old is still arriving.
            if (now - burst[^1].Observed < Settle)
            {
                // Still arriving: one sentence at the lead, the rest of the files hidden
                // behind it.
                var first = burst[0];
                // The flood sentence counts every file, whatever its response, and only the
                // stopped ones in Stopped.
                plan.FloodByLead[first.Id] = new BurstFlood(burst.Count, burst.Count(f => f.Stopped), first.Directory, first.RuleName);
                foreach (var f in burst.Skip(1))
                {
                    plan.Hidden.Add(f.Id);
                }
                continue;
            }
            // A finished burst is still not one decision on a mixed day: a file the lead's
            // response withheld belongs in its own row, where the guard can see it, not
            // counted among what was blocked. One lead, and one member-list, per response.
            var structure = new Dictionary<string, (BurstItem Lead, List<string> Members)>(StringComparer.Ordinal);
            // The first file of each response becomes that response's lead; later files are its
            // members, so the lead is not in its own list.
            foreach (var file in burst)
            {
                if (structure.TryGetValue(file.Response, out var entry))
                {
                    entry.Members.Add(file.Id);
                }
                else
                {
                    structure[file.Response] = (file, new List<string>());
                }
            }
            foreach (var (lead, members) in structure.Values)
            {
                // The lead counts as one file, so a response needs at least one member: with
                // MinimumFiles at 2, a lone withheld file keeps its own row.
                if (members.Count + 1 < MinimumFiles)
                {
                    continue;
                }
                plan.MembersByLead[lead.Id] = members;
                // An expanded group shows every row.
                if (!lead.GroupOpen)
                {
                    // Members stay hidden only while the lead's group is collapsed; the lead
                    // itself is never hidden here.
                    plan.Hidden.UnionWith(members);
                }
            }
        }
        return plan;
    }

    /// <summary>What the lead's own row says when its group is finished, and why it speaks for the others.</summary>
    public static string GroupLine(int members) =>
        $"and {members} more file(s) like this: the same signature, in the same folder, with the same response, " +
        "each within a minute of the one before.";

    /// <summary>The lead's own sentence while the burst that carries it may still be running.</summary>
    public static string FloodText(BurstFlood flood)
    {
        ArgumentNullException.ThrowIfNull(flood);
        string names = string.IsNullOrWhiteSpace(flood.Signature) ? "suspicious files" : "files detected as " + flood.Signature;
        string why = " They are shown here as one group when it ends; files detected as anything else have rows of their own.";
        if (flood.Stopped == 0)
        {
            return $"A flood of {names} is being intercepted: {flood.Files} detected so far in {flood.Directory}." + why;
        }
        // When every file was stopped the sentence says "all" rather than repeating the count, as
        // in "12 detected so far, all of them stopped".
        string stopped = flood.Stopped == flood.Files ? "all" : flood.Stopped.ToString(CultureInfo.InvariantCulture);
        return $"A flood of {names} is being intercepted and stopped: {flood.Files} detected so far in {flood.Directory}, {stopped} of them stopped." + why;
    }
}
