using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Response;

/// <summary>
/// The record of what the product did, kept where the rest of the product's audit trail lives.
///
/// A response changes something on the machine, and a forensic workflow needs the durable
/// record those changes leave behind. It is the same reasoning as the suppression trail, and
/// the two are written to the same folder for the same reason: the place to ask is one place.
///
/// It is written whether or not each action happened, because a failure is its own detail.
/// </summary>
public sealed class ResponseAudit
{
    /// <summary>
    /// The directory is created now, so the first append cannot fail because the folder is missing.
    /// A path with no directory part would make GetDirectoryName return null and the call would
    /// throw here.
    /// </summary>
    public ResponseAudit(string path, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        _logger = logger ?? NullLogger.Instance;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    /// <summary>
    /// Every record that is not withheld as forgotten, raised after the file write.
    /// </summary>
    public event Action<AuditRecord>? Recorded;

    /// <summary>
    /// One gate covers appends, rewrites, reads and the forgotten set together. A record therefore
    /// cannot pass the forgotten check while a Forget for the same identity is halfway through.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly ILogger _logger;
    private readonly string _path;

    /// <summary>
    /// What an operator cleared does not come back.
    ///
    /// Forgetting an incident pulls it out of the surface, but whatever declared it may declare
    /// it again, and a record written again under a cleared identity would look exactly like the
    /// one the operator just removed. A record under a remembered identity is therefore neither
    /// written nor raised.
    /// </summary>
    private readonly HashSet<string> _forgotten = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Records one action, and raises <see cref="Recorded"/> after the file write — including
    /// when the file write itself failed, because the eyes on the surface should see an action
    /// that did not reach its own record.
    ///
    /// Keys are exactly what the record already carries (<see cref="AuditRecord.DetectionId"/>,
    /// <see cref="AuditRecord.EntryId"/>); the audit does not carry an <c>IncidentKey</c>
    /// field, so nothing here invents one.
    /// </summary>
    public void Record(string action, ResponseActor actor, string target, string outcome, string detail,
        string detectionId, string entryId)
    {
        // Built before the lock is taken, so At is the moment of the call even when the record
        // then waits for the gate.
        var record = new AuditRecord
        {
            At = DateTimeOffset.Now,
            Action = action,
            Actor = actor,
            Target = target,
            Outcome = outcome,
            Detail = detail,
            DetectionId = detectionId,
            EntryId = entryId
        };

        lock (_gate)
        {
            // Checked under the gate, so a record that is withheld is neither written nor logged
            // nor raised. The method returns before all three.
            if (IsForgotten(detectionId, entryId))
                return;

            // Only IOException and UnauthorizedAccessException are caught. Any other exception
            // from serialising or writing leaves the method before the log line and the event.
            try
            {
                // Entered through the same path as every other writer to this file, so an append
                // and a rewrite of it take their turns in arrival order (see FileWriteQueue).
                using (FileWriteQueue.Enter(_path))
                    File.AppendAllText(_path, JsonSerializer.Serialize(record, Json) + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The action has already happened; only its record is missing. That is exactly
                // the gap worth hearing about, and it is not hidden by being logged.
                _logger.LogError(ex,
                    "AUDIT WRITE FAILED for {Action} on {Target}. The action proceeded but is not recorded.",
                    action, target);
            }
        }

        // Attempting to *read* a file is not itself a response, and anyone reviewing the trail
        // afterwards needs to be able to tell that apart from an action that changed something.
        _logger.Log(IsBookkeeping(action) ? LogLevel.Information : LogLevel.Warning,
            "{Actor} {Action} {Target}: {Outcome}. {Detail}", actor, action, target, outcome, detail);

        // After the write, not before it: a denied read must still reach the eyes on the
        // surface. A subscriber throwing is the agent's fault, not the action's —
        // the action has already happened and is in the file.
        Recorded?.Invoke(record);
    }

    /// <summary>True for an attempt that changes nothing: examining something, not suspending it.</summary>
    public static bool IsBookkeeping(string action) =>
        string.Equals(action, "adopt", StringComparison.Ordinal) ||
        action.StartsWith("gui_", StringComparison.Ordinal) &&
        !string.Equals(action, "gui_set_auto_suspend", StringComparison.Ordinal);

    /// <summary>
    /// Adds the identities to the withheld set and removes their existing lines from the file.
    /// Returns how many lines went, 0 when both sets are empty or nothing matched, and -1 when the
    /// rewrite failed. The identities stay remembered even when it fails.
    /// </summary>
    public int Forget(IReadOnlySet<string> detectionIds, IReadOnlySet<string> entryIds)
    {
        ArgumentNullException.ThrowIfNull(detectionIds);
        ArgumentNullException.ThrowIfNull(entryIds);
        if (detectionIds.Count == 0 && entryIds.Count == 0)
            return 0;

        lock (_gate)
        {
            // The remembered identities are bounded: one lives for as long as the product does,
            // and there is no end to how many incidents it resolves over a year of running. What
            // a remembered identity costs when it is bounded is only that a declaration which
            // already happened shows once more.
            const int ForgottenCapacity = 10000;
            // The clear runs before the new identities are added, so the count can reach 10,000
            // plus one batch before it is reset. After a reset, every identity forgotten earlier
            // can be written again.
            if (_forgotten.Count > ForgottenCapacity)
                _forgotten.Clear();

            // Empty ids are left out, because an empty id would otherwise match every record that
            // has no detection or entry.
            _forgotten.UnionWith(detectionIds.Where(id => id.Length > 0));
            _forgotten.UnionWith(entryIds.Where(id => id.Length > 0));

            // Only what was authored under these identities. The rest of the trail — everything
            // the operator or the product did that was never cleared — is untouched.
            try
            {
                // The match below is case-sensitive through the caller's sets, while the withheld
                // set ignores case. A line whose id differs only in case stays in the file but is
                // withheld from then on.
                return SharedLines.Rewrite(_path, line =>
                {
                    try
                    {
                        var record = JsonSerializer.Deserialize<AuditRecord>(line);
                        return record is not null &&
                               ((record.DetectionId.Length > 0 && detectionIds.Contains(record.DetectionId)) ||
                                (record.EntryId.Length > 0 && entryIds.Contains(record.EntryId)));
                    }
                    catch (JsonException) { return false; }
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogError(ex,
                    "The audit at {Path} could not be rewritten without the declared-safe incidents.", _path);
                return -1;
            }
        }
    }

    private bool IsForgotten(string detectionId, string entryId) =>
        (detectionId.Length > 0 && _forgotten.Contains(detectionId)) ||
        (entryId.Length > 0 && _forgotten.Contains(entryId));

    /// <summary>The most recent actions, newest first, for the surface to show.</summary>
    public IReadOnlyList<AuditRecord> Recent(int limit = 200)
    {
        // Held across the read so that it does not interleave with an append or a rewrite
        // made through this same instance.
        lock (_gate)
        {
            // A trail that has not been written yet reads as empty rather than throwing.
            if (!File.Exists(_path)) return Array.Empty<AuditRecord>();

            var all = new List<AuditRecord>();
            // The shared reader, so that reading the trail never blocks a writer still appending to it.
            foreach (var line in SharedLines.Read(_path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var record = JsonSerializer.Deserialize<AuditRecord>(line);
                    if (record is not null) all.Add(record);
                }
                catch (JsonException) { /* a malformed line must not stop the others */ }
            }

            var result = new List<AuditRecord>();
            // The whole file is parsed and sorted on every call, so the cost grows with the trail.
            // The limit only trims the result. With a limit of 0, the list comes back empty.
            result.AddRange(all.OrderByDescending(r => r.At).Take(limit));
            return result.AsReadOnly();
        }
    }

    /// <summary>
    /// One line per record, which the JSONL reader and the rewrite depend on.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}
