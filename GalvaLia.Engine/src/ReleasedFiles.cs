using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvaLia.Response;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Engine;

/// <summary>
/// What this engine has let go, kept so that a restart does not forget it.
/// </summary>
public sealed class ReleasedFiles
{
    /// <summary>
    /// How long a release is honoured, because the file can come back as a different one.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// One JSON object per line, so an append never rewrites what is already there.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly string _path;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, ReleasedFile> _byKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// -1 matches no real file length, so the first RefreshIfChanged after the file appears always
    /// loads it.
    /// </summary>
    private long _loadedLength = -1;
    private readonly HashSet<string> _declaredPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _loadedWriteUtc;
    private int _version;

    public ReleasedFiles(string path, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        _logger = logger ?? NullLogger.Instance;
        Load();
    }

    /// <summary>
    /// Re-indexes every line over what is held, so an entry written twice resolves to the later
    /// line; nothing is cleared, so entries removed from the file by another process stay in
    /// memory.
    /// </summary>
    private void Load()
    {
        var file = new FileInfo(_path);
        if (!file.Exists)
        {
            return;
        }
        // Taken before reading, so a write that lands during the read changes length or time and
        // triggers another load next time.
        _loadedLength = file.Length;
        _loadedWriteUtc = file.LastWriteTimeUtc;
        foreach (var line in SharedRead(_path))
        {
            try
            {
                var entry = JsonSerializer.Deserialize<ReleasedFile>(line, Json);
                // A line needs a full 64-character hash, or to be a by-path entry, plus a path;
                // anything else is dropped without a warning.
                if (entry is not null
                    && (entry.Sha256?.Length == 64 || entry.IsByPath)
                    && !string.IsNullOrEmpty(entry.Path))
                {
                    Index(entry);
                }
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Skipping an unreadable line in {Path}.", _path);
            }
        }
    }

    /// <summary>
    /// Length plus last-write time is the change test, so another process's append or rewrite is
    /// picked up on the next call.
    /// </summary>
    private void RefreshIfChanged()
    {
        var file = new FileInfo(_path);
        if (file.Exists && (file.Length != _loadedLength || file.LastWriteTimeUtc != _loadedWriteUtc))
        {
            Load();
        }
    }

    /// <summary>
    /// The NUL separator keeps a path ending in hex digits from running into the hash; both halves
    /// are lower-cased to match the case-insensitive dictionary.
    /// </summary>
    private static string Key(string path, string sha256) =>
        Normal(path).ToLowerInvariant() + "\0" + sha256.ToLowerInvariant();

    /// <summary>
    /// One spelling of a path, so a file stays one file however a caller wrote it.
    /// </summary>
    private static string Normal(string path)
    {
        try
        {
            // Resolves relative segments against the current directory, so "a\..\b.exe" and the
            // full path become one key.
            return Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path the platform rejects is kept as written rather than thrown, so lookups on odd
            // input simply miss.
            return path;
        }
    }

    public int Count
    {
        get
        {
            using var _ = _gate.EnterScope();
            RefreshIfChanged();
            return _byKey.Count;
        }
    }

    /// <summary>The released entry for this exact file, or null.</summary>
    public ReleasedFile? Find(string path, string sha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
        using var _ = _gate.EnterScope();
        RefreshIfChanged();
        // Declarations never expire; restores last Lifetime from At, so one released 31 days ago
        // returns null though still stored.
        return _byKey.TryGetValue(Key(path, sha256), out var entry)
            && (entry.IsDeclaration || DateTimeOffset.Now - entry.At <= Lifetime)
                ? entry
                : null;
    }

    private void Index(ReleasedFile entry)
    {
        // Bumped on every indexed entry, reloads included, so a reader can tell the set may have
        // moved.
        _version++;
        // By-path entries may carry no hash and are keyed with an empty hash half.
        _byKey[Key(entry.Path, entry.Sha256 ?? "")] = entry;
        if (entry.IsDeclaration)
        {
            _declaredPaths.Add(Normal(entry.Path));
        }
        if (entry.IsByPath)
        {
            _byPath.Add(Normal(entry.Path));
        }
    }

    /// <summary>True if a person declared this path as one they run themselves.</summary>
    public bool IsDeclaredSafe(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        bool byPath;
        lock (_gate)
        {
            RefreshIfChanged();
            if (!_declaredPaths.Contains(Normal(path)))
            {
                return false;
            }
            byPath = _byPath.Contains(Normal(path));
        }
        // Hashed outside the lock so a large file does not hold every other caller; Find then
        // takes the lock again.
        var hash = HashOf(path);
        // An unreadable file falls back to whether the path was declared by path alone; a readable
        // one must match a declaration for its current bytes.
        return hash is null ? byPath : Find(path, hash) is { IsDeclaration: true };
    }

