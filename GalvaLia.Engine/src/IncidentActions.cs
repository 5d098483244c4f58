using GalvaLia.Engine.Contract;

namespace GalvaLia.Engine;

/// <summary>
/// What the operator may do about one incident, and a note about its process.
/// </summary>
public sealed record IncidentDisplay(
    IReadOnlyList<OfferedAction> Actions,
    string ProcessNote);

/// <summary>
/// The actions offered along with an incident, and a sentence about whether the process the
/// incident is about is still running.
/// </summary>
/// <remarks>
/// The same offer is made wherever an incident is shown; each screen decides how it asks for
/// and enables each action.
/// </remarks>
public static class IncidentActions
{
    /// <summary>The actions one incident may take.</summary>
    /// <remarks>
    /// The file-based delete actions name only written files that still exist AND are not
    /// floor-protected, so the offer never promises a delete the service will refuse;
    /// "resume" is only offered when a containment is actually held.
    /// </remarks>
    public static IReadOnlyList<OfferedAction> For(
        DetectionRecord record,
        IIncidentFacts facts,
        EngineAbilities can)
        => Decide(record, facts, can, null).Actions;

    /// <summary>
    /// What the operator may do about one incident, and a sentence about whether the process
    /// the incident is about is still running and, if it has exited, what became of it.
    /// <see cref="For"/> is this call's first half.
    /// </summary>
    /// <param name="goneSeenAt">
    /// When the process was last seen running, if known. Lets the note about an exited process
    /// say when it was seen. Null when there is no such moment on record.
    /// </param>
    public static IncidentDisplay Decide(
        DetectionRecord record,
        IIncidentFacts facts,
        EngineAbilities can,
        DateTimeOffset? goneSeenAt)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(can);

        var actions = new List<OfferedAction>();
        var subject = record.SubjectPath;
        var subjectName = string.IsNullOrWhiteSpace(subject)
            ? ""
            : System.IO.Path.GetFileName(subject);

        var quarantined = !string.IsNullOrWhiteSpace(record.QuarantineId)
                          && !record.QuarantineReleased;

        // Only the written files this machine still holds and may act on.
        var writtenExisting = record.WrittenFiles
            .Where(f => facts.FileExists(f) && facts.FileFloor(f) is null)
            .ToList();

        // The process is only read when the incident names one with a recorded start time;
        // otherwise it is treated as gone.
        var namesProcess = record.SubjectPid is not null && !string.IsNullOrWhiteSpace(subject);
        // A pid alone is not enough: without a start time a recycled number could point at an
        // unrelated program, so the process is never queried and the incident takes the branch
        // below that offers no process action.
        ProcessFact fact = namesProcess && record.SubjectStarted is not null
            ? facts.Process(record.SubjectPid!.Value, subject, record.SubjectStarted)
            : ProcessFact.Gone;
        // Protected counts as running here, so a file still in use by a protected process is not
        // offered a working delete.
        var running = fact != ProcessFact.Gone;
        var pidLabel = $"{subjectName} (process {record.SubjectPid})";
        var process = "";

        if (quarantined && can.Quarantine)
        {
            actions.Add(new OfferedAction("restore", "Restore",
                $"Put {subjectName} back where it was, {subject}, exactly as it was taken. " +
                "Restored, it is not quarantined again unless it changes.",
                Enabled: true));
            actions.Add(new OfferedAction("delete", "Delete permanently",
                $"Delete the quarantined copy of {subject} for good. " +
                "It cannot be restored afterwards.",
                Enabled: true));
            if (writtenExisting.Count > 0)
            {
                // Restoring puts the file back; it does not unwrite anything. This is the way
                // to remove it together with what it made.
                actions.Add(new OfferedAction("delete_file_and_written", "Delete with the files it wrote",
                    $"Delete the quarantined copy of {subject} for good, and the " +
                    $"{Files(writtenExisting.Count)} it wrote: {string.Join(", ", writtenExisting)}.",
                    Enabled: true));
            }
        }
        else if (!quarantined && !string.IsNullOrWhiteSpace(subject)
                 && facts.FileExists(subject) && facts.FileFloor(subject) is null)
        {
            if (can.Quarantine)
            {
                actions.Add(new OfferedAction("quarantine", "Quarantine",
                    "Move " + subject + " into GalvaLia's quarantine folder, where it cannot run. " +
                    "Restore puts it back in the same place.",
                    Enabled: true));
            }
            var running_note = running
                ? " Not now: " + subjectName + " is still running from this file, and Windows does not delete a " +
                  "running program. Stop or Force kill it first."
                : "";
            actions.Add(new OfferedAction("delete_file", "Delete",
                "Delete " + subject + " for good. It is not kept anywhere and cannot be restored." + running_note,
                Enabled: !running));
            if (writtenExisting.Count > 0)
            {
                // One action for both, the same shape as the quarantined offer above.
                actions.Add(new OfferedAction("delete_file_and_written", "Delete with the files it wrote",
                    $"Delete {subject} for good, and the {Files(writtenExisting.Count)} it wrote: " +
                    $"{string.Join(", ", writtenExisting)}.{running_note}",
                    Enabled: !running));
            }
        }

