using System.Collections.Concurrent;

namespace GalvaLia.Detection.ClamAV;

/// <summary>
/// Limits how often a path is re-offered for scanning: once per cooldown
/// window, not once per notification. Executables are never deferred, and a
/// cooldown of zero or less disables the limit.
///</summary>
public sealed class RescanCooldown
{
    private long _deferred;
    public long Deferred => Interlocked.Read(ref _deferred);

    private readonly TimeSpan _cooldown;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastOffered =
        new(StringComparer.OrdinalIgnoreCase);

    public RescanCooldown(TimeSpan cooldown) => _cooldown = cooldown;

    /// <summary>True when this path must keep waiting.</summary>
    public bool MustWait(string path, DateTimeOffset now)
    {
        // Executables skip the cooldown entirely and are offered on every quiet pass.
        if (_cooldown <= TimeSpan.Zero || ScanQueue.Rank(path) == ScanPriority.Executable)
            return false;

        // A path with no record has never been offered, or its record was pruned, and goes through
        // at once.
        if (_lastOffered.TryGetValue(path, out var last) && now - last < _cooldown)
        {
            Interlocked.Increment(ref _deferred);
            return true;
        }
        return false;
    }

    /// <summary>Record that a file has been offered for scanning.</summary>
    public void Offered(string path, DateTimeOffset now)
    {
        _lastOffered[path] = now;

        // Entries accumulate over a session; drop any whose window has
        // lapsed so the dictionary does not grow without bound.
        if (_lastOffered.Count > 10_000)
        {
            foreach (var stale in _lastOffered
                .Where(kv => now - kv.Value >= _cooldown)
                .Select(kv => kv.Key)
                .ToList())
                _lastOffered.TryRemove(stale, out _);
        }
    }
}
