/*
 * Exercises ProcessContainmentService and ProcessControl against real cmd.exe and notepad
 * processes. Counter starts a cmd.exe that keeps appending numbers to a file, and Grows tells
 * running from suspended by whether that file gets longer within a second. Each test has its own
 * temp directory holding the audit log and the suspension register path, and every started process
 * is recorded so Dispose kills it before deleting the directory.
 */
using System.Diagnostics;
using GalvaLia.Response;
using Xunit;

namespace GalvaLia.Tests.Response;

public sealed class ContainmentTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "galvalia-c-" + Guid.NewGuid().ToString("N"));
    private readonly ResponseAudit _audit;
    /// <summary>
    /// Every process a test starts; Dispose kills each one so suspended or looping processes do not
    /// outlive the test.
    /// </summary>
    private readonly List<Process> _started = [];

    public ContainmentTests()
    {
        Directory.CreateDirectory(_dir);
        _audit = new ResponseAudit(Path.Combine(_dir, "response.jsonl"));
    }

    /// <summary>
    /// Only a path; nothing here creates the file, so the refusal test can check that the service
    /// never wrote it.
    /// </summary>
    private string Register => Path.Combine(_dir, "suspended.jsonl");

    public void Dispose()
    {
        // Each kill runs on its own, and errors of these two types are ignored so one failing
        // process does not stop the rest of the cleanup.
        foreach (var p in _started)
            try { p.Kill(); p.WaitForExit(5000); } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>A cmd.exe that appends a counter to a file for as long as it runs.</summary>
    private (Process Process, string Output) Counter()
    {
        var output = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".txt");
        // Counts up to 100,000,000, appending each number to the output file, which keeps the file
        // growing for longer than any test runs.
        var process = Process.Start(new ProcessStartInfo("cmd.exe", $"/c for /L %i in (1,1,100000000) do @echo %i>>\"{output}\"")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
        })!;
        _started.Add(process);
        // A cold Wine prefix can take more than the second Grows allows to start cmd.exe.
        for (var waited = 0; !File.Exists(output) && waited < 15_000; waited += 50) Thread.Sleep(50);
        Assert.True(Grows(output), "the counter never started");
        return (process, output);
    }

    /// <summary>Whether the file grows within a second.</summary>
    private static bool Grows(string path)
    {
        // A file that does not exist counts as length 0, so a missing file never counts as growth.
        long Length() => File.Exists(path) ? new FileInfo(path).Length : 0;
        var before = Length();
        // Twenty checks, 50 ms apart; the first length above the starting one returns true.
        for (var waited = 0; waited < 1000; waited += 50)
        {
            Thread.Sleep(50);
            if (Length() > before) return true;
        }
        return false;
    }

    private static ContainmentRequest Request(Process process)
    {
        // The image path is read from the live process and passed to the request in both image
        // positions.
        var image = ProcessIdentity.ImagePath(process.Id)!;
        return new ContainmentRequest(process.Id, image, "det-1", "Rule", "Author", "high", "test", ResponseActor.Operator, false, image);
    }

    [Fact]
    public void SuspendStopsItResumeRestartsItEndEndsIt()
    {
        var (process, output) = Counter();
        var service = new ProcessContainmentService(Register, _audit);

        var suspended = service.Suspend(Request(process));
        Assert.Equal(ContainmentOutcome.Suspended, suspended.Outcome);
        Thread.Sleep(200);
        Assert.False(Grows(output), "still running while suspended");
        Assert.Equal(1, service.StillHeld());

        // Resume takes the entry id here; the survival test passes the process id as a string, and
        // both resolve to the same suspension.
        var resumed = service.Resume(suspended.Entry!.Id);
        Assert.Equal(ContainmentOutcome.Resumed, resumed.Outcome);
        Assert.True(Grows(output), "not running after resume");
        Assert.Empty(service.Active());

        var again = service.Suspend(Request(process));
        var ended = service.End(again.Entry!.Id);
        Assert.Equal(ContainmentOutcome.Ended, ended.Outcome);
        Assert.True(process.WaitForExit(5000));
        Assert.Equal("end", service.Releases()[again.Entry.Id].Action);
        // Recent lists the newest entry first, so reversing it gives the order in which the
        // actions happened.
        Assert.Equal(["suspend", "resume", "suspend", "end"], _audit.Recent().Reverse().Select(r => r.Action));
    }

    [Fact]
    public void SuspensionSurvivesANewService()
    {
        var (process, output) = Counter();
        var first = new ProcessContainmentService(Register, _audit).Suspend(Request(process));

        // A second service over the same register path picks up the suspension the first one
        // wrote.
        var restarted = new ProcessContainmentService(Register, _audit);

        var held = Assert.Single(restarted.Active());
        Assert.Equal(first.Entry!.Id, held.Id);
        Assert.Equal("suspended", ProcessContainmentService.ProcessState(held));
        Assert.False(Grows(output));
        Assert.Equal(ContainmentOutcome.Resumed, restarted.Resume(process.Id.ToString()).Outcome);
        Assert.True(Grows(output));
    }

    [Fact]
    public void ActOnStillHeldClosesWhatHasGone()
    {
        var (live, _) = Counter();
        var (gone, _) = Counter();
        var service = new ProcessContainmentService(Register, _audit);
        service.Suspend(Request(live));
        service.Suspend(Request(gone));
        gone.Kill();
        Assert.True(gone.WaitForExit(5000));

        // The live process is ended, while the one that already exited is only closed in the
        // register and does not appear among the acted entries.
        var report = service.ActOnStillHeld(end: true);

        var acted = Assert.Single(report.Acted);
        Assert.Equal(live.Id, acted.Entry.ProcessId);
        Assert.Equal(ContainmentOutcome.Ended, acted.Result.Outcome);
        Assert.Equal(1, report.ClosedGone);
        Assert.Empty(service.Active());
    }

    [Fact]
    public void OwnProcessIsNeverSuspended()
    {
        var self = Process.GetCurrentProcess();
        var image = ProcessIdentity.ImagePath(self.Id)!;
        var result = new ProcessContainmentService(Register, _audit).Suspend(
            new ContainmentRequest(self.Id, image, "det-1", "Rule", "Author", "critical", "test", ResponseActor.Product, false, image));

        Assert.Equal(ContainmentOutcome.Refused, result.Outcome);
        // The refusal happens before anything is written, so the register file is never created.
        Assert.False(File.Exists(Register));
    }

    [Fact]
    public void CloseWindowsAsksAWindowedProgramToClose()
    {
        var notepad = Process.Start(new ProcessStartInfo("notepad.exe") { UseShellExecute = false })!;
        _started.Add(notepad);
        var asked = 0;
        // CloseWindowsOf returns 0 until notepad has a window; this retries every 100 ms for up to
        // 10 s.
        for (var waited = 0; asked == 0 && waited < 10000; waited += 100)
        {
            Thread.Sleep(100);
            asked = ProcessControl.CloseWindowsOf(notepad.Id);
        }

        Assert.True(asked > 0, "notepad showed no window");
        Assert.True(notepad.WaitForExit(10000), "notepad did not close when asked");
    }
}