        // Only a confirmed Running process gets pause, stop and kill; Protected falls through to a
        // note with no actions.
        if (fact == ProcessFact.Running)
        {
            // The containment must be held on three counts: not released on the record, still
            // listed by the containment service, and still on the same process, so a stale
            // suspension id never enables Resume.
            var containmentHeld = can.Contain
                && !string.IsNullOrWhiteSpace(record.SuspensionId)
                && !record.SuspensionReleased
                && facts.StillSuspended(record.SuspensionId!);
            process = containmentHeld
                ? pidLabel + " is paused by " + PausedBy(record) + ". It stays frozen until Resume, Stop or Force kill."
                : pidLabel + " is running.";
            if (can.Contain)
            {
                actions.Add(new OfferedAction("pause", "Pause",
                    containmentHeld
                        ? pidLabel + " is already paused by GalvaLia."
                        : "Freeze " + pidLabel + " where it is. Nothing is lost: Resume lets it carry on from the " +
                          "same point.",
                    Enabled: !containmentHeld));
                actions.Add(new OfferedAction("resume", "Resume",
                    containmentHeld
                        ? "Let " + pidLabel + " carry on from where it was paused."
                        : pidLabel + " is not paused, so there is nothing to resume.",
                    Enabled: containmentHeld));
            }
            actions.Add(new OfferedAction("stop", "Stop",
                containmentHeld
                    ? "Ask " + pidLabel + " to close itself, so it can save and tidy up. It is paused, so Stop " +
                      "lets it run for at most " + StopGraceSeconds + " s to answer, and pauses it again " +
                      "if it has not closed by then. A program with no window cannot be asked; the result " +
                      "will say so."
                    : "Ask " + pidLabel + " to close itself, as clicking its close button would, so it can " +
                      "save and tidy up. A program with no window cannot be asked; the result will say so.",
                Enabled: true));
            actions.Add(new OfferedAction("force_kill", "Force kill",
                "End " + pidLabel + " at once, without asking. Unsaved work in it is lost. The processes it " +
                "started keep running.",
                Enabled: true));
            actions.Add(new OfferedAction("force_kill_tree", "Force kill process tree",
                "End " + pidLabel + " at once and every process it started, and theirs, without asking. " +
                "Each is frozen first so none can start another.",
                Enabled: true));
        }
        else if (namesProcess && record.SubjectStarted is null)
        {
            // Without a start time the number cannot be tied to this program, so nothing is
            // offered against it.
            process = pidLabel + ": GalvaLia could not read when it started, so it cannot confirm that a " +
                      "process with that number is still the same program. No process action is offered.";
        }
        else if (fact == ProcessFact.Protected)
        {
            process = pidLabel + " is a process Windows needs. GalvaLia does not pause or end it.";
        }
        else if (namesProcess)
        {
            // Exited, or its number now belongs to another program. What it started may still
            // be running, and then that is what the note names and the offer ends.
            var when = goneSeenAt is { } seen ? $" (seen at {seen.ToLocalTime():HH:mm:ss})" : "";
            var outcome = HowItEnded(record);
            // SubjectStarted is non-null here, because a null start time was caught by the earlier
            // branch whenever the incident names a process.
            var started = facts.StartedBy(record.SubjectPid!.Value, record.SubjectStarted!.Value);
            if (started.Count > 0)
            {
                var listed = string.Join(", ", started.Select(p => $"{p.Name} ({p.ProcessId})"));
                process = $"{pidLabel} has exited{when}.{outcome} What it started is still running: {listed}.";
                actions.Add(new OfferedAction("force_kill_tree", "Force kill what it started",
                    $"{subjectName} has exited, but {Processes(started.Count)} it started {(started.Count == 1 ? "is" : "are")} " +
                    $"still running: {listed}. End them at once, and every process they started, without asking. " +
                    "Each is frozen first so none can start another.",
                    Enabled: true));
            }
            else
            {
                process = $"{pidLabel} has exited{when}, so there is nothing to pause or end.{outcome}";
            }
        }

