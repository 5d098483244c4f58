/*
 * Builds windows from the Telemetry chain with secret redaction on. It checks that the process
 * tree becomes one window rooted at explorer, with its counts, lolbins and redacted command line.
 * A second test feeds file writes from a pid never seen starting, and shows the orphan policy
 * decides whether they form a window.
 */
using GalvaLia.Reasoning.Policy;
using GalvaLia.Reasoning.Windowizing;
using Xunit;

namespace GalvaLia.Tests.Reasoning;

public class WindowingTests
{
    [Fact]
    public void ProcessTreeBecomesOneRootedWindowWithSecretsRedacted()
    {
        var options = WindowizerOptions.Default with { Redaction = new RedactionPolicy(RedactSecrets: true) };
        var windows = BatchWindowBuilder.Build(Telemetry.Chain(), Telemetry.Provenance, options);

        var w = Assert.Single(windows);
        Assert.Equal(100, w.Anchor.RootPid);
        Assert.Equal("explorer.exe", w.Anchor.RootImage);
        Assert.Equal(5, w.Stats.EventCount);
        Assert.Equal(1, w.Stats.OutboundConnections);
        Assert.Equal(new[] { "cmd.exe", "powershell.exe" }, w.Stats.Lolbins);
        // Provenance made for live telemetry comes out not shippable.
        Assert.False(w.Provenance.Shippable);
        // Events[1] is the cmd.exe start, whose command line held the password.
        var cmd = w.Events[1].Process!.Cmdline;
        Assert.DoesNotContain("hunter2", cmd);
        Assert.Contains(SecretRedactorMarker, cmd);
    }

    private const string SecretRedactorMarker = GalvaLia.Reasoning.SecretRedactor.Replacement;

    [Fact]
    public void OrphanPolicyDecidesWhetherAnUnrootedProcessIsWindowed()
    {
        // pid 900 was never seen starting: an orphan.
        var orphan = Enumerable.Range(1, 4).Select(i => Telemetry.Env(i, i,
            new GalvaLia.Common.Events.FileEventPayload(900, "write", $@"\Device\HarddiskVolume3\t{i}.txt"))).ToList();

        // The default orphan policy keeps the orphan's events, rooting the window at pid 900,
        // while Drop yields no window.
        var kept = BatchWindowBuilder.Build(orphan, Telemetry.Provenance, WindowizerOptions.Default);
        var dropped = BatchWindowBuilder.Build(orphan, Telemetry.Provenance, WindowizerOptions.Default with { OrphanPolicy = OrphanPolicy.Drop });

        Assert.Equal(900, Assert.Single(kept).Anchor.RootPid);
        Assert.Empty(dropped);
        // The disabled redaction policy returns its input unchanged.
        Assert.Equal("a b", RedactionPolicy.Disabled.Apply("a b"));
    }
}
