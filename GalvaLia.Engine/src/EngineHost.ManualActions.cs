using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using GalvaLia.Detection.Reasoning;
using GalvaLia.Engine.Contract;
using GalvaLia.Reasoning;
using GalvaLia.Reasoning.Schema;
using GalvaLia.Response;

namespace GalvaLia.Engine;

/// <summary>
/// Hosts the detection stack and owns the canonical <see cref="DetectionJournal"/>.
/// </summary>
public sealed partial class EngineHost : IDisposable
{
    /// <summary>
    /// The files <paramref name="pid"/> is seen writing in <paramref name="window"/> that still exist, are
    /// neither the subject itself nor in a protected location, and were created no earlier than the
    /// process started. At most <see cref="TimingCapacity"/> of them.
    /// </summary>
    /// <remarks>
    /// <paramref name="started"/> is the subject's own start; without it the earliest event the window
    /// holds for the pid stands in.
    /// </remarks>
    public static IReadOnlyList<string> WrittenBy(ReasoningWindow window, int? pid, string subjectPath, DateTimeOffset? started)
    {
        if (pid is not { } p) return [];
        // With no start time, either recorded or found in the window, creation times cannot be
        // compared, so nothing is returned.
        DateTimeOffset? since = started ?? StartEventTime(window, p);
        if (since is not { } time) return [];

        IEnumerable<string> candidates = window.Events
            .Where(e => e.Pid == p)
            .Select(e => e.File is { Path.Length: > 0 } f && !string.Equals(f.Op, "delete", StringComparison.OrdinalIgnoreCase)
                ? f.Path
                : e.Sysmon is { Eid: 11 } s && s.Data.TryGetValue("TargetFilename", out string target) ? target : null)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase);

        List<string> written = [];
        foreach (string candidate in candidates)
        {
            try
            {
                // GetFullPath normalises relative and dotted paths before the path is compared to
                // the subject and the protected locations. Invalid paths throw ArgumentException
                // or NotSupportedException, and those candidates are skipped.
                string full = Path.GetFullPath(candidate);
                if (string.Equals(full, subjectPath, StringComparison.OrdinalIgnoreCase)
                    || QuarantineService.IsProtectedLocation(full)
                    || !File.Exists(full)
                    || File.GetCreationTimeUtc(full) < time.UtcDateTime.AddSeconds(-2))
                    continue;
                written.Add(full);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
            // The cap is checked after every candidate, including skipped ones, so at most
            // TimingCapacity files are returned.
            if (written.Count >= TimingCapacity) break;
        }

        return written;
    }

    // ---- Manual response -----------------------------------------------------------------------
    private EngineCommandResult PauseProcess(string detectionId, string caller)
    {
        // With response disabled there is no containment to suspend through, so the request is
        // refused before the record is looked up.
        if (_containment is null) return Refuse("response_disabled", "response is disabled in this engine's configuration.");
        EngineCommandResult? gone = ProcessOf(detectionId, out DetectionRecord? record);
        if (gone is not null) return gone;
        RuleHit? hit = record!.Hits.FirstOrDefault();

        ContainmentResult result = _containment.Suspend(new ContainmentRequest(
            record.SubjectPid!.Value, record.SubjectPath, record.Id,
            hit?.RuleName ?? "", hit?.Author ?? "", record.Severity,
            "paused by " + caller + " from the GUI",
            ResponseActor.Operator, IsDegraded: false, record.SubjectPath));

        // The journal takes the new SuspensionId only on a successful hold, and marks it
        // unreleased so that IsHeldByUs sees it.
        if (result.Outcome == ContainmentOutcome.Suspended)
            Journal.Revise(record.Id, r => r with
            {
                ContainmentOutcome = WireName.For(result.Outcome),
                ContainmentDetail = "paused by " + caller + ": " + result.Detail,
                SuspensionId = result.Entry?.Id ?? r.SuspensionId,
                SuspensionReleased = false,
            });

        return new EngineCommandResult
        {
            Ok = result.Outcome == ContainmentOutcome.Suspended,
            Outcome = result.Outcome == ContainmentOutcome.Suspended ? "paused" : WireName.For(result.Outcome),
            Detail = result.Detail,
        };
    }

