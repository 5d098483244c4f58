/*
 * Loads the shipped Sigma rules, plus the Sysmon-only rule and a malformed file, under a
 * kernel-only telemetry profile. It then evaluates process-start events against the result. The
 * loader's report keeps parse failures, active rules and rules that lack a telemetry source apart,
 * and the evaluator is built from that report. Further tests cover wildcard values that end in a
 * backslash and check that the shipped rules need no Sysmon.
 */
using GalvaLia.Common.Events;
using GalvaLia.Detection.Sigma;
using Xunit;

namespace GalvaLia.Tests.Detection;

public class SigmaTests
{
    /// <summary>
    /// Builds a kernel ETW process-start envelope with sequence 1 and parent pid 4, taking the
    /// image name from the last segment of the path.
    /// </summary>
    static EventEnvelope ProcessStart(int pid, string path, string commandLine) =>
        new(1, DateTimeOffset.UtcNow, EventSourceKind.EtwKernelProcess, EventCategory.Process, EventSeverity.Info, "host",
            new ProcessEventPayload(pid, 4, "start", Path.GetFileName(path), commandLine, @"HOST\user", 1, path, ImagePathSource.Kernel));

    [Fact]
    public void RulesLoadPastABrokenFileAndAProcessEventMatches()
    {
        var dir = Directory.CreateTempSubdirectory("galvalia-sigma").FullName;
        foreach (var rule in Directory.GetFiles(Path.Combine(ContentRoot.Path, "rules"), "*.yml"))
            File.Copy(rule, Path.Combine(dir, Path.GetFileName(rule)));
        ContentRoot.WriteSysmonOnlyRule(dir);
        // YAML with an unclosed flow sequence and mapping, so the loader must record one failure
        // and carry on with the other files.
        File.WriteAllText(Path.Combine(dir, "broken.yml"), "title: [unclosed\ndetection: {");

        var report = new SigmaRuleLoader(TelemetryProfile.KernelOnly).LoadDirectory(dir);
        Assert.EndsWith("broken.yml", Assert.Single(report.Failures).Path);
        // Three active rules means the shipped rules folder holds exactly three rules usable under
        // the kernel-only profile; adding a shipped rule changes this count.
        Assert.Equal(3, report.Active.Count);
        Assert.Contains("supplied only by Sysmon", Assert.Single(report.Unloadable).Warnings[0]);

        var sigma = new SigmaEvaluator(report);
        var hit = Assert.Single(sigma.Inspect(ProcessStart(4242,
            @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe", "powershell.exe -NoP -enc SQBFAFgA")));
        Assert.Equal("PowerShell Started With An Encoded Command", hit.RuleName);
        Assert.Equal("sigma", hit.DetectorName);
        Assert.Contains("T1059.001", hit.TechniqueIds);
        // A plain whoami start with no encoded command matches none of the active rules.
        Assert.Empty(sigma.Inspect(ProcessStart(4243, @"C:\Windows\System32\whoami.exe", "whoami.exe")));
    }

    [Fact]
    public void AWildcardValueEndingInABackslashStillMatchesAsPrefixOrPart()
    {
        const string image = @"C:\Users\op\AppData\Local\x.exe";
        // The ? matches one character, and the trailing backslash must still act as a literal for
        // both startswith and contains; the third case shows a differing segment still fails.
        Assert.True(SigmaModifiers.Matches(image, @"C:\Users\o?\AppData\", ["startswith"]));
        Assert.True(SigmaModifiers.Matches(image, @"AppData\Loc?l\", ["contains"]));
        Assert.False(SigmaModifiers.Matches(image, @"C:\Users\o?\Temp\", ["startswith"]));
    }

    [Fact]
    public void TheShippedRulesNeedNoSysmon() =>
        Assert.Empty(SysmonDependency.RulesNeedingSysmon(Path.Combine(ContentRoot.Path, "rules")));
}
