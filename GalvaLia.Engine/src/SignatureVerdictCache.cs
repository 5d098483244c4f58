using GalvaLia.Detection.Abstractions;

namespace GalvaLia.Engine;

/// <summary>
/// Remembers the most recent "is this file signed by Microsoft" verdict per path,
/// keyed on the file's identity.
/// </summary>
/// <remarks>
/// A file that changes changes identity, so it is checked fresh. A newly added file
/// misses and is checked at once.
/// </remarks>
public sealed class SignatureVerdictCache(int capacity = SignatureVerdictCache.DefaultCapacity)
{
    /// <summary>
    /// How many verdicts are remembered.
    /// </summary>
    public const int DefaultCapacity = 250_000;

    private long _hits;
    private long _checks;
    private readonly int _capacity = capacity;

    // One verdict per path, no locking, because the worst a race does is run the
    // check twice and store the same answer.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (FileIdentity Identity, bool Signed)> _known = new(StringComparer.OrdinalIgnoreCase);

    public int Count => _known.Count;
    public long Hits => Interlocked.Read(in _hits);
    public long Checks => Interlocked.Read(in _checks);

    public bool IsSignedByMicrosoft(
        string path,
        Func<string, bool> check,
        Func<string, FileIdentity?>? identity = null)
    {
        ArgumentNullException.ThrowIfNull(check);
        identity ??= FileIdentity.TryRead;

        // With no readable identity the verdict is neither served from nor stored in the cache.
        var before = identity(path);
        if (before is { } id && _known.TryGetValue(path, out var remembered) && remembered.Identity == id)
        {
            Interlocked.Increment(ref _hits);
            return remembered.Signed;
        }

        Interlocked.Increment(ref _checks);
        var signed = check(path);

        // Stored against the identity from before the check, and only when the
        // file did not change under it.
        if (before is { } b)
        {
            var after = identity(path);
            // Once at capacity only paths already known are refreshed; new ones are checked every
            // time.
            if (after == b && (_known.Count < _capacity || _known.ContainsKey(path)))
            {
                _known[path] = (b, signed);
            }
        }
        return signed;
    }
}
