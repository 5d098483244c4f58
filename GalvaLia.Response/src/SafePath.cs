namespace GalvaLia.Response;

using System.Runtime.Versioning;

/// <summary>
/// Finds whether a path passes through something that redirects it, before any read or write is
/// made through that path.
///
/// <see cref="Directory.CreateDirectory(string)"/> does not refuse a path that is a junction, a
/// symbolic link or a mount point: it returns normally and the product carries on writing through
/// it, and a file that is genuinely a link looks identical to one that is not. What is wrong with
/// one is that following it hands the product's read-to-write access to a file that is not where
/// the product thinks it is.
///
/// Kept here rather than on the core contracts because the test of a link is an operating-system
/// call, and a contracts assembly has none.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SafePath
{
    /// <summary>
    /// The first component of <paramref name="path"/> that is actually a link, or null when there
    /// is none.
    ///
    /// The path need not exist yet: an adoption that would be created through a redirected
    /// directory has to be refused before the directory is created, not after a write has already
    /// followed the link. Only the components that exist are inspected, because the point is what
    /// the write would pass through.
    ///
    /// The drive root is not inspected. It is a component of every path, including the ordinary
    /// ones, so checking it would refuse everything; a mapped drive reads as a directory, not a
    /// link, so this loses nothing in practice.
    /// </summary>
    public static string? FirstLink(string path)
    {
        // Relative paths are resolved against the current directory by GetFullPath.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        var walked = root;

        // Both separator kinds are split on, and empty pieces are dropped, so "a//b" walks "a" and
        // then "b".
        foreach (var part in full[root.Length..].Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
        {
            walked = Path.Combine(walked, part);

            // FileInfo for a file and DirectoryInfo for a directory, so that the flag read below is
            // about the object that is actually there rather than about a wrong guess at what it is.
            // Exists on a FileInfo reports "a file or nothing" and would never see a path that has
            // become a directory.
            FileSystemInfo candidate = Directory.Exists(walked) ? new DirectoryInfo(walked) : new FileInfo(walked);

            // A component that does not exist cannot redirect anything. Every component below it
            // is also missing, so each of them is skipped as well.
            if (!candidate.Exists) continue;

            try
            {
                // LinkTarget is not null for symbolic links and junctions, and that is what makes
                // a component count as a link here.
                if (candidate.LinkTarget is not null) return walked;
            }
            catch (IOException)
            {
                // Getting this far means the entry is there, and the most likely reason to be unable
                // to tell is that it is a link: an unresolved reparse point with nothing left for
                // the operating system to resolve it to. One that cannot be examined is treated as
                // a link.
                return walked;
            }
        }

        return null;
    }
}