    /// <summary>True if the file's current bytes were declared safe at this path.</summary>
    public bool IsDeclaredByBytes(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        lock (_gate)
        {
            RefreshIfChanged();
            if (!_declaredPaths.Contains(Normal(path)))
            {
                return false;
            }
        }
        var hash = HashOf(path);
        // Unlike IsDeclaredSafe, an unreadable file never counts here.
        return hash is not null && Find(path, hash) is { IsDeclaration: true };
    }

    /// <summary>True if this path was declared safe by path alone and the file cannot be read now.</summary>
    public bool IsDeclaredUnreadable(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        lock (_gate)
        {
            RefreshIfChanged();
            if (!_byPath.Contains(Normal(path)))
            {
                return false;
            }
        }
        return HashOf(path) is null;
    }

    /// <summary>Takes back every restore of one file, and only that file's.</summary>
    public int ForgetRestores(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var target = Normal(path);
        using var _ = _gate.EnterScope();
        RefreshIfChanged();
        // Keys are gathered before the rewrite but removed only after it succeeds, so a failed
        // rewrite leaves memory and file agreeing.
        var keys = new List<string>();
        foreach (var (key, value) in _byKey)
        {
            // Declarations at the same path are kept; only restores are taken back.
            if (!value.IsDeclaration && string.Equals(Normal(value.Path), target, StringComparison.OrdinalIgnoreCase))
            {
                keys.Add(key);
            }
        }
        if (!File.Exists(_path))
        {
            return 0;
        }
        try
        {
            // Held across read and rewrite so no append from this process slips in between and is
            // lost.
            using var _turn = FileWriteQueue.Enter(_path);
            var kept = new List<string>();
            var taken = 0;
            foreach (var line in SharedRead(_path))
            {
                ReleasedFile? entry = null;
                try
                {
                    entry = JsonSerializer.Deserialize<ReleasedFile>(line, Json);
                }
                catch (JsonException)
                {
                }
                if (entry is not null && !entry.IsDeclaration && !string.IsNullOrEmpty(entry.Path)
                    && string.Equals(Normal(entry.Path), target, StringComparison.OrdinalIgnoreCase))
                {
                    taken++;
                    continue;
                }
                kept.Add(line);
            }
            if (taken == 0)
            {
                return 0;
            }
            // Renamed into place, so another process reading the file while
            // this runs reads all of it or none, which is why it is read in
            // share mode too.
            var next = _path + ".rewrite";
            File.WriteAllLines(next, kept);
            File.Move(next, _path, overwrite: true);
            foreach (var key in keys)
            {
                _byKey.Remove(key);
            }
            _version++;
            var written = new FileInfo(_path);
            // Recorded after the rename so the next RefreshIfChanged does not reload a file this
            // instance wrote itself.
            _loadedLength = written.Length;
            _loadedWriteUtc = written.LastWriteTimeUtc;
            return taken;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not rewrite {Path} without the restores of {File}.", _path, path);
            // -1 tells a failed rewrite apart from 0, nothing to take back.
            return -1;
        }
    }

    public int Version
    {
        get
        {
            using var _ = _gate.EnterScope();
            RefreshIfChanged();
            return _version;
        }
    }

    public int DeclaredCount
    {
        get
        {
            using var _ = _gate.EnterScope();
            RefreshIfChanged();
            return _declaredPaths.Count;
        }
    }

    public void Add(ReleasedFile entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.Path);
        lock (_gate)
        {
            RefreshIfChanged();
            // Indexed before the append, so if the write throws this instance honours an entry the
            // file lacks until a reload.
            Index(entry);
            var before = _loadedLength;
            var text = JsonSerializer.Serialize(entry, Json) + Environment.NewLine;
            using (FileWriteQueue.Enter(_path))
            {
                File.AppendAllText(_path, text);
            }
            var written = new FileInfo(_path);
            // Recorded only when the file grew by exactly this line, so a line another process
            // appended meanwhile is loaded on the next refresh.
            if (written.Length == Math.Max(before, 0) + Encoding.UTF8.GetByteCount(text))
            {
                _loadedLength = written.Length;
                _loadedWriteUtc = written.LastWriteTimeUtc;
            }
        }
    }

    /// <summary>Reads the file line by line, leaving it open to other readers and writers.</summary>
    private static IEnumerable<string> SharedRead(string path)
    {
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            yield return line;
        }
    }

    /// <summary>
    /// A file's SHA-256, or null when it cannot be read.
    /// </summary>
    public static string? HashOf(string path)
    {
        try
        {
            // Write and delete are shared so hashing a file in use by another process still
            // succeeds.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 81920, FileOptions.SequentialScan);
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
