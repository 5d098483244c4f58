using GalvaLia.Detection.Llm;
using GalvaLia.Engine.Contract;
using GalvaLia.Response;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Engine;

public sealed partial class EngineHost : IDisposable
{
    private EngineCommandResult DeclareOne(string path, string caller, Action<Action>? asCaller)
    {
        // Assumes the released-files store exists by the time any declaration runs; this method
        // never checks it for null.
        var released = _released!;

        // The incidents recorded against this path.
        var held = Journal.Snapshot()
            .Where(r => NamesFile(r.SubjectPath, path)
                        || r.Hits.Any(h => NamesFile(h.DegradationReason, path))
                        || NamesFile(r.RenderedWindow, path))
            .ToList();

        // For a file, whether nothing floors it; for a path that is gone, whether anything recorded under it is
        // still held in quarantine.
        bool existed = File.Exists(path);
        // Used only when rules are kept: it decides whether log lines that merely name the path
        // may still be erased alongside the kept incidents.
        bool rulesMayGo = existed
            ? IncidentFacts!.FileFloor(path) == null
            : held.Any(r => r.QuarantineId.Length > 0 && !r.QuarantineReleased);

        // Records whose rules condemn only the path itself can go; the rest are kept.
        var forgettable = held.Where(r => IncidentFacts.Condemns(path, r.Hits)
            is null or RuleCondemnation.NamesPath or RuleCondemnation.Unknown).ToList();
        // Records a rule raised against more than the path itself are kept; a non-zero count here
        // also narrows which log lines go and stops the path being broadcast as forgotten.
        int rulesKept = held.Count - forgettable.Count;

        // A threat in quarantine comes back FIRST, to the place it was taken from, because what goes next is
        // the only record of which bytes it was.
        int restored = 0;
        foreach (var quarantineId in forgettable
                     .Where(r => r.QuarantineId.Length > 0 && !r.QuarantineReleased)
                     .Select(r => r.QuarantineId).Distinct(StringComparer.Ordinal))
        {
            var result = ReleaseQuarantine(quarantineId, caller, delete: false, asCaller: asCaller);
            // Stops at the first restore that fails, before anything is erased; quarantine entries
            // already restored in this loop stay restored.
            if (!result.Ok)
                return Refuse("not_restored",
                    $"{path} could not be restored from quarantine ({result.Outcome}: {result.Detail}). " +
                    "Nothing was declared and its incidents are kept.");
            restored++;
        }

        // A paused process is resumed before its record goes: once the record is gone there is nothing left to
        // resume it by. A process that is already gone has nothing to resume and is not refused.
        int resumed = 0;
        var resumeStuck = new List<string>();
        // Includes suspensions already released, unlike the loop below, so the register forgets
        // every suspension these records mention, not only the ones resumed here.
        var suspensions = forgettable.Where(r => r.SuspensionId.Length > 0).Select(r => r.SuspensionId)
                                     .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var suspensionId in forgettable
                     .Where(r => r.SuspensionId.Length > 0 && !r.SuspensionReleased).Select(r => r.SuspensionId)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var result = ResumeProcess(suspensionId, caller);
            // A process that is already gone counts neither as resumed nor as stuck, so it adds no
            // sentence to the reply.
            if (result.Ok) resumed++;
            else if (result.Outcome != "already_gone")
                resumeStuck.Add($"{suspensionId} ({result.Outcome}: {result.Detail})");
        }

        // A file that is there is recorded as released, by its hash when it can be read.
        var present = File.Exists(path);
        // An unreadable file yields a null hash and is recorded with an empty hash, which makes it
        // a declaration by path.
        var hash = present ? ReleasedFiles.HashOf(path) : null;
        if (present)
            released.Add(new ReleasedFile(hash ?? "", path, caller, "", DateTimeOffset.Now, "declared_safe"));