    /// <summary>
    /// Asks a process to close itself and writes down what happened.
    /// </summary>
    private EngineCommandResult StopProcess(string detectionId, string caller)
    {
        EngineCommandResult? gone = ProcessOf(detectionId, out DetectionRecord? record);
        if (gone is not null) return gone;
        int pid = record!.SubjectPid!.Value;
        string name = Path.GetFileName(record.SubjectPath);

        // A process containment has frozen must run to answer the question it is on, or the
        // window that would close it is the one waiting to be closed in.
        bool paused = IsHeldByUs(record);
        // A process that is not held by our own suspension is asked to close directly. Resume
        // returning Resumed is the only result that counts as "let run"; any other outcome leaves
        // it frozen, and the method refuses.
        if (paused)
        {
            ContainmentResult resumed = _containment!.Resume(record.SuspensionId);
            if (resumed.Outcome != ContainmentOutcome.Resumed)
                return Refuse("failed", $"{name} ({pid}) is paused and could not be let run to answer: {resumed.Detail}. " +
                    "It is still paused; Force kill ends it without asking.");
        }

        bool closed;
        string detail;
        int? windowsAsked = AskToClose(pid, out string howItFailed);
        if (windowsAsked is null or 0)
        {
            closed = false;
            detail = windowsAsked is null
                ? $"{name} ({pid}) could not be asked to close: {howItFailed}."
                : $"{name} ({pid}) has no window to ask, so it cannot be asked to close. It is still running. " +
                  "Force kill ends it without asking.";
        }
        else
        {
            closed = WaitForExit(pid, record.SubjectPath, record.SubjectStarted, StopGrace);
            detail = closed
                ? $"{name} ({pid}) closed itself after {caller} asked it to ({windowsAsked} window(s) asked)."
                : $"{name} ({pid}) was asked to close ({windowsAsked} window(s)) and is still running after " +
                  $"{StopGrace.TotalSeconds:F0} s. It may be asking a question on screen; Force kill ends it without asking.";
        }

        // A process that was paused before Stop and did not close is paused again.
        string? reheld = null;
        // The subject is paused again only if it was paused before, and only through PauseProcess,
        // so that the journal gets a fresh SuspensionId for the new hold.
        if (paused && !closed)
        {
            reheld = PauseProcess(record.Id, $"{caller} (paused again: it did not close when Stop asked)").Ok
                ? " It was paused again, as it was before Stop."
                : " It could NOT be paused again and is running; Pause or Force kill it.";
            detail += reheld;
        }

        // Outcome and detail change only when the process closed. Otherwise the previous
        // containment record stands, and the re-pause has already revised it.
        Journal.Revise(record.Id, r => r with
        {
            ContainmentOutcome = closed ? "stopped" : r.ContainmentOutcome,
            ContainmentDetail = closed ? "by " + caller + ": " + detail : r.ContainmentDetail,
            SuspensionReleased = closed || r.SuspensionReleased,
        });

        // A null count means nothing was asked. Zero means the process has no window. Both are
        // refusals, but each returns its own code.
        if (windowsAsked is null) return Refuse("failed", detail + (paused ? "" : " Nothing was done."));
        if (windowsAsked == 0) return Refuse("no_window", detail);
        return new EngineCommandResult { Ok = closed, Outcome = closed ? "stopped" : "still_running", Detail = detail };
    }

