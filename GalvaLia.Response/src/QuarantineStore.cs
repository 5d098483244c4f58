using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Response;

/// <summary>
/// The on-disk store an action is reversible out of.
///
/// Two directories under one root: <c>files\</c> holds the bytes, AND ONLY
/// the bytes, under their own generated id; <c>meta\</c> holds the record of
/// where they came from. The split is the whole point of the layout -- the
/// payloads stay byte-identical to what was taken, so they can be hashed,
/// verified, archived, or handed to an analyst without a parser first, and a
/// metadata file can be lost without losing the file it describes.
///
/// There is deliberately no index: the directory listing IS the index, the
/// same way the detection store is a directory of alerts. One fewer cache
/// that can fall out of step with what is actually on disk.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class QuarantineStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _root;
    private readonly ILogger _logger;
    /// <summary>
    /// The lock serialises metadata access only within this instance. Payload moves in
    /// QuarantineService happen outside it.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// False when ProtectedFolder.Apply reported failure. The store still works; only a warning is
    /// logged.
    /// </summary>
    public bool IsProtected { get; private set; }
    public string ProtectionDetail { get; private set; } = "";
    public string Root => _root;

    public QuarantineStore(string root, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = root;
        _logger = logger ?? NullLogger.Instance;

        // The folders are created before protection is applied, so the root exists when its access
        // rules are set.
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(FilesDirectory);
        Directory.CreateDirectory(MetadataDirectory);

        ApplyProtection();
    }

    private string FilesDirectory => Path.Combine(_root, "files");
    private string MetadataDirectory => Path.Combine(_root, "meta");

    /// <summary>True for a 32-character lower-case hexadecimal id -- the only shape an id will ever have.</summary>
    public static bool IsValidId(string? id)
        => id is { Length: 32 } && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Both path builders throw on a bad id instead of returning null, so no caller can splice an
    /// unchecked value into a path.
    /// </summary>
    public string PayloadPath(string id) => Path.Combine(FilesDirectory, Checked(id));
    private string MetadataPath(string id) => Path.Combine(MetadataDirectory, Checked(id) + ".json");

    /// <summary>
    /// An id is never spliced into a path whose shape it cannot write.
    ///
    /// Non-negotiable, because that id arrives OUTSIDE the process: it is decoded
    /// from an action file dropped into a folder that any ordinary account can
    /// write to. Without this guard a ticket carrying <c>..</c> could read, MOVE
    /// and DELETE anywhere the service can reach -- a privilege gate defeated by
    /// way of a trusted caller, the classic confused deputy. Threading a caller
    /// ACL through every read would punish the operator tooling to protect
    /// against an attacker; the id validator below does not.
    /// </summary>
    private static string Checked(string id)
    {
        if (!IsValidId(id))
            throw new ArgumentException(
                $"'{id}' is not a quarantine id.",
                nameof(id));
        return id;
    }

    private void ApplyProtection()
    {
        var (applied, detail) = ProtectedFolder.Apply(_root);
        IsProtected = applied;
        ProtectionDetail = detail;

        if (applied)
            _logger.LogInformation("Quarantine store protected at {Root}: {Detail}", _root, ProtectionDetail);
        else
            _logger.LogWarning(
                "Quarantine store is NOT protected at {Root}. {Detail}",
                _root, ProtectionDetail);
    }

    /// <summary>Persist an entry's metadata. The payload itself is never rewritten here.</summary>
    public void Save(QuarantineEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The write is not atomic, which is why readers below tolerate a record that fails to
        // parse.
        using (_gate.EnterScope())
            File.WriteAllText(MetadataPath(entry.Id), JsonSerializer.Serialize(entry, Json));
    }

    /// <summary>
    /// Drop an entry's metadata once its payload is DELETED (not restored). A
    /// deleted payload leaves nothing to be double-filed, so its old record may
    /// leave with it. An entry whose payload is still on disk keeps its record.
    /// </summary>
    public bool Forget(string id)
    {
        var metaPath = MetadataPath(id);
        using (_gate.EnterScope())
        {
            // A payload still on disk still owns its path: the record goes with
            // the payload, or the store would once again refuse a live file.
            if (File.Exists(PayloadPath(id)))
                return false;
            try
            {
                File.Delete(metaPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Quarantine metadata for {Id} could not be removed.", id);
            }
            // The result is true when the record ends up absent, including when it was never
            // there.
            return !File.Exists(metaPath);
        }
    }

    public QuarantineEntry? Get(string id)
    {
        // An invalid id returns null here rather than throwing, so an unknown or malformed id
        // reads the same to Restore and Delete.
        if (!IsValidId(id))
            return null;

        var path = MetadataPath(id);
        using (_gate.EnterScope())
        {
            if (!File.Exists(path)) return null;
            try { return JsonSerializer.Deserialize<QuarantineEntry>(File.ReadAllText(path)); }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Quarantine metadata for {Id} is unreadable.", id);
                return null;
            }
        }
    }

    /// <summary>
    /// The still-held entry for <paramref name="originalPath"/>, if any.
    /// </summary>
    /// <remarks>
    /// Lets the action runner tell "this file is gone and THIS PRODUCT took it" apart
    /// from "this file is gone because another program cleaned up Temp" in a
    /// single pass -- a file a stealer deletes itself produced no quarantine action, and
    /// before this the product could not see its own deletion of a file.
    /// </remarks>
    public QuarantineEntry? FindActiveByOriginalPath(string originalPath)
    {
        if (string.IsNullOrWhiteSpace(originalPath)) return null;
        // This is a linear scan that parses every record on each call. The match is
        // case-insensitive, like Windows paths.
        foreach (var e in List())
            if (!e.Released && string.Equals(e.OriginalPath, originalPath, StringComparison.OrdinalIgnoreCase))
                return e;
        return null;
    }

    public IReadOnlyList<QuarantineEntry> List()
    {
        using var _ = _gate.EnterScope();
        // A store whose meta folder was removed reads as empty rather than throwing.
        if (!Directory.Exists(MetadataDirectory))
            return [];

        var entries = new List<QuarantineEntry>();
        foreach (var file in Directory.EnumerateFiles(MetadataDirectory, "*.json"))
        {
            try
            {
                var entry = JsonSerializer.Deserialize<QuarantineEntry>(File.ReadAllText(file));
                if (entry is not null) entries.Add(entry);
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // An unreadable record must not hide readable ones.
                _logger.LogWarning(ex, "Skipping unreadable quarantine metadata {File}.", file);
            }
        }
        // Newest first, so with duplicate original paths FindActiveByOriginalPath returns the
        // latest active entry.
        return [.. entries.OrderByDescending(e => e.QuarantinedAt)];
    }
}
