using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Response;

/// <summary>
/// Suspends a detected process, and resumes or ends it when someone asks.
///
/// Every suspension is written to the register (suspended.jsonl) before it is reported, and a
/// suspension stays in force until a release line says it was resumed or ended: a service restart
/// or an upgrade does not resume anything, and the console commands read the same file. The
/// register is read afresh on every call for that reason. Every action is audited.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ProcessContainmentService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly ResponseAudit _audit;
    private readonly IProcessResponder _responder;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();

    public ProcessContainmentService(string registerPath, ResponseAudit audit, IProcessResponder? responder = null,
        ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(registerPath);
        ArgumentNullException.ThrowIfNull(audit);
        RegisterPath = registerPath;
        _audit = audit;
        _responder = responder ?? new WindowsProcessResponder();
        _logger = logger ?? NullLogger.Instance;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(registerPath))!);
    }

    public string RegisterPath { get; }

    /// <summary>Which severities the product suspends for on its own; the engine asks it before it suspends.</summary>
    public AutoSuspend AutoSuspend { get; set; } = AutoSuspendPolicy.Default;

    /// <summary>Suspensions with no release line, oldest first, whether or not their process is still there.</summary>
    public IReadOnlyList<SuspensionEntry> Active()
    {
        var (entries, releases) = Read();
        return [.. entries.Values.Where(e => !releases.ContainsKey(e.Id)).OrderBy(e => e.At)];
    }

    /// <summary>How many of the active suspensions still have their process.</summary>
    public int StillHeld() => Active().Count(e => ProcessIdentity.StillIs(e.ProcessId, e.ImagePath, e.ProcessStarted, out _));

    /// <summary>The last release of each suspension that has one, by suspension id.</summary>
    public IReadOnlyDictionary<string, SuspensionRelease> Releases() => Read().Releases;

    /// <summary>What has become of a suspended process, for a person to read.</summary>
    public static string ProcessState(SuspensionEntry entry)
        => ProcessIdentity.StillIs(entry.ProcessId, entry.ImagePath, entry.ProcessStarted, out var why)
            ? "suspended"
            : "gone: " + why;

    public ContainmentResult Suspend(ContainmentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = SuspendCore(request);
        _audit.Record("suspend", request.Actor, $"pid {request.ProcessId}", WireName.For(result.Outcome), result.Detail,
            request.DetectionId, result.Entry?.Id ?? "");
        return result;
    }

    private ContainmentResult SuspendCore(ContainmentRequest request)
    {
        int pid = request.ProcessId;
        string name = $"{Path.GetFileName(request.ImagePath)} (pid {pid})";
        if (ProcessIdentity.IsProtectedPid(pid, out var why))
            return new ContainmentResult(ContainmentOutcome.Refused, $"refused: process {pid} is never suspended ({why}). Nothing was done.");
        if (!ProcessIdentity.StillIs(pid, request.ImagePath, null, out var gone))
            return new ContainmentResult(ContainmentOutcome.AlreadyGone, gone + ". Nothing was suspended.");
        if (ProcessIdentity.IsProtectedProcess(pid, request.ImagePath, out why))
            return new ContainmentResult(ContainmentOutcome.Refused, $"refused: {name} is a process the machine needs ({why}). Nothing was done.");

        lock (_gate)
        {
            var held = Active().FirstOrDefault(e => e.ProcessId == pid
                && ProcessIdentity.StillIs(pid, e.ImagePath, e.ProcessStarted, out _));
            if (held is not null)
                return new ContainmentResult(ContainmentOutcome.AlreadySuspended,
                    $"{name} is already suspended, as {held.Id} since {held.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}.", held);

            if (!_responder.Suspend(pid, out var detail))
                return new ContainmentResult(ContainmentOutcome.Failed, $"{name} could not be suspended: {detail}.");

            var entry = new SuspensionEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                ProcessId = pid,
                ImagePath = request.ImagePath,
                ProcessStarted = ProcessIdentity.StartedAt(pid),
                At = DateTimeOffset.Now,
                Actor = request.Actor,
                DetectionId = request.DetectionId,
                Severity = request.Severity,
                RuleName = request.RuleName,
                RuleAuthor = request.RuleAuthor,
                Reason = request.Reason ?? "",
            };
            // A suspension nobody can find is worse than none: without its line no one is told to
            // resume it, so a process that cannot be recorded is let run again.
            if (Append(entry) is { } unrecorded)
            {
                _responder.Resume(pid, out _);
                return new ContainmentResult(ContainmentOutcome.Failed,
                    $"{name} was suspended, but the register could not be written ({unrecorded}), so it was resumed again.");
            }
            _logger.LogWarning("Suspended {Image} (pid {Pid}) as {Id} for {Actor}: {Reason}",
                request.ImagePath, pid, entry.Id, request.Actor, entry.Reason);
            return new ContainmentResult(ContainmentOutcome.Suspended,
                $"{name} is suspended. It stays suspended, across service restarts, until someone resumes or ends it: " +
                $"aegis-service process resume {entry.Id}", entry);
        }
    }

    /// <summary>Resumes the active suspension with this id, or the latest one of this pid.</summary>
    public ContainmentResult Resume(string idOrPid)
    {
        // Looked up and released under one gate, so two callers cannot both resume one suspension.
        lock (_gate)
        {
            var active = Active();
            var entry = active.FirstOrDefault(e => string.Equals(e.Id, idOrPid, StringComparison.OrdinalIgnoreCase))
                ?? (int.TryParse(idOrPid, NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
                    ? active.LastOrDefault(e => e.ProcessId == pid)
                    : null);
            return Release(entry, end: false, idOrPid);
        }
    }

    /// <summary>Ends the process of the active suspension with this id.</summary>
    public ContainmentResult End(string suspensionId)
    {
        lock (_gate)
            return Release(Active().FirstOrDefault(e => string.Equals(e.Id, suspensionId, StringComparison.OrdinalIgnoreCase)),
                end: true, suspensionId);
    }

    /// <summary>
    /// Resumes (or ends) every suspended process the register still holds. A suspension whose process
    /// has gone is closed and counted apart, not acted on.
    /// </summary>
    public HeldActionReport ActOnStillHeld(bool end)
    {
        var acted = new List<HeldAction>();
        int closed = 0;
        using var turn = _gate.EnterScope();
        foreach (var entry in Active())
        {
            if (!ProcessIdentity.StillIs(entry.ProcessId, entry.ImagePath, entry.ProcessStarted, out _))
            {
                Append(new SuspensionRelease { Id = entry.Id, Action = "end", At = DateTimeOffset.Now });
                closed++;
                continue;
            }
            acted.Add(new HeldAction(entry, Release(entry, end, entry.Id)));
        }
        return new HeldActionReport(acted, closed);
    }

    /// <summary>
    /// Hands an active suspension over to the detection that formed after it (a suspension taken at
    /// the rule match belongs to the incident once there is one). False when no such suspension is held.
    /// </summary>
    public bool Adopt(string suspensionId, string detectionId, string severity)
    {
        SuspensionEntry? entry;
        string? unrecorded;
        lock (_gate)
        {
            entry = Active().FirstOrDefault(e => string.Equals(e.Id, suspensionId, StringComparison.OrdinalIgnoreCase));
            if (entry is null) return false;
            unrecorded = Append(entry with { DetectionId = detectionId, Severity = severity });
        }
        _audit.Record("adopt", ResponseActor.Product, $"pid {entry.ProcessId}", unrecorded is null ? "done" : "failed",
            unrecorded ?? $"suspension taken at {entry.DetectionId} now belongs to detection {detectionId} ({severity})",
            "", entry.Id);
        return unrecorded is null;
    }

    /// <summary>
    /// Removes every register line of these suspensions. Returns how many lines went, or -1 when the
    /// register could not be rewritten.
    /// </summary>
    public int Forget(IReadOnlySet<string> suspensionIds)
    {
        ArgumentNullException.ThrowIfNull(suspensionIds);
        if (suspensionIds.Count == 0) return 0;
        lock (_gate)
        {
            try
            {
                return SharedLines.Rewrite(RegisterPath, line => IdOf(line) is { Length: > 0 } id && suspensionIds.Contains(id));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogError(ex, "The suspension register at {Path} could not be rewritten.", RegisterPath);
                return -1;
            }
        }
    }

    private ContainmentResult Release(SuspensionEntry? entry, bool end, string asked)
    {
        var action = end ? "end" : "resume";
        var done = end ? "ended" : "resumed";
        ContainmentResult result;
        if (entry is null)
        {
            result = new ContainmentResult(ContainmentOutcome.Refused,
                $"no suspension {asked} is held in {RegisterPath}. Nothing was {done}.");
        }
        else if (!ProcessIdentity.StillIs(entry.ProcessId, entry.ImagePath, entry.ProcessStarted, out var why))
        {
            // Its process ended while it was held: that is what releases it.
            var unrecorded = Append(new SuspensionRelease { Id = entry.Id, Action = "end", At = DateTimeOffset.Now });
            result = new ContainmentResult(ContainmentOutcome.AlreadyGone,
                $"{why}. Nothing was {done}; the suspension is closed.{Unrecorded(unrecorded)}", entry);
        }
        else
        {
            string name = $"{Path.GetFileName(entry.ImagePath)} (pid {entry.ProcessId})";
            bool ok = end ? _responder.Terminate(entry.ProcessId, out var detail) : _responder.Resume(entry.ProcessId, out detail);
            if (!ok)
            {
                result = new ContainmentResult(ContainmentOutcome.Failed, $"{name} could not be {done}: {detail}. It is still suspended.", entry);
            }
            else
            {
                var unrecorded = Append(new SuspensionRelease { Id = entry.Id, Action = action, At = DateTimeOffset.Now });
                result = new ContainmentResult(end ? ContainmentOutcome.Ended : ContainmentOutcome.Resumed,
                    $"{name} {(end ? "was ended" : "is running again")}.{Unrecorded(unrecorded)}", entry);
                _logger.LogWarning("{Name} {Done}: suspension {Id} released.", name, done, entry.Id);
            }
        }
        _audit.Record(action, ResponseActor.Operator, entry is null ? asked : $"pid {entry.ProcessId}",
            WireName.For(result.Outcome), result.Detail, entry?.DetectionId ?? "", entry?.Id ?? "");
        return result;
    }

    private static string Unrecorded(string? error)
        => error is null ? "" : $" The register could not be updated ({error}), so it still lists this suspension.";

    /// <summary>Appends one line to the register; the error message when it could not be written.</summary>
    private string? Append<T>(T line)
    {
        try
        {
            using (FileWriteQueue.Enter(RegisterPath))
                File.AppendAllText(RegisterPath, JsonSerializer.Serialize(line, Json) + Environment.NewLine);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Could not write to the suspension register {Path}.", RegisterPath);
            return ex.Message;
        }
    }

    private (Dictionary<string, SuspensionEntry> Entries, Dictionary<string, SuspensionRelease> Releases) Read()
    {
        var entries = new Dictionary<string, SuspensionEntry>(StringComparer.OrdinalIgnoreCase);
        var releases = new Dictionary<string, SuspensionRelease>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(RegisterPath)) return (entries, releases);
        foreach (var line in SharedLines.Read(RegisterPath))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                using var document = JsonDocument.Parse(line);
                if (document.RootElement.TryGetProperty("release", out _))
                {
                    if (document.Deserialize<SuspensionRelease>() is { Id.Length: > 0 } release) releases[release.Id] = release;
                }
                // A later line for the same id (an adoption) replaces the earlier one.
                else if (document.Deserialize<SuspensionEntry>() is { Id.Length: > 0 } entry) entries[entry.Id] = entry;
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Skipping an unreadable line in the suspension register {Path}.", RegisterPath);
            }
        }
        return (entries, releases);
    }

    /// <summary>The suspension a register line is about, whichever kind of line it is.</summary>
    private static string? IdOf(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            return root.TryGetProperty("release", out var id) || root.TryGetProperty("id", out id) ? id.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