    /// <summary>
    /// Asks every window of <paramref name="pid"/> to close. A window belongs to the session that
    /// drew it, so this crosses into a helper in that session when the subject is not in ours and
    /// this is the service. Null means nothing was asked, and <paramref name="how"/> says why.
    /// </summary>
    private int? AskToClose(int pid, out string how)
    {
        how = "";
        int? subjectSession = ProcessControl.SessionOf(pid);
        int? ownSession = ProcessControl.SessionOf(Environment.ProcessId);
        if (subjectSession is null) { how = "its session could not be read"; return null; }
        // Within our own session the windows are closed directly. Any other session needs a helper
        // process started there, because a window belongs to the session that drew it.
        if (subjectSession == ownSession) return ProcessControl.CloseWindowsOf(pid);

        string? self = Environment.ProcessPath;
        // Only the service binary can be relaunched as that helper with the close-windows verb.
        // Any other host refuses rather than start something unknown in another session.
        if (string.IsNullOrWhiteSpace(self) || !string.Equals(Path.GetFileName(self), "aegis-service.exe", StringComparison.OrdinalIgnoreCase))
        {
            how = $"it is in session {subjectSession} and this engine is not aegis-service.exe, so it has no helper to send there";
            return null;
        }
        int? windowsAsked = SessionRunner.Run(subjectSession.Value, self,
            $"close-windows {pid.ToString(CultureInfo.InvariantCulture)}", TimeSpan.FromSeconds(10), out string error);
        // A negative exit code from the helper is a failure. Zero or more is the number of windows
        // it asked.
        if (windowsAsked is null or < 0) { how = windowsAsked is null ? error : $"the helper in session {subjectSession} failed (exit {windowsAsked})"; return null; }
        return windowsAsked;
    }

