using System.Collections.Concurrent;
using GalvaLia.Detection.Abstractions;

namespace GalvaLia.Engine;

/// <summary>
/// The files that came back clean, for as long as the rules underneath them
/// have not changed.
/// </summary>
public sealed class ScanVerdictCache(int capacity = ScanVerdictCache.DefaultCapacity)
{
    /// <summary>
    /// How many files are remembered.
    /// </summary>
    public const int DefaultCapacity = 250_000;

    private readonly Lock _gate = new();
    /// <summary>
    /// Keyed by path; the stored identity is what ties an entry to one version of the file.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileIdentity> _clean =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Read without the lock, so it may be off by a concurrent add.
    /// </summary>
    public int Count => _clean.Count;
    public int Invalidations { get; private set; }

    /// <summary>
    /// Opens a generation, clearing the cache when the stamp is new.
    /// </summary>
    public bool Begin(string? stamp)
    {
        // No generation, no cache: an unknown state must not become clean.
        if (string.IsNullOrWhiteSpace(stamp))
        {
            return false;
        }
        lock (_gate)
        {
            // Counted as an invalidation only when there was something to clear.
            if (!string.Equals(stamp, Stamp, StringComparison.Ordinal))
            {
                if (_clean.Count > 0)
                {
                    Invalidations++;
                }
                // Cleared before Stamp is set, inside the lock, so no reader sees the new stamp
                // with old entries.
                _clean.Clear();
                Stamp = stamp;
            }
        }
        return true;
    }

    public string Stamp { get; private set; } = "";

    /// <summary>True when this exact file was already read and condemned nothing.</summary>
    public bool IsKnownClean(string path, FileIdentity identity) =>
        _clean.TryGetValue(path, out var remembered) && remembered == identity;

    /// <summary>
    /// Remembers that this exact file was read and condemned nothing under the rules of
    /// <paramref name="stamp"/>.
    /// Returns false when the cache is full, or when the rules have changed since that scan began.
    /// </summary>
    public bool RememberClean(string path, FileIdentity identity, string stamp)
    {
        // Under the lock Begin clears in, so a verdict from an older generation cannot land
        // after the clear. Existing paths may still be updated when full.
        lock (_gate)
        {
            if (!string.Equals(stamp, Stamp, StringComparison.Ordinal)
                || (_clean.Count >= capacity && !_clean.ContainsKey(path)))
            {
                return false;
            }
            _clean[path] = identity;
            return true;
        }
    }

    /// <summary>Drops a path whose judgment may no longer hold.</summary>
    public void Forget(string path) => _clean.TryRemove(path, out _);
}