        // The Id prefix and the detector check both exclude file detections; either alone keeps
        // Explain off a scan-only incident.
        var explainable = can.Explain
                          && record.State is ExplanationState.Pending
                                          or ExplanationState.NotEscalated
                                          or ExplanationState.Failed
                                          or ExplanationState.Dropped
                          && !record.Id.StartsWith("file-", StringComparison.Ordinal)
                          && !IsFileDetection(record);
        if (explainable)
        {
            // A request, not a result: the model's explanation arrives later, on its own.
            actions.Add(new OfferedAction("explain", "Explain now",
                "Ask the models to explain this incident now, ahead of the queue. It changes nothing " +
                "on the machine.",
                Enabled: true));
        }

        // Declare needs a subject path, because it acts on every incident about that file.
        if (can.Declare && !string.IsNullOrWhiteSpace(subject))
        {
            // A rule detection is offered declaration only while there is something to undo:
            // a file that can still be quarantined, or a quarantine still held.
            if (IsFileDetection(record) || RuleIncidentMayGo(record, subject, facts))
            {
                actions.Add(new OfferedAction("declare_safe", "Declare Safe",
                    "Only if you are certain " + subjectName + " is safe. GalvaLia undoes what it did on " +
                    "its own -- puts the file back if it quarantined it, resumes a process it paused -- and " +
                    "removes every incident about this file from every page, record and log, as if it " +
                    "never happened. The file does not have to be readable.",
                    Enabled: true));
            }
        }

        if (!record.Dismissed)
        {
            actions.Add(new OfferedAction("dismiss", "Dismiss",
                "Take this incident off the active list. Nothing on the machine changes and the record is kept.",
                Enabled: true));
        }

