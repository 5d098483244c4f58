namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// Carries surviving rows forward across a poll, rather than replacing the
/// collection - and says so with <c>Item2</c>, so an unchanged poll is told
/// apart from a genuinely empty snapshot.
/// </summary>
public static class RowKeeping
{
    public static (IReadOnlyList<T> Rows, bool Changed) Keep<T>(
        IReadOnlyList<T>? shown,
        IReadOnlyList<T> incoming,
        Func<T, string> key) where T : class
    {
        ArgumentNullException.ThrowIfNull(incoming);
        ArgumentNullException.ThrowIfNull(key);

        // Same rows in the same order: nothing to do, and nothing to mean.
        // A rebuild here is what killed clicks between polls.
        if (shown is not null && shown.Select(key).SequenceEqual(
                incoming.Select(key), StringComparer.OrdinalIgnoreCase))
        {
            // The very list the caller passed comes back, with Changed false, so the bound
            // collection is left alone.
            return (shown, false);
        }

        var old = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first row for a duplicate key; later duplicates in the shown list are
        // never carried forward.
        foreach (T row in shown ?? [])
        {
            old.TryAdd(key(row), row);
        }

        // The order follows the incoming list; rows already shown keep their instance, new keys
        // take the incoming object, and dropped keys disappear.
        IReadOnlyList<T> rows = [.. incoming.Select(row =>
            old.TryGetValue(key(row), out T? kept) ? kept : row)];
        return (rows, true);
    }
}
