using System.Text.Json;
using GalvaLia.Engine.Contract;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Engine;

/// <summary>
/// The files a declaration made the engine forget, one JSON line each beside the release records,
/// so a view that connects later (or after a restart) drops the same records.
/// </summary>
public sealed class ForgottenFiles
{
    private readonly string _path;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();
    private readonly List<ForgottenFile> _entries = [];

    public ForgottenFiles(string path, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        _logger = logger ?? NullLogger.Instance;
        // A missing file means nothing has been forgotten yet. The first Add creates it, because
        // AppendAllText creates a file that does not exist.
        if (!File.Exists(path)) return;
        try
        {
            foreach (var line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    // A line holding the JSON literal null deserializes to null, and the pattern
                    // skips it instead of adding a null entry.
                    if (JsonSerializer.Deserialize<ForgottenFile>(line) is { } entry) _entries.Add(entry);
                }
                catch (JsonException) { /* a line cut short by a crash is skipped */ }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Lines read before the failure stay loaded, so the engine starts with a partial list
            // rather than failing.
            _logger.LogWarning(e, "Could not read the forgotten-file records at {Path}.", path);
        }
    }

    /// <summary>Every file forgotten, oldest first.</summary>
    public IReadOnlyList<ForgottenFile> Snapshot()
    {
        // The copy lets callers enumerate without holding the gate while Add keeps appending.
        using (_gate.EnterScope()) return [.. _entries];
    }

    public void Add(ForgottenFile entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        using (_gate.EnterScope())
        {
            // The entry is kept in memory even if the write below fails, so this process still
            // drops the record. Only a restart would lose it.
            _entries.Add(entry);
            try
            {
                // Appending under the gate keeps two concurrent adds from interleaving their lines
                // in the file.
                File.AppendAllText(_path, JsonSerializer.Serialize(entry) + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(e, "Could not record the forgotten file {File} at {Path}.", entry.Path, _path);
            }
        }
    }
}