        return new IncidentDisplay(actions, process);
    }

    /// <summary>
    /// The grace Stop gives a paused process, taken from <see cref="EngineHost"/> rather than
    /// restated here.
    /// </summary>
    private static int StopGraceSeconds
        => (int)EngineHost.StopGrace.TotalSeconds;

    /// <summary>
    /// Who is holding the containment: a named operator, or GalvaLia's own response to a
    /// detection.
    /// </summary>
    private static string PausedBy(DetectionRecord record)
    {
        var detail = record.ContainmentDetail ?? "";
        if (detail.StartsWith("paused by ", StringComparison.Ordinal))
        {
            // The operator name is the text between "paused by " and the first colon, so "paused
            // by ana: manual" gives "ana"; with no colon, or one straight after the prefix, the
            // name falls back to "an operator".
            var colon = detail.IndexOf(':', StringComparison.Ordinal);
            return colon > "paused by ".Length
                ? detail["paused by ".Length..colon]
                : "an operator";
        }
        // Without an operator prefix, the pause is put down to GalvaLia, naming the deciding
        // detection when one is recorded.
        var decider = ResponseSummary.DecidedBy(record);
        return string.IsNullOrEmpty(decider)
            ? "GalvaLia"
            : "GalvaLia's response to " + decider;
    }

    /// <summary>
    /// What became of the program, as recorded by its containment outcome. Empty when nothing
    /// is on record.
    /// </summary>
    private static string HowItEnded(DetectionRecord record)
    {
        var stillHeld = !string.IsNullOrWhiteSpace(record.SuspensionId)
                        && !record.SuspensionReleased;
        // Underscores are dropped and case is folded, so "Ended", "ENDED" and "en_ded" all match
        // "ended".
        return (record.ContainmentOutcome ?? "").Replace("_", "", StringComparison.Ordinal).ToLowerInvariant() switch
        {
            "ended" => " It was ended from this incident.",
            "stopped" => " It closed itself when asked from this incident.",
            "resumed" => " GalvaLia had paused it; it was resumed and later exited.",
            _ => stillHeld ? " GalvaLia had paused it; it was ended outside GalvaLia, not with these buttons." : "",
        };
    }

    private static string Processes(int n) => n == 1 ? "1 process" : $"{n} processes";

    /// <summary>
    /// The files involved in this incident: the subject first, then what it wrote, in order,
    /// without repetition.
    /// </summary>
    public static IReadOnlyList<string> InvolvedFiles(DetectionRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The subject comes first so it survives Distinct when a written file repeats it in
        // different case; blank paths are dropped, so a record with no subject yields only its
        // written files.
        return new[] { record.SubjectPath }
            .Concat(record.WrittenFiles)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string Files(int n) => n == 1 ? "file" : $"{n} files";

    /// <summary>
    /// A rule detection whose declaration could still do something: a file still there that
    /// may be acted on, or, when it is gone, a quarantine still held. Without one of these the
    /// action is not offered at all.
    /// </summary>
    private static bool RuleIncidentMayGo(DetectionRecord record, string path, IIncidentFacts facts)
        => facts.FileExists(path) ? facts.FileFloor(path) is null : record.QuarantineId.Length > 0 && !record.QuarantineReleased;

    /// <summary>
    /// Whether this detection came only from scanning a file (ClamAV or YARA) rather than
    /// observing what a process did. "Explain now" is not offered on those.
    /// </summary>
    private static bool IsFileDetection(DetectionRecord record)
        => record.Hits.Count > 0
           && record.Hits.All(h =>
               h.Detector.Equals("clamav", StringComparison.OrdinalIgnoreCase)
               || h.Detector.Equals("yara", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The incident facts read from this machine: the file system, file signatures, and the
/// process and containment services.
/// </summary>
public sealed class MachineIncidentFacts : IIncidentFacts
{
    private GalvaLia.Response.ProcessContainmentService? _containment;

    // Cleared outright when it would grow past its bound, rather than grown without one.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (long Length, long Ticks, string? Floor)> _floor = new(StringComparer.OrdinalIgnoreCase);

    public MachineIncidentFacts(GalvaLia.Response.ProcessContainmentService? containment)
    { _containment = containment; }
    public bool FileExists(string path) => System.IO.File.Exists(path);

    public string? FileFloor(string path)
    {
        // Protected system folders are refused before any disk access or signature check.
        if (GalvaLia.Response.QuarantineService.IsProtectedLocation(path)) return "it lives in a protected system folder";

        // A signed file is not moved. One verification per file version (length and write
        // time), not one per offer, because an Authenticode check is expensive.
        System.IO.FileInfo info;
        long ticks;
        // A file that vanished between the existence check and here has no floor, so null is
        // returned rather than a refusal.
        try { info = new System.IO.FileInfo(path); if (!info.Exists) return null; }
        catch (Exception error) when (error is System.IO.IOException
                                             or UnauthorizedAccessException
                                             or ArgumentException
                                             or NotSupportedException)
        { return "it could not be read"; }
        ticks = info.LastWriteTimeUtc.Ticks;
        // The cache key is the path, but an entry is reused only while length and write time both
        // match, so a rewritten file is checked again.
        if (_floor.TryGetValue(path, out var known) && known.Length == info.Length && known.Ticks == ticks)
        { return known.Floor; }
        var floor = GalvaLia.Common.Platform.Authenticode.IsValidlySigned(path) ? "it is a signed file" : null;
        // Clearing the whole cache past 10,000 entries bounds memory at the cost of re-verifying
        // afterwards; a concurrent writer may add between Count and Clear, which only costs a
        // recheck.
        if (_floor.Count > 10_000) _floor.Clear();
        _floor[path] = (info.Length, ticks, floor);
        return floor;
    }

    public ProcessFact Process(int processId, string imagePath, DateTimeOffset? started)
    {
        // Protected pids are checked before identity, so a protected process is reported Protected
        // even if its identity cannot be confirmed.
        if (GalvaLia.Response.ProcessIdentity.IsProtectedPid(processId, out _)) return ProcessFact.Protected;
        // StillIs ties the pid to the image path and start time; a reused pid reads as Gone.
        if (!GalvaLia.Response.ProcessIdentity.StillIs(processId, imagePath, started, out _)) return ProcessFact.Gone;
        return GalvaLia.Response.ProcessIdentity.IsProtectedProcess(processId, imagePath, out _)
            ? ProcessFact.Protected
            : ProcessFact.Running;
    }

    public IReadOnlyList<(int ProcessId, string Name)> StartedBy(int processId, DateTimeOffset started)
        => GalvaLia.Response.ProcessControl.StartedBy(processId, started)
            .Select(p =>
            {
                var path = GalvaLia.Response.ProcessIdentity.ImagePath(p);
                // A child whose image path cannot be read is still listed, under a placeholder
                // name, so it can still be ended.
                return (p, path is { Length: > 0 } ? System.IO.Path.GetFileName(path) : "an unreadable program");
            })
            .ToList();

    public bool StillSuspended(string suspensionId)
        // No containment service means GalvaLia cannot have held one.
        => _containment is not null
           && _containment.Active().Any(e => string.Equals(e.Id, suspensionId, StringComparison.OrdinalIgnoreCase)
                && GalvaLia.Response.ProcessIdentity.StillIs(e.ProcessId, e.ImagePath, e.ProcessStarted, out _));

    public RuleCondemnation? Condemns(string path, IReadOnlyList<RuleHit> hits)
    {
        if (hits.Count == 0) return null;
        // A file engine's signature is about the file's bytes.
        if (hits.All(h => h.Detector.Equals("clamav", StringComparison.OrdinalIgnoreCase)
                          || h.Detector.Equals("yara", StringComparison.OrdinalIgnoreCase)))
            return RuleCondemnation.NamesPath;
        // A behaviour rule is answered by the declaration only for an ordinary file that is still there.
        return FileExists(path) && FileFloor(path) is null ? RuleCondemnation.NamesPath : RuleCondemnation.Behaviour;
    }

}
