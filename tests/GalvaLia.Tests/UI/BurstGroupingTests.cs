using GalvaLia.ManagementUI.Models;
using Xunit;

namespace GalvaLia.Tests.UI;

public class BurstGroupingTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);

    private static BurstItem File(string id, int second, string response = "file quarantined", string rule = "Eicar",
        string folder = @"C:\Drop", bool open = false) =>
        new($"file-{id}", rule, folder, response, T0.AddSeconds(second), open, response == "file quarantined");

    [Fact]
    public void FinishedBurstIsOneLeadWithItsMembersHidden()
    {
        var plan = BurstGrouping.Plan([File("a", 0), File("b", 20), File("c", 70, folder: @"c:\DROP")], T0.AddMinutes(5));

        Assert.Equal(["file-b", "file-c"], plan.MembersByLead["file-a"]);
        Assert.Equal(["file-b", "file-c"], plan.Hidden.Order());
        Assert.Empty(plan.FloodByLead);
    }

    [Fact]
    public void OpenedGroupHidesNothing()
    {
        var plan = BurstGrouping.Plan([File("a", 0, open: true), File("b", 10)], T0.AddMinutes(5));

        Assert.Single(plan.MembersByLead["file-a"]);
        Assert.Empty(plan.Hidden);
    }

    [Fact]
    public void BurstStillArrivingIsOneFloodSentenceCountingWhatWasStopped()
    {
        var plan = BurstGrouping.Plan([File("a", 0), File("b", 2, response: "not quarantined: locked"), File("c", 4)], T0.AddSeconds(7));

        var flood = plan.FloodByLead["file-a"];
        Assert.Equal((3, 2, @"C:\Drop"), (flood.Files, flood.Stopped, flood.Directory));
        Assert.Equal(["file-b", "file-c"], plan.Hidden.Order());
        Assert.Empty(plan.MembersByLead);
        Assert.Contains("3 detected so far in C:\\Drop, 2 of them stopped", BurstGrouping.FloodText(flood));
    }

    [Fact]
    public void FileWithAnotherResponseKeepsItsOwnRow()
    {
        var plan = BurstGrouping.Plan([File("a", 0), File("b", 10, response: "not quarantined: locked"), File("c", 20)], T0.AddMinutes(5));

        Assert.Equal(["file-c"], plan.MembersByLead["file-a"]);
        Assert.DoesNotContain("file-b", plan.Hidden);
        Assert.False(plan.MembersByLead.ContainsKey("file-b"));
    }

    [Fact]
    public void PauseLongerThanAMinuteOrAnotherRuleStartsNoBurst()
    {
        var plan = BurstGrouping.Plan(
            [File("a", 0), File("b", 61), File("c", 62, rule: "Other"), new BurstItem("incident-1", "Eicar", @"C:\Drop", "", T0.AddSeconds(63), false, false)],
            T0.AddMinutes(5));

        Assert.Empty(plan.MembersByLead);
        Assert.Empty(plan.Hidden);
        Assert.Empty(plan.FloodByLead);
    }
}
