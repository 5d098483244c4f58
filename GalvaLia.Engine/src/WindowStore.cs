using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Reasoning.Schema;
using GalvaLia.Response;

namespace GalvaLia.Engine;

/*
 * A detection whose explanation had not come back yet, as kept on disk: its id,
 * the presented severity, the prompt to resend and its reasoning window.
 */
public sealed record StoredWindow(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("presented")] DetectionSeverity Presented,
    [property: JsonPropertyName("prompt")] string Prompt,
    [property: JsonPropertyName("window")] ReasoningWindow Window);

/*
 * Keeps the windows of detections whose explanation has not come back yet, so a
 * restart does not lose them.
 *
 * Each window is written here while it waits and deleted when its explanation
 * arrives: only what is still waiting is kept.
 *
 * Bounded: the disk is not filled during an outage. The oldest is dropped past the
 * capacity, and a dropped window that was still waiting is counted and logged.
 */
public sealed class WindowStore
{
    private readonly string _directory;
    private readonly int _capacity;
    private readonly int _ceiling;
    private readonly Func<string, bool>? _stillWaiting;
    private readonly ILogger _logger;
    private long _waitingTrimmed;

    /*
     * How many kept windows were discarded while their explanation was still waiting,
     * i.e. when the ceiling had to be enforced.
     */
    public long WaitingTrimmed => Interlocked.Read(ref _waitingTrimmed);

    /*
     * Why the folder may NOT have been protected.
     *
     * Empty when the protection was applied; otherwise the ProtectedFolder explanation.
     */
    public string ProtectionDetail { get; } = "";

    public WindowStore(string directory, int capacity = 500, ILogger? logger = null,
        bool protect = false, Func<string, bool>? stillWaiting = null, int ceiling = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
        // A capacity of zero or less becomes 1.
        _capacity = Math.Max(1, capacity);
        // A kept window we must be able to RECALL has to survive trimming while it is still waiting.
        _ceiling = Math.Max(_capacity, ceiling);
        _stillWaiting = stillWaiting;
        _logger = logger ?? NullLogger.Instance;
        Directory.CreateDirectory(_directory);
        if (protect)
        {
            var (kept, detail) = ProtectedFolder.Apply(_directory);
            IsProtected = kept;
            ProtectionDetail = detail;
            if (!IsProtected)
                _logger.LogWarning(
                    "Window store is NOT protected at {Root}. {Detail}", _directory, ProtectionDetail);
        }
    }

    /*
     * Whether the folder protection was applied.
     */
    public bool IsProtected { get; }

    /*
     * Where the folder is.
     */
    public string Root => _directory;

    private string PathFor(string id) => Path.Combine(_directory, id + ".json");

    /*
     * The id also names the FILE, so it has to be a name and nothing else: no separator, no ".." -- those would
     * choose WHERE the file is written or remove a different detection's window.
     */
    private static bool IsSafeId(string? id) =>
        !string.IsNullOrWhiteSpace(id) && id.Length <= 128 &&
        id.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /*
     * Writes via a temp file and an atomic move: a crash mid-write leaves either the
     * old file or nothing, never a half-written window that would fail to load.
     */
    public void Save(StoredWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // An unacceptable id is ignored rather than thrown, and nothing is logged.
        if (!IsSafeId(window.Id)) return; // not one of ours, nothing to keep
        try
        {
            var path = PathFor(window.Id);
            // The temp name ends in ".tmp" rather than ".json", so Ids and Trim never see it.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(window, Json));
            File.Move(temporary, path, overwrite: true);
            // Trimming runs only after a successful move, so the new window is counted with the
            // rest.
            Trim();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception,
                "Could not keep the window of detection {Id}; its explanation will not survive a restart.", window.Id);
        }
    }

    /*
     * A null for one that does not exist OR cannot be read.
     */
    public StoredWindow? TryLoad(string id)
    {
        if (!IsSafeId(id)) return null;
        try
        {
            var path = PathFor(id);
            // A file holding the JSON literal null also yields null.
            return File.Exists(path) ? JsonSerializer.Deserialize<StoredWindow>(File.ReadAllText(path)) : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(exception, "The kept window of detection {Id} is unreadable.", id);
            return null;
        }
    }

    public bool Has(string id) => IsSafeId(id) && File.Exists(PathFor(id));

    public void Delete(string id)
    {
        if (!IsSafeId(id)) return;
        // Deleting a file that does not exist does not throw.
        try { File.Delete(PathFor(id)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { _logger.LogDebug(exception, "Could not delete the kept window of {Id}.", id); }
    }

    /*
     * The ids kept on disk: filename = id, so no document needs reading. Returned as a
     * snapshot so the caller may delete while iterating.
     */
    public IReadOnlyList<string> Ids()
    {
        try
        {
            var ids = new List<string>();
            // Any "*.json" file is listed, even one whose name would fail IsSafeId; TryLoad and
            // Delete then ignore it.
            ids.AddRange(Directory.EnumerateFiles(_directory, "*.json")
                                  .Select(Path.GetFileNameWithoutExtension));
            return ids.AsReadOnly();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable directory reads as empty rather than failing the caller.
            return Array.Empty<string>();
        }
    }

    /*
     * Enforces the capacity by evicting the oldest first. Entries still waiting for
     * their explanation are spared: ordinary entries go first, and an entry still
     * waiting is evicted only when there are more than CEILING of them.
     */
    private void Trim()
    {
        // Only "*.json" is counted, so a leftover ".tmp" file never counts toward the capacity and
        // is never trimmed here.
        var files = new DirectoryInfo(_directory).GetFiles("*.json");
        if (files.Length <= _capacity) return;
        // Age is the last write, so saving an id again makes it the youngest.
        var byAge = files.OrderBy(f => f.LastWriteTimeUtc).ToList();
        // Without a predicate nothing counts as waiting, and the trimming is plain oldest-first
        // down to capacity.
        var waiting = _stillWaiting is null
            ? new HashSet<FileInfo>()
            : byAge.Where(f => _stillWaiting(Path.GetFileNameWithoutExtension(f.Name))).ToHashSet();
        var surplus = files.Length - _capacity;
        // Only the oldest non-waiting files, up to the surplus, are taken; fewer may be available,
        // and then the directory stays above capacity.
        var regular = byAge.Where(f => !waiting.Contains(f)).Take(surplus).ToList();
        // Waiting entries are deleted only for the excess above the ceiling once the regular ones
        // are gone. With capacity 500 and ceiling 600: 510 files with 300 waiting give surplus 10,
        // ten regular deletions and max(0, 510 - 10 - 600) = 0 waiting ones; 700 files all waiting
        // give no regular deletions and 100 waiting ones.
        var waitingToDelete = Math.Max(0, files.Length - regular.Count - _ceiling);
        foreach (var file in regular.Concat(byAge.Where(waiting.Contains).Take(waitingToDelete)))
        {
            try
            {
                file.Delete();
                // The counter and warning cover only deletions that succeeded.
                if (waiting.Contains(file))
                {
                    Interlocked.Increment(ref _waitingTrimmed);
                    _logger.LogWarning(
                        "The kept window of {Id} was deleted while its explanation was still waiting: more than {Ceiling} " +
                        "windows were waiting. A restart now would lose that explanation.",
                        Path.GetFileNameWithoutExtension(file.Name), _ceiling);
                }
            }
            catch (IOException) { }
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}
