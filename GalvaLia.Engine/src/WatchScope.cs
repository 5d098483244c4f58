using System.IO;
using System.Linq;

namespace GalvaLia.Engine;

/// <summary>The machine-wide scope line embedded in an offline-capture backend's detail string.</summary>
/// <remarks>
/// The detail carries the watched directories after a fixed marker, so a later check can recover the
/// watch set from the detail instead of inferring it. No rule count is claimed.
/// </remarks>
public static class WatchScope
{
    private const string Marker = " -- watching ";
    private const string Separator = ", ";

    /// <summary>The detail string carrying the watch set as found at startup.</summary>
    public static string Detail(string version, IEnumerable<string> watched)
    {
        ArgumentNullException.ThrowIfNull(watched);

        // The version is written as given, so a version that contains the marker would confuse
        // Parse.
        return version + Marker + string.Join(Separator, watched);
    }

    /// <summary>Recovers the watch set from a detail produced by <see cref="Detail"/>.</summary>
    /// <remarks>
    /// A <c>null</c> does not by itself mean nothing is in scope: it is returned for an empty detail, a
    /// detail without the marker, and a marker followed by no entries. Anything after the first
    /// <c>"; "</c> is not part of the list.
    /// </remarks>
    public static IReadOnlyList<string>? Parse(string? detail)
    {
        if (string.IsNullOrEmpty(detail))
        {
            return null;
        }

        // The first occurrence of the marker is used, so text after it belongs to the list.
        var at = detail.IndexOf(Marker, StringComparison.Ordinal);
        if (at < 0)
        {
            return null;
        }

        var rest = detail[(at + Marker.Length)..];
        // A "; " suffix ends the list, which lets other text follow the watch set in the same
        // detail.
        var cut = rest.IndexOf("; ", StringComparison.Ordinal);
        if (cut >= 0)
        {
            rest = rest[..cut];
        }

        var watched = rest
            .Split(Separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        return watched.Count == 0 ? null : watched;
    }

    /// <summary>
    /// The watched root that contains <paramref name="target"/>, or <c>null</c> when none does.
    /// </summary>
    public static string? CoveringRoot(IEnumerable<string> roots, string target)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        var full = Normalise(target);
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            var watched = Normalise(root);
            // A trailing separator is needed so C:\Data does not cover C:\Database.
            var boundary = Path.EndsInDirectorySeparator(watched) ? watched : watched + Path.DirectorySeparatorChar;

            if (full.Equals(watched, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
            {
                // The root is returned as given, not normalised, and the first covering root wins,
                // so order matters when roots nest.
                return root;
            }
        }

        return null;
    }

    /// <summary>
    /// GetFullPath resolves relative paths against the current directory and collapses ".."
    /// segments before the comparison.
    /// </summary>
    private static string Normalise(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
