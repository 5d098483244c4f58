using GalvaLia.Common.Guard;
using GalvaLia.Response;
using GalvaLia.Service;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GalvaLia.Tests.Service;

/// <summary>aegis-service's verbs that need no running engine, each through Program.Main.</summary>
[Collection(ServiceCollection.Name)]
public sealed class CommandTests
{
    [Fact]
    public async Task HelpIsZeroAndNoCommandIsAUsageError()
    {
        // --help exits 0. No verb, or an unknown verb, exits 2.
        var help = await Cli.Run("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("aegis-service run-bounded", help.Out);
        Assert.Equal(2, (await Cli.Run()).Code);
        Assert.Equal(2, (await Cli.Run("no-such-verb")).Code);
    }

    [Fact]
    public async Task InstallRegistersTheServiceAndUninstallRemovesIt()
    {
        // Uninstall first so that a registration left by an earlier run does not break install.
        // Its result is ignored.
        await Cli.Run("uninstall");
        var install = await Cli.Run("install");
        try
        {
            Assert.True(install.Code == 0, install.Out + install.Err);
            var reading = ServiceManager.Read(Program.ServiceName);
            Assert.Equal(ServiceStartKind.Automatic, reading.Start);
            // The registered command line is the quoted executable followed by " run".
            Assert.EndsWith("\" run", reading.ImagePath);
            Assert.Contains(Path.GetFileName(Environment.ProcessPath!), reading.ImagePath);

            var status = await Cli.Run("status");
            // status exits 1 when the service is installed but not running.
            Assert.Equal(1, status.Code);
            Assert.Contains("installed, Stopped", status.Out);
        }
        finally
        {
            // Uninstall runs in finally so a failed assertion never leaves the service registered.
            var uninstall = await Cli.Run("uninstall");
            Assert.True(uninstall.Code == 0, uninstall.Out + uninstall.Err);
        }
        Assert.Equal(ServiceRunState.NotInstalled, ServiceManager.Read(Program.ServiceName).State);
        Assert.Contains("not installed", (await Cli.Run("status")).Out);
    }

    [Fact]
    public async Task AssessFindsNoBlockerOnThisMachine()
    {
        // The result depends on the test machine, which is expected to have neither Defender nor
        // Sysmon.
        var assess = await Cli.Run("assess");
        Assert.True(assess.Code == 0, assess.Out);
        Assert.Contains("OK Defender is not installed", assess.Out);
        Assert.Contains("Sysmon is NOT installed", assess.Out);
    }

    [Fact]
    public async Task SysmonVerifyRefusesWithoutSysmon()
    {
        var verify = await Cli.Run("sysmon-verify", "--strict");
        Assert.Equal(1, verify.Code);
        Assert.Contains("REFUSED", verify.Err);
    }

    [Fact]
    public async Task SysmonRulesCountsTheRulesOnlySysmonFeeds()
    {
        var root = Cli.ContentRoot();
        // Environment variables are process-wide, so the previous value is restored in finally.
        var before = Environment.GetEnvironmentVariable("AEGIS_CONTENT_ROOT");
        Environment.SetEnvironmentVariable("AEGIS_CONTENT_ROOT", root);
        try
        {
            var rules = await Cli.Run("sysmon-rules", "--list");
            Assert.Equal(0, rules.Code);
            var lines = rules.Out.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // The first line is the rule count, followed by one line per rule.
            Assert.Equal("1", lines[0]);
            Assert.Contains("proc_access_win_lsass_access.yml", Assert.Single(lines[1..]));
        }
        finally
        {
            Environment.SetEnvironmentVariable("AEGIS_CONTENT_ROOT", before);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task SysmonConfigRenderWritesTheBinFolderIntoTheFile()
    {
        var file = Path.GetTempFileName();
        // The @GALVALIA_BIN@ placeholder is replaced by the app's base directory, without a
        // trailing separator.
        File.WriteAllText(file, "<Image condition=\"begin with\">@GALVALIA_BIN@\\aegis-service.exe</Image>");
        var render = await Cli.Run("sysmon-config", "render", file);
        Assert.Equal(0, render.Code);
        Assert.Equal($"<Image condition=\"begin with\">{Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)}\\aegis-service.exe</Image>",
            File.ReadAllText(file));
        File.Delete(file);
        // render without a file argument is a usage error.
        Assert.Equal(2, (await Cli.Run("sysmon-config", "render")).Code);
    }

    [Fact]
    public async Task RunBoundedEndsTheProgramAndItsChildrenAtTheDeadline()
    {
        var dir = Directory.CreateTempSubdirectory("galvalia-bounded").FullName;
        var (exit, status) = (Path.Combine(dir, "exit"), Path.Combine(dir, "status"));
        var started = DateTime.UtcNow;
        // A 60-count ping outlasts the 2-second deadline.
        var run = await Cli.Run("run-bounded", "--seconds", "2", "--exit-file", exit, "--status-file", status,
            "--", "cmd.exe", "/c", "ping -n 60 127.0.0.1 >nul");
        Assert.Equal(BoundedProcessRunner.DeadlineExitCode, run.Code);
        // The 20-second upper bound leaves room for a slow machine while still proving the
        // deadline cut the run short.
        Assert.InRange(DateTime.UtcNow - started, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(20));
        Assert.Equal("1460", File.ReadAllText(exit));
        Assert.Contains("outcome=DeadlineReached", File.ReadAllText(status));
        // No PING process remains, so the deadline ended cmd.exe's child as well as cmd.exe.
        Assert.Empty(System.Diagnostics.Process.GetProcessesByName("PING"));

        // A child that finishes before the deadline has its own exit code passed through.
        Assert.Equal(7, (await Cli.Run("run-bounded", "--seconds", "20", "--", "cmd.exe", "/c", "exit 7")).Code);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task RunBoundedStopsWhenTheStopFileAppears()
    {
        var stop = Path.Combine(Path.GetTempPath(), "galvalia-stop-" + Guid.NewGuid().ToString("N"));
        // The stop file appears after 1.5 s, well inside the 60-second limit, so the stop file is
        // what ends the run.
        _ = Task.Delay(1500).ContinueWith(_ => File.WriteAllText(stop, ""));
        var run = await Cli.Run("run-bounded", "--seconds", "60", "--stop-file", stop, "--", "cmd.exe", "/c", "ping -n 60 127.0.0.1 >nul");
        Assert.Equal(BoundedProcessRunner.StoppedExitCode, run.Code);
        Assert.Contains("Stopped", run.Err);
        File.Delete(stop);
        // run-bounded without --seconds is a usage error.
        Assert.Equal(2, (await Cli.Run("run-bounded", "--", "cmd.exe")).Code);
    }

    [Fact]
    public async Task DemoStepsLeaveWhatTheyCauseAndCleanRemovesIt()
    {
        // The demo verbs write under DemoCommand.Folder, and clean removes that whole folder.
        var eicar = await Cli.Run("demo", "eicar");
        Assert.Equal(0, eicar.Code);
        Assert.StartsWith(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR", File.ReadAllText(Path.Combine(DemoCommand.Folder, "eicar.com")));
        Assert.Equal(0, (await Cli.Run("demo", "installer")).Code);
        Assert.Contains("DownloadString", File.ReadAllText(Path.Combine(DemoCommand.Folder, "installer", "update.ps1")));
        var chain = await Cli.Run("demo", "chain");
        Assert.True(chain.Code == 0, chain.Out);
        Assert.Contains("started whoami.exe /all", chain.Out);
        var lolbin = await Cli.Run("demo", "lolbin");
        Assert.Equal(0, lolbin.Code);
        Assert.Contains("certutil.exe (pid", lolbin.Out);

        Assert.Equal(0, (await Cli.Run("demo", "clean")).Code);
        Assert.False(Directory.Exists(DemoCommand.Folder));
        Assert.Equal(2, (await Cli.Run("demo", "nothing")).Code);
    }

    [Fact]
    public async Task GuardHoldIsShownAndReleased()
    {
        var hold = await Cli.Run("guard", "hold", "5", "test", "hold");
        Assert.True(hold.Code == 0, hold.Out + hold.Err);
        Assert.DoesNotContain("No hold", (await Cli.Run("guard", "status")).Out);
        Assert.Equal(0, (await Cli.Run("guard", "release")).Code);
        var status = await Cli.Run("guard", "status");
        Assert.Contains("No hold", status.Out);
        Assert.Contains("GalvaLia.Collector", status.Out);
        // A negative hold value is a usage error.
        Assert.Equal(2, (await Cli.Run("guard", "hold", "-5")).Code);
    }

    [Fact]
    public async Task QuarantineListsRestoresAndUninstallDeletesWhatIsHeld()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("galvalia-q").FullName, "sample.txt");
        File.WriteAllText(file, "GALVALIA-TEST-MARKER-5c1e");
        // This uses the real QuarantineLayout paths, which are the same store and audit the CLI
        // reads.
        var service = new QuarantineService(new QuarantineStore(QuarantineLayout.Root), new ResponseAudit(QuarantineLayout.AuditPath));
        var taken = service.Quarantine(new QuarantineRequest(file, RuleName: "service test"));
        Assert.True(taken.Succeeded, taken.Detail);
        var id = taken.Entry!.Id;

        var list = await Cli.Run("quarantine", "list");
        Assert.Equal(0, list.Code);
        Assert.Contains(id, list.Out);
        var actions = (await Cli.Run("quarantine", "actions")).Out;
        Assert.True(actions.Contains("sample.txt", StringComparison.OrdinalIgnoreCase), actions);
        var restore = await Cli.Run("quarantine", "restore", id);
        Assert.True(restore.Code == 0, restore.Out);
        Assert.True(File.Exists(file));

        // The file is quarantined again so uninstall-quarantine has something to delete.
        Assert.True(service.Quarantine(new QuarantineRequest(file)).Succeeded);
        Assert.NotEqual("0", (await Cli.Run("uninstall-quarantine", "count")).Out.Trim());
        // delete-all without --yes is refused with exit 2 and deletes nothing.
        Assert.Equal(2, (await Cli.Run("uninstall-quarantine", "delete-all")).Code);
        var delete = await Cli.Run("uninstall-quarantine", "delete-all", "--yes");
        Assert.Equal(0, delete.Code);
        Assert.Contains("permanently deleted", delete.Out);
        Assert.Equal("0", (await Cli.Run("uninstall-quarantine", "count")).Out.Trim());
    }

    [Fact]
    public async Task ProcessSuspendListAndResume()
    {
        using var child = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ping.exe", "-n 30 127.0.0.1")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })!;
        try
        {
            var pid = child.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var suspend = await Cli.Run("process", "suspend", pid);
            Assert.True(suspend.Code == 0, suspend.Out + suspend.Err);
            Assert.Contains($"pid {pid}", (await Cli.Run("process", "list")).Out);
            var resume = await Cli.Run("process", "resume", pid);
            Assert.True(resume.Code == 0, resume.Out + resume.Err);
            Assert.Equal("0", (await Cli.Run("process", "count")).Out.Trim());
        }
        finally
        {
            // The ping is killed in finally so it never outlives the test.
            child.Kill();
        }
    }

    [Fact]
    public async Task CloseWindowsAsksAProgramsWindowsToClose()
    {
        using var notepad = System.Diagnostics.Process.Start("notepad.exe")!;
        try
        {
            // Waits up to 100 × 200 ms = 20 s for notepad's main window to exist.
            for (var i = 0; i < 100 && notepad.MainWindowHandle == 0; i++)
            {
                await Task.Delay(200);
                notepad.Refresh();
            }
            var asked = await Cli.Run("close-windows", notepad.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // An exit code of 1 or more means at least one window was asked to close.
            Assert.True(asked.Code >= 1, asked.Out + asked.Err);
            Assert.True(notepad.WaitForExit(10_000));
        }
        finally
        {
            if (!notepad.HasExited) notepad.Kill();
        }
        // A negative pid gives exit code -1.
        Assert.Equal(-1, (await Cli.Run("close-windows", "-5")).Code);
    }

    [Fact]
    public void EngineConfigurationReadsTheFileAndVariablesAndSavesTheChoice()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("galvalia-config").FullName, "appsettings.json");
        var watched = Path.GetDirectoryName(file)!;
        // The watch directory in the file does not exist and is dropped. "loud" is not a severity
        // name, yet the threshold comes out as High.
        File.WriteAllText(file, """{ "Other": 1, "Engine": { "WatchDirectories": ["C:\\no\\such\\dir"], "ReasoningThreads": 3, "ExplainSeverity": "loud", "AutoSuspend": "high" } }""");
        // The root "C:\" is dropped from the exclusions. "C:\Temp\skip" is kept even though it
        // does not exist.
        var config = EngineConfiguration.Load(file, watched, @"C:\;C:\Temp\skip", NullLogger.Instance);
        Assert.Equal([watched], config.ExistingWatchDirectories(NullLogger.Instance));
        Assert.Equal([@"C:\Temp\skip"], config.UsableScanExclusions(NullLogger.Instance));
        Assert.Equal(3, config.ReasoningThreads);
        // The file sets no context size, so 6144 is the value used without a setting.
        Assert.Equal(6144u, config.ReasoningContextSize);
        Assert.Equal(GalvaLia.Detection.Abstractions.DetectionSeverity.High, config.ExplainThreshold(NullLogger.Instance));
        Assert.Equal(AutoSuspend.HighOnly, config.AutoSuspendSetting(NullLogger.Instance));

        // Saving changes only the AutoSuspend choice. The unrelated "Other" key survives the
        // rewrite.
        EngineConfiguration.SaveAutoSuspend(file, AutoSuspend.CriticalOnly);
        Assert.Equal(AutoSuspend.CriticalOnly, EngineConfiguration.Load(file, null, null, NullLogger.Instance).AutoSuspendSetting(NullLogger.Instance));
        Assert.Contains("\"Other\": 1", File.ReadAllText(file));
        Directory.Delete(watched, true);
    }
}
