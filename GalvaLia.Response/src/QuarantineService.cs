using GalvaLia.Common.Platform;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Response;

/// <summary>
/// Quarantines a file, and -- when the file is held open -- suspends the process
/// holding it and quarantines it anyway.
///
/// This is what makes a file failure still a case. Without containment a held file
/// only ever produced an action called <c>queue_file</c>, which left the file exactly
/// where it was and told an operator two minutes later. In the validation lab a
/// suspicious VBScript sat at <c>%TEMP%\dropper.vbs</c> holding the file open, so the
/// quarantine action could not copy it: the case finished with the file wherever it
/// had been left. The process was never touched either -- it was alone unless one of
/// two unrelated rules on the host had happened to fire.
///
/// The containment sequence is the credibility point:
/// <list type="number">
///   <item>attempt the move straight away;</item>
///   <item>if it is refused NAME the process and CONTAIN it;</item>
///   <item>then retry the move while that process is suspended.</item>
/// </list>
/// A process that cannot be suspended -- protected, exited, or a critical system
/// process -- produces an honest "locked" outcome rather than a pretend success.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class QuarantineService
{
    private readonly QuarantineStore _store;
    private readonly IProcessResponder _processes;
    private readonly ResponseAudit _audit;
    private readonly ILogger _logger;

    /// <summary>
    /// The file on its own says nothing any more: a signed binary abused by a command
    /// line looks identical to the real installer it impersonates, so removing it is
    /// destruction, not containment. The signature is the line drawn.
    /// </summary>
    public const string SignedFileReason = "the file carries a valid signature";
    /// <summary>
    /// Null means no confinement. Otherwise this is a full path ending in exactly one separator, so
    /// the prefix test cannot accept a sibling folder: "C:\q\" does not prefix "C:\qx\a.exe".
    /// </summary>
    private readonly string? _confineTo;

    /// <summary>
    /// These counters are updated with Interlocked so concurrent Quarantine calls can share them.
    /// Stats reads each counter separately, so one snapshot can mix moments.
    /// </summary>
    private long _attempted;
    private long _quarantined;
    private long _alreadyGone;
    private long _locked;
    private long _accessDenied;
    private long _failed;
    private long _refused;

    public QuarantineService(QuarantineStore store, ResponseAudit audit,
                             IProcessResponder? processes = null,
                             ILogger? logger = null,
                             string? confineTo = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(audit);
        _store = store;
        _audit = audit;
        _processes = processes ?? new WindowsProcessResponder();
        _logger = logger ?? NullLogger.Instance;
        // A blank or whitespace-only value means unconfined. Otherwise the path is normalised:
        // "C:\Data\\" and "C:\Data" both become "C:\Data\".
        _confineTo = string.IsNullOrWhiteSpace(confineTo)
            ? null
            : Path.GetFullPath(confineTo).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
    }

    public QuarantineStore Store => _store;

    public QuarantineStats Stats => new(
        Interlocked.Read(ref _attempted),
        Interlocked.Read(ref _quarantined),
        Interlocked.Read(ref _alreadyGone),
        Interlocked.Read(ref _locked),
        Interlocked.Read(ref _accessDenied),
        Interlocked.Read(ref _failed),
        Interlocked.Read(ref _refused));

    /// <summary>
    /// Every call counts once in _attempted and once in exactly one outcome counter; Failed and any
    /// outcome not listed land in _failed. With suspendHolder false, a held file comes back Locked
    /// and no process is touched.
    /// </summary>
    public QuarantineResult Quarantine(QuarantineRequest request, bool suspendHolder = false)
    {
        ArgumentNullException.ThrowIfNull(request);
        Interlocked.Increment(ref _attempted);
        var result = QuarantineCore(request, suspendHolder);
        switch (result.Outcome)
        {
            case QuarantineOutcome.Quarantined: Interlocked.Increment(ref _quarantined); break;
            case QuarantineOutcome.AlreadyGone: Interlocked.Increment(ref _alreadyGone); break;
            case QuarantineOutcome.Locked: Interlocked.Increment(ref _locked); break;
            case QuarantineOutcome.AccessDenied: Interlocked.Increment(ref _accessDenied); break;
            case QuarantineOutcome.Refused: Interlocked.Increment(ref _refused); break;
            // Anything not matched above, Failed included, is counted as a failure.
            default: Interlocked.Increment(ref _failed); break;
        }
        // One row per action, whatever it did -- refusals included: an action that
        // did NOT happen is no less a statement about the file than one that did.
        _audit.Record("quarantine", request.Actor, request.Path, WireName.For(result.Outcome),
            result.Detail, request.DetectionId, result.Entry?.Id ?? "");
        return result;
    }

    /// <summary>
    /// The checks run in a fixed order: empty path, confinement, safety gate, existence, link,
    /// move. Confinement comes first, so a path outside the confined folder is never opened, even
    /// for the signature check.
    /// </summary>
    private QuarantineResult QuarantineCore(QuarantineRequest request, bool suspendHolder)
    {
        if (string.IsNullOrWhiteSpace(request.Path))
            return new QuarantineResult(QuarantineOutcome.Failed, null, "no path was supplied");

        // The path is refused before the safety gate, so an operator cannot pass confinement
        // either.
        if (!IsWithinConfinement(request.Path))
            return new QuarantineResult(QuarantineOutcome.Refused, null,
                $"refused: this service is confined to {_confineTo} and {request.Path} is outside " +
                "it. Nothing was touched.");

        var gated = SafetyGate(request);
        if (gated is not null) return gated;

        // Existence is tested only after the gate, so a refused request never reports on whether
        // the file is there.
        if (!File.Exists(request.Path))
        {
            // Only entries not yet Released match, so a file that was restored and has since
            // vanished is reported as not taken by this product.
            var held = _store.FindActiveByOriginalPath(request.Path);
            if (held is not null)
                return new QuarantineResult(QuarantineOutcome.AlreadyGone, null,
                    $"the file is gone because THIS PRODUCT quarantined it at {held.QuarantinedAt:yyyy-MM-dd HH:mm:ss} as {held.Id} " +
                    $"({held.RuleName}). Restore it with: aegis-service quarantine restore {held.Id}");
            return new QuarantineResult(QuarantineOutcome.AlreadyGone, null,
                "the file was already gone when we reached it, and this product did not take it. " +
                "A process that deletes its own payload produces exactly this. Nothing was " +
                "quarantined and there is nothing to restore.");
        }

        // Refuse a link before moving anything. A file moved INTO the store stays in
        // the same folder, so nothing written afterwards followed it up the tree --
        // but copying the link's target would have read WHERE THE LINK LED, and the
        // folder the file came from would have been recorded as the path at the top.
        // Quarantining a link out from under something is also the wrong action: the
        // folder is not the threat, the thing it points at is.
        var link = SafePath.FirstLink(request.Path);
        if (link is not null)
            return new QuarantineResult(QuarantineOutcome.Refused, null,
                $"refused: {link} is a link (junction or symbolic link), so {request.Path} does not name a " +
                "fixed file. Nothing was touched.");

        // The id is NEW and single-use on purpose: a second quarantine of the same
        // path never reuses the one that is already there, so the store reports
        // honestly what happened to a file twice.
        string id = Guid.NewGuid().ToString("N");
        string payload = _store.PayloadPath(id);

        try
        {
            // The payload name is a fresh id, so the move never meets an existing file in the
            // store.
            File.Move(request.Path, payload);
        }
        catch (IOException ex) when (IsSharingViolation(ex))
        {
            return Locked(request, suspendHolder,
                "the file is open in another process");
        }
        catch (UnauthorizedAccessException ex)
        {
            return new QuarantineResult(QuarantineOutcome.AccessDenied, null,
                "not permitted to move the file: " + ex.Message);
        }
        catch (IOException ex)
        {
            return new QuarantineResult(QuarantineOutcome.Failed, null,
                "could not move the file: " + ex.Message);
        }

        // Hashing happens after the move, so a hashing failure does not undo the quarantine. The
        // entry is still saved with size 0 and an empty hash, so the file stays findable by id.
        long size;
        string hash;
        try
        {
            size = new FileInfo(payload).Length;
            hash = HashFile(payload);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Quarantined {Path} as {Id} but could not hash the stored copy.",
                request.Path, id);
            size = 0;
            hash = "";
        }

        var entry = new QuarantineEntry
        {
            Id = id,
            OriginalPath = request.Path,
            Sha256 = hash,
            SizeBytes = size,
            QuarantinedAt = DateTimeOffset.Now,
            Actor = request.Actor,
            DetectionId = request.DetectionId,
            RuleName = request.RuleName,
            RuleAuthor = request.RuleAuthor,
            Severity = request.Severity,
            Reason = request.Reason,
        };
        _store.Save(entry);
        _logger.LogWarning("Quarantined {Path} as {Id} ({Size} bytes, sha256 {Hash}) on behalf of {Actor}.",
            request.Path, id, size, hash[..Math.Min(12, hash.Length)], request.Actor);
        return new QuarantineResult(QuarantineOutcome.Quarantined, entry, "quarantined and recoverable");
    }

    // ---- Containment ------------------------------------------------------

    private QuarantineResult Locked(QuarantineRequest request, bool suspendHolder, string why)
    {
        // An automatic retry needs both the caller's consent and a known pid. Without either, the
        // message still names a pid when one is known.
        if (!suspendHolder || request.HoldingProcessId is not { } pid)
        {
            return new QuarantineResult(QuarantineOutcome.Locked, null,
                $"{why}. Nothing was moved. " + (request.HoldingProcessId is { } known
                    ? $"Process {known} is believed to be running it; suspend it and retry to contain the file."
                    : "The holding process is not known, so no automatic retry was attempted."),
                request.HoldingProcessId);
        }

        // When suspension fails, the outcome stays Locked and nothing further is attempted.
        if (!_processes.Suspend(pid, out var suspendDetail))
        {
            return new QuarantineResult(QuarantineOutcome.Locked, null,
                $"{why}, and process {pid} could not be suspended: {suspendDetail}",
                pid);
        }
        // The suspension is audited before the retry, so it is on record even if the retry then
        // fails.
        _audit.Record("suspend", request.Actor, $"pid {pid}", "suspended", suspendDetail,
            request.DetectionId, "");

        // Retry the move now that the holder is suspended.
        try
        {
            // The retry takes its own new id, consistent with the single-use rule in
            // QuarantineCore.
            string id = Guid.NewGuid().ToString("N");
            File.Move(request.Path, _store.PayloadPath(id));
            var entry = new QuarantineEntry
            {
                Id = id,
                OriginalPath = request.Path,
                Sha256 = HashFile(_store.PayloadPath(id)),
                SizeBytes = new FileInfo(_store.PayloadPath(id)).Length,
                QuarantinedAt = DateTimeOffset.Now,
                Actor = request.Actor,
                DetectionId = request.DetectionId,
                RuleName = request.RuleName,
                RuleAuthor = request.RuleAuthor,
                Severity = request.Severity,
                Reason = request.Reason,
            };
            _store.Save(entry);
            return new QuarantineResult(QuarantineOutcome.Quarantined, entry,
                $"quarantined after suspending process {pid}. The process is still suspended: " +
                "resume or terminate it deliberately.", pid);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Once suspension has succeeded, every exit leaves the process suspended. Resuming or
            // ending it is left to whoever reads the result.
            return new QuarantineResult(QuarantineOutcome.Locked, null,
                $"{why}. Process {pid} was suspended and the file is still held: {ex.Message}. " +
                "The process remains suspended.", pid);
        }
    }

    // ---- Restore and delete -----------------------------------------------

    /// <summary>
    /// Restore a quarantined file. The optional <paramref name="destination"/> puts it
    /// somewhere other than where it was taken from -- named explicitly, never guessed
    /// at, and refused if something already occupies it. <paramref name="asCaller"/>
    /// lets the CALLER'S own file-opening facility re-create the file, running
    /// <c>asCaller</c> on the calling thread around that step only (the protected store
    /// is read directly -- re-opening IT the caller would be refused, which is the
    /// property being relied on).
    /// <para>
    /// Why that matters rather than being a nicety: re-creating the file as this
    /// service left it a file OWNED BY THIS SERVICE, in its original protected folder,
    /// with nothing inherited -- and a file that cannot land back where it was is
    /// quarantined again by the monitor's own FileSystemWatcher within milliseconds. "Restore
    /// succeeded" and "the file came back" were not the same statement, and which one
    /// you got depended on nothing the caller could control.
    /// </para>
    /// </summary>
    public QuarantineResult Restore(string id, ResponseActor actor,
                                    Action<Action>? asCaller = null, string? destination = null)
    {
        // Every early exit below writes its own audit row before returning, because the audited
        // Quarantine wrapper does not cover Restore.
        var entry = _store.Get(id);
        if (entry is null)
        {
            _audit.Record("restore", actor, id, "failed", "unknown quarantine id", "", id);
            return new QuarantineResult(QuarantineOutcome.Failed, null, $"no quarantine entry with id {id}");
        }
        // A destination has to be a real absolute PATH. Validated here rather than left
        // to fail on the first directory create, where the failure message would be
        // about a folder the operator never asked for.
        if (destination is not null && !Path.IsPathFullyQualified(destination))
        {
            _audit.Record("restore", actor, destination, "refused", "destination is not an absolute path",
                entry.DetectionId, id);
            return new QuarantineResult(QuarantineOutcome.Refused, entry,
                $"refused: {destination} is not an absolute path. Nothing was restored.");
        }

        // An explicit destination is normalised. The original path is used exactly as it was
        // recorded.
        string target = destination is null ? entry.OriginalPath : Path.GetFullPath(destination);
        // Nothing is ever written over an existing file, at the original place or an
        // explicit one -- "restore" cannot be used to put a second file of the same
        // name where something else already is.
        if (File.Exists(target) || Directory.Exists(target))
        {
            _audit.Record("restore", actor, target, "refused", "something already exists at the destination",
                entry.DetectionId, id);
            return new QuarantineResult(QuarantineOutcome.Refused, entry,
                $"refused: {target} already exists, and restoring never overwrites. Restore to " +
                "another name with --to <path>. The file stays in quarantine.");
        }

        string payload = _store.PayloadPath(id);
        if (!File.Exists(payload))
        {
            _audit.Record("restore", actor, entry.OriginalPath, "failed", "payload missing from the store",
                entry.DetectionId, id);
            return new QuarantineResult(QuarantineOutcome.Failed, entry,
                "the quarantined file is missing from the store");
        }
        // The stored hash is recomputed before anything is written, so a payload that changed in
        // the store never leaves it.
        if (!string.Equals(HashFile(payload), entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            _audit.Record("restore", actor, entry.OriginalPath, "failed", "hash mismatch in the store",
                entry.DetectionId, id);
            return new QuarantineResult(QuarantineOutcome.Failed, entry,
                "the quarantined file no longer matches the hash recorded when it was taken, so it " +
                "was not restored. The store may have been tampered with.");
        }
        // The destination's own path, checked the same way the original was at
        // quarantine time. Walking a folder that has been swapped for a link would put
        // the file somewhere the operator did not choose -- the same gap closed at
        // quarantine time, just reachable through the other end.
        var link = SafePath.FirstLink(target);
        if (link is not null)
        {
            _audit.Record("restore", actor, target, "refused", "link in the destination path at " + link,
                entry.DetectionId, id);
            return new QuarantineResult(QuarantineOutcome.Refused, entry,
                $"refused: {link} is a link (junction or symbolic link), so the destination is not the folder the file came from. Nothing was restored; the file stays in quarantine.");
        }

        try
        {
            // Without asCaller, the file is moved back under this service's own identity.
            if (asCaller is null)
            {
                // The original destination being a folder that no longer exists is the
                // COMMON case (a temp directory that was cleaned up), so the folder is
                // re-created before the file is moved back into it.
                var parent = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(parent))
                    Directory.CreateDirectory(parent);
                // File.Move without overwrite throws IOException if something appears at the
                // target after the check above. That surfaces below as Failed, with the payload
                // still in the store.
                File.Move(payload, target); // non-overwrite: create-new semantics
            }
            else
            {
                RestoreAsCaller(payload, entry, target, asCaller);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _audit.Record("restore", actor, target, "access_denied", ex.Message, entry.DetectionId, id);
            return new QuarantineResult(QuarantineOutcome.AccessDenied, entry,
                $"not restored: the account asking may not write to {Path.GetDirectoryName(target)}. " +
                "The file stays in quarantine; an administrator can restore it.");
        }
        catch (IOException ex)
        {
            _audit.Record("restore", actor, target, "failed", ex.Message, entry.DetectionId, id);
            return new QuarantineResult(QuarantineOutcome.Failed, entry, "could not restore: " + ex.Message);
        }

        // The comparison is ordinal and case-sensitive, so a destination that differs from the
        // original only in case is reported with its source.
        var where = target == entry.OriginalPath
            ? target
            : $"{target} (taken from {entry.OriginalPath})";
        // Marking the entry Released stops FindActiveByOriginalPath from claiming this file as
        // still held.
        _store.Save(entry with { Released = true, ReleaseNote = "restored to " + where });
        _audit.Record("restore", actor, target, "restored", "verified by hash",
            entry.DetectionId, id);
        _logger.LogWarning("Restored {Id} to {Path} on behalf of {Actor}.", id, where, actor);
        // A successful restore returns the Quarantined outcome, and the detail text tells it
        // apart.
        return new QuarantineResult(QuarantineOutcome.Quarantined, entry, "restored to " + where);
    }

    /// <summary>
    /// Re-create the restored file WITH the caller's identity: this service reads the
    /// protected store, and the caller's context creates and writes the destination, so
    /// the file does not arrive owned by SYSTEM in a folder SYSTEM can write to whether
    /// or not the caller could. The destination is created NEW (never overwrites), and
    /// the bytes written are re-verified against the recorded hash.
    /// </summary>
    private static void RestoreAsCaller(string payload, QuarantineEntry entry, string target,
                                        Action<Action> asCaller)
    {
        string written = "";
        // The source is opened outside asCaller, under this service's identity, so it is the
        // caller that must be able to write the destination, not read the store.
        using var source = new FileStream(payload, FileMode.Open, FileAccess.Read, FileShare.Read);
        // asCaller must run the callback synchronously before returning. If it does not, written
        // stays empty, the hash check below fails, and the payload is kept.
        asCaller(() =>
        {
            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);
            // The flag is set only after CreateNew succeeds, so a target that already existed is
            // never deleted by the cleanup below.
            bool created = false;
            bool complete = false;
            try
            {
                using (var to = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Created, not complete: the destination exists but is EMPTY, and
                    // that empty file is the one kind of file this service may remove
                    // as part of restoring -- it is still a file THIS ACTION made, and
                    // it has failed. Removing it here does not delete anything that
                    // was there before.
                    created = true;
                    using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
                        System.Security.Cryptography.HashAlgorithmName.SHA256);
                    // 81920 bytes keeps the buffer below the runtime's 85,000-byte large-object
                    // threshold.
                    var buffer = new byte[81920];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        hash.AppendData(buffer, 0, read);
                        to.Write(buffer, 0, read);
                    }
                    // Lower-case hex matches HashFile's format. The comparison below ignores case
                    // anyway.
                    written = Convert.ToHexStringLower(hash.GetHashAndReset());
                    complete = true;
                }
            }
            finally
            {
                // A destination that was created but never finished writing must not be
                // left sitting in the place a file was supposed to go -- that is how a
                // half-restored file becomes a false "restored" report.
                if (created && !complete)
                    try { File.Delete(target); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        });
        // A mismatch throws IOException, which Restore reports as Failed while the payload is
        // still in the store. The written copy is not removed on this path.
        if (!string.Equals(written, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("the restored copy did not match the quarantined file's hash");
        // The payload is removed only once the file is back where it was taken from, and the
        // stream reading it is closed (it does not share delete access).
        source.Dispose();
        File.Delete(payload);
    }

    /// <summary>
    /// A payload that is already missing counts as deleted. keepRecord false also removes the
    /// metadata, but only when the payload is really gone.
    /// </summary>
    public QuarantineResult Delete(string id, ResponseActor actor, bool keepRecord = true)
    {
        var entry = _store.Get(id);
        if (entry is null)
            return new QuarantineResult(QuarantineOutcome.Failed, null, $"no quarantine entry with id {id}");

        string payload = _store.PayloadPath(id);
        try
        {
            // The existence check makes a second Delete of the same id succeed rather than fail.
            if (File.Exists(payload)) File.Delete(payload);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _audit.Record("delete", actor, entry.OriginalPath, "failed", ex.Message, entry.DetectionId, id);
            return new QuarantineResult(QuarantineOutcome.Failed, entry, "could not delete: " + ex.Message);
        }

        // The Released mark is saved before Forget, so if the record cannot be removed, it still
        // says the file is gone.
        _store.Save(entry with { Released = true, ReleaseNote = "permanently deleted" });
        // Forgetting the metadata is what the destructive path asks for: the
        // payload is unrecoverable and nothing in the tool should suggest
        // otherwise. The record survives by default, because "this file was
        // here, I killed it, and it is gone" is sometimes exactly what an
        // investigation needs to know.
        bool forgotten = !keepRecord && _store.Forget(id);
        _audit.Record("delete", actor, entry.OriginalPath, "deleted",
            forgotten ? "permanent, not recoverable; its record removed too" : "permanent, not recoverable",
            entry.DetectionId, id);
        _logger.LogWarning("Permanently deleted {Id} ({Path}) on behalf of {Actor}.", id, entry.OriginalPath, actor);
        return new QuarantineResult(QuarantineOutcome.Quarantined, entry, "permanently deleted");
    }

    // ---- Helpers ----------------------------------------------------------

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static bool IsSharingViolation(IOException ex)
    {
        // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION, in the low 16 bits of the HRESULT.
        int code = ex.HResult & 0xFFFF;
        return code is 32 or 33;
    }

    /// <summary>
    /// The place a quarantine must NEVER move a file out of.
    ///
    /// This exists because containment is indiscriminate at the file layer: it moves
    /// whatever a verdict names. That is the job (a payload is moved out of the place
    /// it was dropped), but \Windows\System32\cmd.exe is also a FILE, and the planner
    /// can match a LOLBin -- it must, a binary in the wrong place IS how a stealer
    /// launches itself -- which would have made "quarantine cmd.exe" a reasonable bit
    /// of work for a file page. The protected-parent gate existed for processes
    /// (same heritage as the kill-switch lesson); this is the same gate for files, and
    /// it is in the service rather than in the page deliberately: a page restriction
    /// alone would have left the protocol able to say it.
    /// </summary>
    private static readonly string[] ProtectedRoots = BuildProtectedRoots();

    /// <summary>
    /// Each root gets exactly one trailing separator, so "C:\Program Files\" does not match
    /// "C:\Program Files Extra". Empty results, such as a special folder with no value on the host,
    /// are skipped.
    /// </summary>
    private static string[] BuildProtectedRoots()
    {
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.System),        // \Windows\System32
            Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),     // \Windows\SysWOW64
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        var list = new List<string>(roots.Length);
        foreach (var r in roots)
            if (!string.IsNullOrWhiteSpace(r))
                list.Add(r.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        return list.ToArray();
    }

    /// <summary>
    /// True when both paths are given and resolve to the same full path. A detection
    /// whose subject IS this file is the only subject that lets a protected location
    /// be touched; its neighbours are not covered by it.
    /// </summary>
    private static bool PathsMatch(string? subjectPath, string? filePath)
    {
        // A missing subject never matches, so a detection without a subject path can never unlock
        // a protected location.
        if (string.IsNullOrWhiteSpace(subjectPath) || string.IsNullOrWhiteSpace(filePath))
            return false;
        try
        {
            return string.Equals(
                Path.GetFullPath(subjectPath), Path.GetFullPath(filePath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    private QuarantineResult? SafetyGate(QuarantineRequest request)
    {
        // An operator at the keyboard is the account the gate exists for them to be
        // able to pass: the case study's `quarantine <file> --force` is placing a file
        // DELIBERATELY, on condition, and that is a different act from a decision the
        // machine took at 03:00. Scoped to the operator -- the service account gets no
        // such door, so a compromised box cannot buy one by asking nicely.
        if (request.Actor == ResponseActor.Operator)
            return null;

        // A NEW question, not "which folder is this file in": is it SIGNED. Everything
        // below is about taking a file OUT of a predictable folder, and that is the
        // right act for an unsigned payload. The case study's second drop is a SIGNED
        // binary at .../System32/Tasks/WindowsStreamRepair.exe, and the DETECTION is
        // right -- paired with a scheduled-task persistence and a -File argument that
        // breaks the shape. But the FILE is not the problem: a trusted binary being
        // abused by a command line looks EXACTLY like the real installer it
        // impersonates, so removing it is DESTRUCTION, not containment, and removing a
        // signed Windows binary is the one mistake a product must never make. Contain
        // the PROCESS, tear the PERSISTENCE down, move the FILE off it -- and refuse to
        // delete it.
        if (GalvaLia.Common.Platform.Authenticode.IsValidlySigned(request.Path))
        {
            _logger.LogWarning(
                "Quarantine refused for {Path}: {Why}", request.Path,
                "the file carries a valid signature, so removing it is not the right answer -- " +
                "a signed binary abused by a command line is a PROCESS to stop, not a FILE to delete");
            return new QuarantineResult(QuarantineOutcome.Refused, null,
                "refused: the file carries a valid signature, so removing it is not the right " +
                "answer -- a signed binary abused by a command line is a PROCESS to stop, not a " +
                "FILE to delete. The file was not touched. The detection stands, what was done " +
                "about the process is recorded beside this, and an operator can act on the file " +
                "by hand.");
        }

        // Outside the protected roots, an unsigned file passes the gate with no further
        // conditions.
        if (!IsProtectedLocation(request.Path))
            return null;

        // All three, and not a weaker combination: the case must be healthy (complete
        // telemetry), critical, and a detection that is about this exact file.
        bool healthy = !request.IsDegraded;
        // The severity comparison ignores case, so "Critical" qualifies, while null or any other
        // value does not.
        bool critical = string.Equals(request.Severity, "critical", StringComparison.OrdinalIgnoreCase);
        bool exact = PathsMatch(request.SubjectPath, request.Path);
        if (healthy && critical && exact)
            return null;

        // Say WHICH of them was missing. "Refused" with one reason was the diagnosis
        // the host image almost died on: it refused AND named the degraded telemetry,
        // so a tired reader took every refusal as the documented disconnected-host
        // degradation and went looking for a fourth setting to switch on. The
        // degraded one was HONEST -- the rule considered other data from the event
        // (its object_creation_unavailable reason is right there in the ordinary
        // alerts) -- but "honest" and "the entire problem" are not the same sentence,
        // and when they are treated as the same sentence the honest thing stops being
        // heard. Naming all three means the reader is never at risk of un-reading two
        // of them.
        var missing = new List<string>(3);
        if (!healthy) missing.Add("the rule matched with telemetry it was missing");
        // A blank severity is worded as unrecorded, so the message never reads "the incident is ,
        // not critical".
        if (!critical) missing.Add("the incident is " + Describe(request.Severity) + ", not critical");
        if (!exact) missing.Add("the detection does not name this exact file as its subject");

        var why =
            $"refused: {request.Path} is in a protected system location and " +
            string.Join(", and ", missing) +
            ". The file was not touched. The detection stands, and an operator can act on it by hand.";
        _logger.LogWarning("Quarantine refused for {Path}: {Why}", request.Path, string.Join("; ", missing));
        return new QuarantineResult(QuarantineOutcome.Refused, null, why);
    }

    private static string Describe(string? severity)
        => string.IsNullOrWhiteSpace(severity) ? "of unrecorded severity" : severity;

    public static bool IsProtectedLocation(string path)
    {
        string full;
        // A path that cannot be resolved counts as protected, the opposite of PathsMatch, so both
        // helpers lean toward refusal.
        try { full = Path.GetFullPath(path); }
        catch (Exception) { return true; } // cannot resolve it: refuse rather than guess

        foreach (var root in ProtectedRoots)
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return true;

        return false;
    }

    private bool IsWithinConfinement(string path)
    {
        if (_confineTo is null) return true;
        // A path that cannot be resolved counts as outside the confinement.
        try { return Path.GetFullPath(path).StartsWith(_confineTo, StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }
}