        // Everything recorded about the forgettable incidents goes: the records, their previews, the audit, the
        // suspension register, the restore records and the logs.
        var ids = forgettable.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        var entries = forgettable.SelectMany(r => new[] { r.QuarantineId, r.SuspensionId })
                                  .Where(e => e.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        WithdrawFromReasoning(ids);

        // journalOk false means the in-memory records went but the file could not be rewritten; it
        // is reported as residue below.
        var removed = Journal.Remove(ids, out bool journalOk);
        foreach (var id in ids) _windows?.Delete(id);   // each one's quarantine preview detail
        int auditRemoved = _audit?.Forget(ids, entries) ?? 0;

        // The register is keyed by suspension id, so it gets the suspension set rather than the
        // incident ids.
        int registerRemoved = _containment?.Forget(suspensions) ?? 0;

        int restoreRemoved = released.ForgetRestores(path);

        // Every log line about the forgotten incidents goes too.
        Func<string, bool> logLine = rulesKept == 0
            ? line => ids.Any(line.Contains) || entries.Any(line.Contains) || NamesFile(line, path)
            : line => ids.Any(line.Contains) || entries.Any(line.Contains) || (rulesMayGo && NamesFile(line, path));
        var forgetLog = _options.ForgetLogEntries;
        // Without a log-forget hook nothing is erased from the logs and nothing is reported as
        // failed.
        var logRemoved = forgetLog is not null ? forgetLog(logLine) : LogForgetResult.None;

        bool listName = ForgetInLastScan(path, caller);
        // Views are told even when no incident matched, as long as no rule record is kept, so they
        // can drop the path from their own lists.
        if (ids.Count > 0 || rulesKept == 0)
        {
            // Every connected view is told what was forgotten, so it drops the same records.
            var forgotten = new ForgottenFile
            {
                At = DateTimeOffset.Now,
                Path = rulesKept == 0 ? path : "",
                Ids = [.. ids, .. entries],
            };
            _forgottenFiles?.Add(forgotten);
            Forgot?.Invoke(forgotten);
        }

        // What was NOT rewritten, and named: the record stays on the machine and comes back at the next start,
        // and a caller who was told "It never happened" would be wrong. engine.log has the exception.
        var residue = new List<string>();
        // The stores report failure with a negative count; it is listed here and clamped to zero
        // in the log line.
        if (!journalOk) residue.Add("the detection journal");
        if (auditRemoved < 0) residue.Add("the action audit");
        if (registerRemoved < 0) residue.Add("the suspension register");
        if (restoreRemoved < 0) residue.Add("the restore records");
        residue.AddRange(logRemoved.Failed);

        _logger.LogInformation("{Caller} declared {Path} safe ({How}): {Restored} restored from quarantine, " +
            "{Resumed} resumed, {Removed} incident(s) removed with {Audit} audit, {Register} register and {Logged} log entries{Failed}.",
            caller, path, !present ? "not there, so not declared" : hash is null ? "by path, unreadable" : $"SHA-256 {hash}",
            restored, resumed, removed.Count, Math.Max(0, auditRemoved), Math.Max(0, registerRemoved),
            logRemoved.Removed, residue.Count == 0 ? "" : "; could NOT rewrite " + string.Join(", ", residue));

        // All removals have already been attempted; this refuses only when the path is gone and
        // nothing at all referred to it.
        if (!present && removed.Count == 0 && !listName)
            return Refuse("not_found", $"{path} is not there, and no incident or scan list names it" +
                (rulesKept > 0 ? $" except {rulesKept} a rule raised, which are kept" : "") + ". Nothing was declared.");

        var sentences = new List<string>
        {
            !present
                ? $"{path} is no longer there, so there is nothing to declare: no declaration was recorded."
                : hash is not null
                    ? $"{path} is declared safe, for these bytes (SHA-256 {hash[..16]}...). A quick scan will not " +
                      "read it again, and no engine or rule will act on it, until its bytes change."
                    : $"{path} is declared safe by its path: GalvaLia cannot read it now, so there are no bytes to name. " +
                      "Every scan passes it by while it stays unreadable; once it can be read, it is examined like any other file."
        };
        if (restored > 0) sentences.Add("It was restored from quarantine to where it was.");
        if (resumed > 0)
            sentences.Add(resumed == 1 ? "The process GalvaLia had paused was resumed."
                                       : $"The {resumed} processes GalvaLia had paused were resumed.");
        if (resumeStuck.Count > 0)
            sentences.Add($"Could not resume {string.Join("; ", resumeStuck)}: it stays paused, " +
                          "with its record, until Resume or Force kill.");
        if (removed.Count > 0)
            sentences.Add($"Its {removed.Count} incident(s) were removed from every page, the action audit and the logs, " +
                          $"as if they never happened.{(residue.Count == 0 ? "" : " " + string.Join(", ", residue) + " could not be rewritten, " +
                          "so what is there would come back when the engine restarts; engine.log has why.")}");
        else if (!listName && rulesKept == 0)
            sentences.Add("No incident and no scan list named it.");
        if (rulesKept > 0)
            sentences.Add(existed
                              ? $"{rulesKept} incident(s) where a rule matched what {Path.GetFileName(path)} did are kept: " +
                                "it is a signed or system file, and declaring it safe does not clear what it was made " +
                                "to do. Dismiss takes them off the list."
                              : $"{rulesKept} incident(s) where a rule matched what {Path.GetFileName(path)} did are kept: " +
                                "it is no longer there, so nothing shows it was neither signed nor a system file. " +
                                "Dismiss takes them off the list.");