    /// <summary>True once the process is no longer the one the record names, which is an exit either way.</summary>
    private static bool WaitForExit(int pid, string imagePath, DateTimeOffset? started, TimeSpan timeout)
    {
        DateTime until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            // A pid that was reused by a different image or start time also counts as exited. The
            // record's process is gone either way.
            if (!ProcessIdentity.StillIs(pid, imagePath, started, out _)) return true;
            Thread.Sleep(200);
        }
        // There is one last check after the deadline, so an exit during the final sleep still
        // counts as closed.
        return !ProcessIdentity.StillIs(pid, imagePath, started, out _);
    }

    private EngineCommandResult ForceKill(string detectionId, string caller, bool tree)
    {
        EngineCommandResult? gone = ProcessOf(detectionId, out DetectionRecord? record);
        if (gone is not null)
        {
            // A subject that has already exited can have left children running; ending the tree
            // reaches them through the subject's start time.
            if (tree && gone.Outcome == "already_gone" && record?.SubjectStarted is { } handedOverStart)
                return ForceKillStartedBy(record, handedOverStart, caller);
            return gone;
        }
        int pid = record!.SubjectPid!.Value;
        string name = Path.GetFileName(record.SubjectPath);
        var responder = new WindowsProcessResponder();

        // The protection check covers every member before anything is suspended or ended. A single
        // protected member refuses the whole request with nothing touched.
        IReadOnlyList<int> participating = tree ? ProcessControl.TreeOf(pid) : [pid];
        string? why = null;
        foreach (int member in participating)
            if (ProcessIdentity.IsProtectedProcess(member, ProcessIdentity.ImagePath(member), out why))
                return Refuse("refused", $"refused: process {member} in {name}'s tree is not one to end from here ({why}). Nothing was ended.");

        // Suspend everything just sampled, parents included, before terminating any of it.
        string? suspendError = null;
        if (tree)
            foreach (int member in participating)
                responder.Suspend(member, out suspendError);

        List<int> ended = [];
        List<string> failed = [];
        string? stopped = null;
        // Children are terminated in reverse sampling order, from the leaves up, after the whole
        // tree was suspended. A parent that is still running can therefore not start replacements
        // while its children are being ended.
        foreach (int member in participating.Reverse())
            if (responder.Terminate(member, out stopped)) ended.Add(member);
            else failed.Add($"{member}: {stopped}");

        // A containment hold on a subject that was just killed is ended so that it does not
        // outlive the process. This happens whether or not every member was ended.
        if (!string.IsNullOrWhiteSpace(record.SuspensionId)) _containment?.End(record.SuspensionId);
        string sentence = tree
            ? $"ended {name} ({pid}) and {Math.Max(0, ended.Count - (ended.Contains(pid) ? 1 : 0))} process(es) it started, at {caller}'s request."
                + (failed.Count > 0 ? $" Could not end: {string.Join("; ", failed)}." : "")
            : failed.Count == 0
                ? $"ended {name} ({pid}) at {caller}'s request."
                : $"could not end {name} ({pid}): {string.Join("; ", failed)}.";
        Journal.Revise(record.Id, r => r with
        {
            ContainmentOutcome = failed.Count == 0 ? "ended" : r.ContainmentOutcome,
            ContainmentDetail = "by " + caller + ": " + sentence,
            SuspensionReleased = failed.Count == 0 || r.SuspensionReleased,
        });
        return new EngineCommandResult { Ok = failed.Count == 0, Outcome = failed.Count == 0 ? "ended" : "failed", Detail = sentence };
    }

    /// <summary>
    /// Ends what an exited subject started, found through the snapshot by the subject's start. A
    /// child whose parent has exited is no longer below it, so walking down from the freed pid
    /// would not find it.
    /// </summary>
    private EngineCommandResult ForceKillStartedBy(DetectionRecord record, DateTimeOffset started, string caller)
    {
        int pid = record.SubjectPid!.Value;
        string name = Path.GetFileName(record.SubjectPath);
        IReadOnlyList<int> children = ProcessControl.StartedBy(pid, started);
        if (children.Count == 0)
            return Refuse("already_gone", $"{name} ({pid}) has exited and nothing it started is still running. Nothing was ended.");

        string? why = null;
        foreach (int child in children)
            if (ProcessIdentity.IsProtectedProcess(child, ProcessIdentity.ImagePath(child), out why))
                return Refuse("refused", $"refused: process {child}, started by {name}, is not one to end from here ({why}). Nothing was ended.");

        var responder = new WindowsProcessResponder();
        string? suspendError = null;
        foreach (int child in children)
            responder.Suspend(child, out suspendError);
        List<int> ended = [];
        List<string> failed = [];
        string? stopped = null;
        foreach (int child in children.Reverse())
            if (responder.Terminate(child, out stopped)) ended.Add(child);
            else failed.Add($"{child}: {stopped}");

        string sentence = $"ended {ended.Count} process(es) that {name} ({pid}) started before it exited ({string.Join(", ", ended)}), at {caller}'s request." +
            (failed.Count > 0 ? $" Could not end: {string.Join("; ", failed)}." : "");
        return new EngineCommandResult { Ok = failed.Count == 0, Outcome = failed.Count == 0 ? "ended" : "failed", Detail = sentence };
    }

    /// <summary>Resolves an incident to a process that the operating system will confirm is still the one observed.</summary>
    private EngineCommandResult? ProcessOf(string detectionId, out DetectionRecord? record)
    {
        record = Find(detectionId);
        if (record is null) return Refuse("not_found", "no detection with id " + detectionId + " is held.");
        // A start time is required because the pid alone could be reused. Without the path and the
        // start the process cannot be confirmed as the observed one.
        if (record.SubjectPid is not { } pid || string.IsNullOrWhiteSpace(record.SubjectPath) || record.SubjectStarted is null)
            return Refuse("no_target", "this incident names no process that can be confirmed, so nothing was done.");
        if (!ProcessIdentity.StillIs(pid, record.SubjectPath, record.SubjectStarted, out string? lost))
            return Refuse("already_gone", lost!);
        return null;
    }

    /// <summary>
    /// Whether the suspension this record made is still in place.
    /// </summary>
    private bool IsHeldByUs(DetectionRecord record) =>
        !string.IsNullOrWhiteSpace(record.SuspensionId)
        && !record.SuspensionReleased
        && IncidentFacts.StillSuspended(record.SuspensionId);

    /// <summary>
    /// Deletes the subject's file, and with <paramref name="withWritten"/> the files it is recorded
    /// writing.
    /// </summary>
    private EngineCommandResult DeleteFiles(string detectionId, string caller, bool withWritten, Action<Action> asCaller)
    {
        DetectionRecord? record = Find(detectionId);
        if (record is null) return Refuse("not_found", "no detection with id " + detectionId + " is held.");

        // A quarantined subject is deleted through the quarantine that holds it.
        bool quarantined = !string.IsNullOrWhiteSpace(record.QuarantineId) && !record.QuarantineReleased;

        string? subject = record.SubjectPath;
        if (!quarantined)
        {
            if (string.IsNullOrWhiteSpace(subject) || !File.Exists(subject))
                return Refuse("not_found", (string.IsNullOrWhiteSpace(subject) ? "this incident names no file" : subject + " is not there") + ". Nothing was deleted.");
            if (IncidentFacts.FileFloor(subject) is { } floor)
                return Refuse("refused", subject + " is not deleted from here because " + floor + ". Nothing was deleted.");
            // A subject that is still running from its own image is refused, because deleting a
            // running program fails on Windows.
            if (record.SubjectPid is { } running && ProcessIdentity.StillIs(running, subject, record.SubjectStarted, out _))
                return Refuse("running", Path.GetFileName(subject) + " is still running from " + subject +
                    ", and Windows does not delete a running program. Stop or Force kill it first. Nothing was deleted.");
        }

        List<string> deleted = [];
        List<string> failed = [];
        if (withWritten)
            foreach (string path in record.WrittenFiles.Where(p => p.IndexOf(".windows-registry-address-", StringComparison.OrdinalIgnoreCase) < 0))
                if (File.Exists(path)) DeleteOne(path);

        string subjectOutcome;
        if (quarantined)
        {
            EngineCommandResult returned = ReleaseQuarantine(record.QuarantineId, caller, delete: true, asCaller);
            subjectOutcome = returned.Ok
                ? "the quarantined copy of " + subject + " was deleted"
                : "the quarantined copy of " + subject + " was NOT deleted: " + returned.Detail;
            if (!returned.Ok) failed.Add(subject!);
        }
        else
        {
            DeleteOne(subject!);
            // Success is read from the deleted list, since DeleteOne records failures instead of
            // throwing.
            subjectOutcome = deleted.Contains(subject!, StringComparer.OrdinalIgnoreCase)
                ? subject + " was deleted"
                : subject + " was NOT deleted";
        }

        List<string> written = deleted.Where(p => !string.Equals(p, subject, StringComparison.OrdinalIgnoreCase)).ToList();
        string detail = subjectOutcome + " by " + caller + (withWritten
            ? "; " + (written.Count == 0 ? "no file it wrote was left to delete" : "and the files it wrote: " + string.Join(", ", written))
            : "") + (failed.Count > 0 ? ". Not deleted: " + string.Join("; ", failed) + "." : ".");

        // The detection is only closed when every file it names is gone.
        if (failed.Count == 0)
            Journal.Revise(record.Id, r => r with
            {
                Dismissed = r.Dismissed || failed.Count == 0,
                ContainmentDetail = r.ContainmentDetail + " Artefacts: " + detail,
            });

        return new EngineCommandResult
        {
            Ok = failed.Count == 0,
            Outcome = failed.Count == 0 ? "deleted" : "failed",
            Detail = detail,
        };

        void DeleteOne(string path)
        {
            if (!File.Exists(path)) { failed.Add(path + " is not there"); return; }
            if (IncidentFacts.FileFloor(path) is { } held)
            {
                failed.Add(path + " is protected because " + held);
                return;
            }
            string? unreachable = null;
            Action remove = () =>
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    unreachable = path + ": " + e.Message;
                }
            };
            // When a caller context is supplied, the delete runs under the caller's identity, so
            // file permissions are those of the operator, not this engine.
            if (asCaller is not null) asCaller(remove);
            else remove();
            // A delete that threw nothing but left the file in place still counts as a failure.
            bool gone = unreachable is null && !File.Exists(path);
            if (!gone)
            {
                failed.Add(unreachable ?? path + " could not be opened for deletion by this engine");
                return;
            }
            deleted.Add(path);
        }
    }

    public event Action<ScanLive>? ScanChanged;

    /// <summary>
    /// The on-demand scan's live state. Read under the same gate the walk writes under, so a client
    /// attaching mid-scan gets the walk that is running and not the previous one's numbers.
    /// </summary>
    public ScanLive ScanSnapshot()
    {
        using (_scanStateGate.EnterScope())
        {
            RunningScan? running = _runningScan;
            // While a walk runs, its live numbers are laid over the last result. That way the
            // previous answer (Last, LastPath) stays visible under the progress.
            return running is not null ? Describe(running, _lastScan) : _lastScan;
        }
    }

    private static ScanLive Describe(RunningScan run, ScanLive last)
    {
        var p = run.Progress;
        double? fraction = p.Fraction();
        return last with
        {
            State = run.CancelledBy is not null || run.Abandoned != 0 ? "cancelling"
                : !p.ListingStarted ? "starting"
                : p.Total < 0 ? "listing"
                : "scanning",
            Path = run.Path,
            Quick = run.Quick,
            Caller = run.Caller,
            StartedAt = run.StartedAt,
            Listed = p.Listed,
            Total = p.Total,
            Done = p.Done,
            Hits = p.Hits,
            Current = p.Current,
            Fraction = fraction,
            SecondsLeft = FolderScanProgress.SecondsLeft(fraction, p.ScanningSeconds),
        };
    }

    /// <summary>
    /// Records the walk about to start and starts the ticker that broadcasts its progress. Its token
    /// is linked to the command's, so the walk ends when the connection that asked for it does.
    /// </summary>
    private RunningScan BeginScan(string path, bool quick, string caller, CancellationToken commandToken)
    {
        var run = new RunningScan
        {
            Path = path, Quick = quick, Caller = caller,
            StartedAt = DateTimeOffset.Now,
            Cancel = CancellationTokenSource.CreateLinkedTokenSource(commandToken),
        };
        // The run is published under the gate before the timer exists. Its first tick fires at
        // once (due time zero), and it must find the run already current.
        lock (_scanStateGate) _runningScan = run;
        run.Ticker = new Timer(_ => TickScan(run), null, TimeSpan.Zero, ScanTick);
        return run;
    }

    /// <summary>
    /// Pushes the walk's own numbers at the subscribers and, at most once per
    /// <see cref="ScanHeartbeat"/>, says in its own log that it is still there. Nothing here does
    /// I/O beyond the log line's own buffered write.
    /// </summary>
    private void TickScan(RunningScan run)
    {
        ScanLive snapshot;
        lock (_scanStateGate)
        {
            // A tick from a timer whose walk has already ended, or been replaced, is dropped. This
            // stops it from broadcasting stale numbers over the new walk or over the idle state.
            if (!ReferenceEquals(_runningScan, run)) return;
            snapshot = Describe(run, _lastScan);
        }
        // The heartbeat timestamp is read and written with Interlocked because timer callbacks can
        // overlap on thread-pool threads. Two ticks racing here may both log once. That only costs
        // a duplicate line.
        if (Stopwatch.GetElapsedTime(Interlocked.Read(ref run.Heartbeat)) >= ScanHeartbeat)
        {
            Interlocked.Exchange(ref run.Heartbeat, Stopwatch.GetTimestamp());
            _logger.LogInformation(
                "On-demand scan of {Path} still running after {Minutes:F0} min: {Done} of {Total} file(s) done, {Hits} hit(s), now at {Current}.",
                run.Path, (DateTimeOffset.Now - run.StartedAt).TotalMinutes,
                snapshot.Done, snapshot.Total < 0 ? $"(listing, {snapshot.Listed} so far)" : snapshot.Total.ToString(System.Globalization.CultureInfo.InvariantCulture),
                snapshot.Hits, snapshot.Current);
        }
        ScanChanged?.Invoke(snapshot);
    }

    /// <summary>
    /// Records what the walk found as the most recent scan, clears the running one and broadcasts
    /// the idle state.
    /// </summary>
    private void EndScan(RunningScan run, EngineCommandResult result)
    {
        // The ticker is disposed before the final state is written. A tick that is already running
        // still finds that _runningScan is no longer this run, and returns without broadcasting
        // over the idle state.
        run.Ticker?.Dispose();
        ScanLive final;
        lock (_scanStateGate)
        {
            _lastScan = new ScanLive
            {
                State = "idle", Path = run.Path, Quick = run.Quick, Caller = run.Caller,
                StartedAt = run.StartedAt,
                Listed = run.Progress.Listed,
                Total = run.Progress.Total, Done = run.Progress.Done, Hits = run.Progress.Hits,
                Fraction = run.Progress.Fraction(),
                Last = result,
                LastPath = run.Path, LastFinishedAt = DateTimeOffset.Now,
            };
            // The run is cleared only if it is still the current one, so a newer walk that
            // BeginScan has already installed is left in place.
            if (ReferenceEquals(_runningScan, run)) _runningScan = null;
            final = _lastScan;
        }
        // The token source is disposed outside the gate and after the run has been detached, so
        // nothing still reading _runningScan reaches a disposed source.
        run.Cancel.Dispose();
        ScanChanged?.Invoke(final);
    }

    /// <summary>
    /// Removes a file the operator declared safe from the most recent scan's answer, both its
    /// findings and its unexamined entry, and broadcasts the changed answer.
    /// </summary>
    private bool ForgetInLastScan(string path, string caller)
    {
        ScanLive final;
        lock (_scanStateGate)
        {
            EngineCommandResult? last = _lastScan.Last;
            // The gate is held across the read and the replace, so a concurrent EndScan cannot
            // overwrite the result being edited.
            if (last is null || WithoutFile(last, path, caller) is not { } updated) return false;
            _lastScan = _lastScan with { Last = updated };
            RunningScan? running = _runningScan;
            final = running is not null ? Describe(running, _lastScan) : _lastScan;
        }
        ScanChanged?.Invoke(final);
        return true;
    }

    /// <summary>
    /// What <see cref="ForgetInLastScan"/> keeps, in a form that can be tested without the gate or
    /// the wire around it. Null when nothing it tracks names <paramref name="path"/>.
    /// </summary>
    public static EngineCommandResult? WithoutFile(EngineCommandResult last, string path, string caller)
    {
        ArgumentNullException.ThrowIfNull(last);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Both lists, or a component that was unreadable reads as clean on the next render.
        var unexamined = last.UnexaminedFiles.Where(u => !SamePath(u.Path, path)).ToList();
        var findings = last.Findings.Where(f => !SamePath(f.Path, path)).ToList();
        bool unexaminedDropped = unexamined.Count < last.UnexaminedFiles.Count;
        int detectionsDropped = last.Findings.Count - findings.Count;
        // Null tells the caller that nothing changed, so it neither replaces the last result nor
        // broadcasts.
        if (!unexaminedDropped && detectionsDropped == 0) return null;

        var updated = last with
        {
            UnexaminedFiles = unexamined,
            Unexamined = Math.Max(0, last.Unexamined - (last.UnexaminedFiles.Count - unexamined.Count)),
            UnexaminedFileCount = unexaminedDropped ? Math.Max(0, last.UnexaminedFileCount - 1) : last.UnexaminedFileCount,
            Findings = findings,
            Detections = Math.Max(0, last.Detections - detectionsDropped),
            Detail = last.Detail + $" Since then {caller} declared {path} safe" + (detectionsDropped > 0
                ? $", and its {detectionsDropped} detection(s) were reversed and removed."
                : "."),
        };
        // Only a result that was "found", "clean", or "incomplete" because of unexamined files
        // gets its outcome recomputed. Any other outcome, such as a cancelled or failed walk,
        // keeps its own word, because removing one file does not change why that walk ended.
        // Example: incomplete, with 1 unexamined file, which is now forgotten, and 2 detections
        // left, becomes "found".
        if (last.Outcome is "found" or "clean" || (last.Outcome == "incomplete" && last.Unexamined > 0))
            updated = updated with { Outcome = updated.Unexamined > 0 ? "incomplete" : updated.Detections > 0 ? "found" : "clean" };
        return updated;
    }

    /// <summary>
    /// Replaces <paramref name="path"/>'s part of the most recent scan's answer with a rescan of it
    /// and broadcasts the result.
    /// </summary>
    private void ResolveInLastScan(string path, EngineCommandResult rescan, string without, string caller)
    {
        ScanLive final;
        lock (_scanStateGate)
        {
            EngineCommandResult? last = _lastScan.Last;
            if (last is null || Rescanned(last, path, rescan, without, caller) is not { } updated) return;
            _lastScan = _lastScan with { Last = updated };
            RunningScan? running = _runningScan;
            final = running is not null ? Describe(running, _lastScan) : _lastScan;
        }
        ScanChanged?.Invoke(final);
    }
}
