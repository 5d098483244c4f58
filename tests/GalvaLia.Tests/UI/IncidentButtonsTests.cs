using GalvaLia.Engine.Contract;
using GalvaLia.ManagementUI.Models;
using Xunit;

namespace GalvaLia.Tests.UI;

public class IncidentButtonsTests
{
    [Fact]
    public void PanelShowsItsGroupInTheEnginesOrderGreyedWhenActionsAreOff()
    {
        OfferedAction[] offered =
        [
            new("explain", "Explain now", "ask"), new("restore", "Restore", "back"),
            new("quarantine", "Quarantine", "refused by the limit", Enabled: false), new("pause", "Pause", "hold"),
        ];

        var file = IncidentButtons.Of(offered, IncidentButtons.FileKinds, actionsEnabled: true, "row");
        var record = IncidentButtons.Of(offered, IncidentButtons.IncidentKinds, actionsEnabled: false, "row");

        Assert.Equal(["restore", "quarantine"], file.Select(b => b.Kind));
        Assert.Equal([true, false], file.Select(b => b.IsEnabled));
        Assert.Equal("refused by the limit", file[1].Tip);
        Assert.False(Assert.Single(record).IsEnabled);
    }

    [Fact]
    public void EveryActionTheEngineOffersMapsToItsCommandKind()
    {
        foreach (var kind in IncidentActionKind.Order)
        {
            var command = IncidentButtons.Command(kind, "d1", "q1", "s1", []);

            Assert.NotNull(command);
            Assert.Equal(kind, System.Text.Json.JsonSerializer.Serialize(command!.Kind).Trim('"'));
        }
    }

    [Fact]
    public void CommandCarriesOnlyTheIdsItsKindNeeds()
    {
        var restore = IncidentButtons.Command("restore", "d1", "q1", "s1", ["d2"])!;
        var resume = IncidentButtons.Command("resume", "d1", "q1", "s1", ["d2"])!;
        var dismiss = IncidentButtons.Command("dismiss", "d1", "q1", "s1", ["d2", "d3"])!;
        var kill = IncidentButtons.Command("force_kill_tree", "d1", "q1", "s1", ["d2"])!;

        Assert.Equal((EngineCommandKind.Restore, "q1", ""), (restore.Kind, restore.QuarantineId, restore.SuspensionId));
        Assert.Equal((EngineCommandKind.Resume, "", "s1"), (resume.Kind, resume.QuarantineId, resume.SuspensionId));
        Assert.Equal(["d2", "d3"], dismiss.DetectionIds);
        Assert.Equal((EngineCommandKind.ForceKillTree, "d1", 0), (kill.Kind, kill.DetectionId, kill.DetectionIds.Count));
    }

    [Fact]
    public void UnknownKindSendsNothing()
    {
        Assert.Null(IncidentButtons.Command("format_disk", "d1", "", "", []));
    }
}