        return new EngineCommandResult
        {
            Ok = true, Outcome = "declared_safe", Detail = string.Join(" ", sentences),
            AuditNote = !present
                ? $"Incidents removed, file no longer there, nothing declared: {path}."
                : hash is not null ? $"Declared safe: {path}, SHA-256 {hash}." : $"Declared safe by path, unreadable: {path}."
        };
    }

    // Drops the forgotten incidents from the reasoning layer, and remembers them as withdrawn.
    private void WithdrawFromReasoning(IReadOnlySet<string> ids)
    {
        if (ids.Count == 0) return;

        // Bounds the memory of withdrawn ids by clearing the whole set past 10000, so ids
        // forgotten before a clear no longer read as withdrawn.
        if (_withdrawn.Count > 10000) _withdrawn.Clear();
        foreach (var id in ids) _withdrawn[id] = 0;

        int withdrawn = (_triageCore?.Withdraw(ids) ?? 0) + (_core?.Withdraw(ids) ?? 0);

        // One notification per forget that removed something, never one per id.
        if (withdrawn > 0) Raise();
    }

    // Whether an incident was withdrawn by a forget.
    private bool IsWithdrawn(string id) => _withdrawn.ContainsKey(id);

    // Whether two paths name the same file; a path that cannot be resolved names none.
    private static bool SamePathOrFalse(string a, string b)
    {
        // Both paths are resolved to full paths and compared without case, so relative and
        // absolute forms of the same path match.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return false; }
    }

    /// <summary>
    /// Whether an incident's recorded text - its title, an evidence line, a process's command line - NAMES
    /// this file: the whole name, so "C:\temp\setup.exe" does not sweep "C:\temp\setup.exe.config" along.
    /// A name matches where it ends the text, or is followed by a character a path cannot continue with. A dot
    /// right after it counts as punctuation only when the text ends there or a space, a quote, a closing
    /// parenthesis, a comma or a semicolon follows.
    /// </summary>
    public static bool NamesFile(string entry, string path)
    {
        // Every occurrence, not the first: a long title can name the same path more than once, and the first
        // one is sometimes not a name at all.
        int end;
        // Each search restarts just past the previous match. For example, in "C:\a.exe.config and
        // C:\a.exe", the first hit is rejected and the second is accepted.
        for (var i = 0; (i = entry.IndexOf(path, i, StringComparison.OrdinalIgnoreCase)) >= 0; i = end)
        {
            end = i + path.Length;
            // "C:\a.exe." at the end of the text, or before a space, counts as a sentence full
            // stop; "C:\a.exe.bak" is followed by a dot and then a letter, so it is not a match.
            bool punctuatedAtEnd = end < entry.Length && entry[end] == '.'
                && (end + 1 >= entry.Length || char.IsWhiteSpace(entry[end + 1]) || entry[end + 1] is '"' or '\'' or ')' or ',' or ';');
            // Letters, digits, '-', '.', '/', '\\' and '_' would continue the path, so any of them
            // after the match means a longer name.
            if (end >= entry.Length || punctuatedAtEnd
                || !(char.IsLetterOrDigit(entry[end]) || entry[end] is '-' or '.' or '/' or '\\' or '_'))
                return true;
        }
        return false;
    }

    private EngineCommandResult Dismiss(EngineCommand command, string caller)
    {
        // Joins the single id and the list, dropping blanks and exact duplicates; a null
        // DetectionId is filtered out here.
        var ids = new[] { command.DetectionId }
            .Concat(command.DetectionIds ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var at = DateTimeOffset.Now;
        var dismissed = new List<string>();
        var notHeld = new List<string>();

        // Through the journal's queue, so an escalation cannot land between the read and the replace (which
        // would either undo the dismissal or overwrite the explanation it added with the stale record).
        foreach (var id in ids)
        {
            // A null result means the journal no longer holds that id; it is reported as not held
            // instead of failing the whole batch.
            var revised = Journal.Revise(id, r => r with { Dismissed = true, DismissedBy = caller, DismissedAt = at });
            (revised is null ? notHeld : dismissed).Add(id);
        }
        // A refusal comes only when none of the ids were dismissed; a partial batch still
        // succeeds.
        if (dismissed.Count == 0)
            return Refuse("not_found", "no detection with id " + string.Join(", ", ids) + " is held.");

        var records = dismissed.Select(Find).OfType<DetectionRecord>().ToList();
        var engines = records.SelectMany(r => r.Hits).Select(h => h.Detector).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The Count check is needed because All is true on an empty list, which would otherwise
        // label no records as file detections.
        var wholeFile = records.Count > 0 && records.All(IsFileDetection);
        var explanation = wholeFile
            ? FileEngines(engines) + " detections get no dual-LLM explanation: the signature or rule, its author and " +
              "the action taken already say why the file was detected and what was done to it."
            : ExplanationNote(records);
        // The summary and the audit note are only built for a batch; a single dismissal relies on
        // the caller's own audit entry.
        var count = ids.Count > 1
            ? (wholeFile ? $" This was a group file event: {dismissed.Count} file detections, dismissed together." : $" {dismissed.Count} detections, dismissed together.") +
              $" Each one's details are in {_options.JournalPath}, and this dismissal, with every detection id, in " +
              $"{(_audit is not null ? _options.AuditPath + "." : "engine.log (this engine keeps no audit: response is off).")}" +
              (notHeld.Count > 0 ? $" {notHeld.Count} were no longer held, so not dismissed." : "")
            : "";

        return new EngineCommandResult
        {
            Ok = true, Outcome = "dismissed",
            Detail = "The dismissal itself changed nothing on the machine; the record is kept and " + explanation + count,
            AuditNote = ids.Count > 1
                ? "Dismissed: " + string.Join(", ", dismissed) + "." + (notHeld.Count > 0 ? " Not held, so not dismissed: " + string.Join(", ", notHeld) + "." : "")
                : ""
        };
    }

    // What happened to a dismissed detection's explanation, in plain terms for the Detections page's footnote.
    public static string ExplanationNote(IReadOnlyList<DetectionRecord> records)
    {
        // A single record gets a whole sentence; several records are counted per state instead.
        if (records.Count == 1)
            return records[0].State switch
            {
                ExplanationState.Explained       => "its explanation is already on the record.",
                ExplanationState.Pending         => "its explanation still comes.",
                ExplanationState.NotEscalated    => "no explanation is due: it was below the escalation threshold.",
                ExplanationState.Unavailable     => "no explanation will come: no usable model is loaded. The rule verdict stands.",
                ExplanationState.Failed          => "its explanation failed. The rule verdict stands.",
                ExplanationState.Dropped         => "its explanation was dropped from the queue by newer work. The rule verdict stands.",
                // A process suspended as it started: the model had no behaviour to read.
                ExplanationState.NotObserved     => "no explanation will come: its process was suspended as it started, so the " +
                                                    "model had no behaviour to explain. The rule verdict stands.",
                _                                => "its explanation state is unknown.",
            };
        // Groups are ordered by the enum's declared order, so the wording is stable from one call
        // to the next.
        var parts = records.GroupBy(r => r.State).OrderBy(g => g.Key)
            .Select(g => $"{g.Count()} " + g.Key switch
            {
                ExplanationState.Explained       => "already explained",
                ExplanationState.Pending         => "still to be explained",
                ExplanationState.NotEscalated    => "below the escalation threshold, so not explained",
                ExplanationState.Unavailable     => "not explained: no usable model",
                ExplanationState.Failed          => "whose explanation failed",
                ExplanationState.Dropped         => "dropped from the explanation queue",
                ExplanationState.NotObserved     => "not explained: suspended as it started, so no behaviour was observed",
                _                                => "in an unknown explanation state",
            });
        // With no records found, this falls back to the same wording as an unknown single state.
        return records.Count > 0 ? "their explanations: " + string.Join(", ", parts) + "."
                                 : "its explanation state is unknown.";
    }

    // A detection made only by the file engines (ClamAV and YARA), which scan one whole file.
    private static bool IsFileDetection(DetectionRecord record)
        => record.Hits.Count > 0 && record.Hits.All(h => h.Detector.Equals("clamav", StringComparison.OrdinalIgnoreCase)
            || h.Detector.Equals("yara", StringComparison.OrdinalIgnoreCase));

    private static string FileEngines(IReadOnlyCollection<string> detectors)
    {
        bool clam = detectors.Contains("clamav", StringComparer.OrdinalIgnoreCase);
        bool yara = detectors.Contains("yara", StringComparer.OrdinalIgnoreCase);
        // This is only reached for file detections, so at least one engine is present; neither
        // engine falls through to "ClamAV".
        return clam switch { true when yara => "ClamAV and YARA", _ when yara => "YARA", _ => "ClamAV" };
    }

    // Resumes a suspended process and marks every record of that suspension released.
    private EngineCommandResult ResumeProcess(string suspensionId, string caller)
    {
        if (_containment is null)
            return Refuse("response_disabled", "response is disabled in this engine's configuration.");

        var result = _containment.Resume(suspensionId);
        // An already-gone process still marks its records released, so it is not resumed again,
        // but the result is not Ok.
        if (result.Outcome is ContainmentOutcome.AlreadyGone or ContainmentOutcome.Resumed)
        {
            // Every record of this suspension is marked released, with who released it.
            foreach (var r in Journal.Snapshot().Where(r => r.SuspensionId == suspensionId))
                Journal.Revise(r.Id, x => x with
                {
                    SuspensionReleased = true,
                    ContainmentOutcome = WireName.For(result.Outcome),
                    ContainmentDetail = "by " + caller + ": " + result.Detail,
                });
        }
        return new EngineCommandResult
        {
            Ok = result.Outcome == ContainmentOutcome.Resumed,
            Outcome = WireName.For(result.Outcome),
            Detail = result.Detail,
        };
    }

    private async Task<EngineCommandResult> ScanFolderAsync(string path, string caller, bool quick, CancellationToken cancellationToken,
        Action<Action>? asCaller, ScanScope? scope = null)
    {
        // A file scan comes through here too: the path is checked against the kind of scan asked for.
        scope ??= ScanScope.Folder;

        if (scope.File)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return Refuse("not_found", $"'{path}' is not a file this service can see.");
            // A file scan may leave out one engine; naming something to leave out while both
            // engines are on means the name matched neither engine.
            if (scope.Without.Length > 0 && scope.UseClamAv && scope.UseYara)
                return Refuse("invalid", $"'{scope.Without}' is not an engine: leave out ClamAV or YARA.");
        }
        else if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return Refuse("not_found", $"'{path}' is not a folder this service can see.");
        // Checked after the path checks, so a bad path is reported as such even while the engine
        // is still starting.
        if (!IsProtecting)
            return Refuse("building_up",
                "GalvaLia is still bringing up its defences and detects nothing until every component is live. " +
                "Scan again once the Home page reads fully protected.");

        // A scan asked for on a user's behalf covers only what that user can read.
        if (asCaller is not null && !CanCallerRead(path, scope.File, asCaller))
            return Refuse("access_denied", $"the account asking ({caller}) cannot read {path}, so it may not be " +
                "scanned on their behalf. An administrator can scan it from the command line.");

        // A zero timeout makes this a try, not a wait: a second scan is refused at once instead of
        // queuing.
        if (!await ScanGate.WaitAsync(TimeSpan.Zero, cancellationToken).ConfigureAwait(false))
        {
            var live = ScanSnapshot();
            return Refuse("busy", live.Running
                ? $"a scan of {live.Path} is already running ({live.Done:N0} file(s) done); cancel it or wait " +
                  "for it to finish."
                : "a scan is already running; try again when it finishes.");
        }

        // A single-file scan skips BeginScan, so it has no progress entry and cannot be cancelled
        // by another caller; it does hold the gate, so no other scan can run meanwhile.
        if (scope.File)
        {
            try
            {
                var scanned = await ScanFolderCoreAsync(path, caller, false, scope, new(), cancellationToken).ConfigureAwait(false);
                // The file's entry in the last scan list is brought in line with this result and
                // with the engine left out.
                ResolveInLastScan(path, scanned, scope.Without, caller);
                return scanned;
            }
            finally
            {
                // The gate is released on every path out; a host that was disposed mid-scan has
                // already disposed it.
                try { ScanGate.Release(); } catch (ObjectDisposedException) { /* host shut down mid-scan */ }
            }
        }

        var run = BeginScan(path, quick, caller, cancellationToken);
        EngineCommandResult? result = null;
        try
        {
            // Uses the run's own token, which both shutdown and an explicit Cancel trigger.
            result = await ScanFolderCoreAsync(path, caller, quick, scope, run.Progress, run.Cancel.Token)
                               .ConfigureAwait(false);
            return result;
        }
        catch (OperationCanceledException) when (run.Cancel.IsCancellationRequested)
        {
            // Shutdown cancels every scan; an explicit Cancel by someone else already wrote its own attribution
            // into run. Either way the files the scan REACHED are good and the ones it did not are unknown -
            // "Clean" would be a guess.
            if (run.CancelledBy is null) AbandonRunningScan("the engine is stopping");
            result = Unfinished(run);
            _logger.LogInformation("On-demand scan of {Path}: {Detail}", path, result.Detail);
            return result;
        }
        finally
        {
            // A scan that stopped on an error has no result and ends as failed.
            EndScan(run, result ?? Refuse("failed",
                $"the scan of {path} stopped on an error; the engine log has it. Files it had not reached are unknown, not clean."));
            try { ScanGate.Release(); } catch (ObjectDisposedException) { /* host shut down mid-scan */ }
        }
    }
}
