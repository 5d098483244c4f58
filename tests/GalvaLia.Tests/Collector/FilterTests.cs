/*
 * Checks that TwoStageFilter drops an allow-listed process name only when its image file lies
 * inside the Windows directory. The same name run from any other place passes.
 */
using GalvaLia.Collector.Filtering;
using GalvaLia.Common.Events;
using Xunit;

namespace GalvaLia.Tests.Collector;

public class FilterTests
{
    [Fact]
    public void AnAllowListedNameIsDroppedOnlyWhenItRunsFromTheWindowsDirectory()
    {
        using var sampler = new PidSamplingController(5.0, 0.1, 1.0);
        var filter = new TwoStageFilter(new StaticAllowList(), new FrequencyFilter(TimeSpan.FromSeconds(10), 100), sampler, new FilterStats());
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // These envelopes are identical apart from pid and image path, so each assertion below
        // turns on the path alone.
        bool Admitted(int pid, string path) => filter.ShouldAdmit(new EventEnvelope(0, DateTimeOffset.UtcNow,
            EventSourceKind.EtwKernelProcess, EventCategory.Process, EventSeverity.Info, "host",
            new ProcessEventPayload(pid, 4, "start", "svchost.exe", "svchost.exe -k netsvcs", @"HOST\user", 0, path,
                ImagePathSource.Kernel, new ImageEnrichment("svchost.exe", "", "", "", null))));

        // svchost.exe under System32 matches both the allow list and the location, so it is
        // dropped.
        Assert.False(Admitted(10, Path.Combine(windows, "System32", "svchost.exe")));
        Assert.True(Admitted(11, @"C:\Users\op\AppData\Local\svchost.exe"));
        // A sibling folder whose name merely starts with the Windows path, such as C:\WindowsOld,
        // is admitted. The check works by directory, not by string prefix.
        Assert.True(Admitted(12, Path.TrimEndingDirectorySeparator(windows) + "Old" + @"\svchost.exe"));
    }
}
