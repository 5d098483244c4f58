using System.IO;
using GalvaLia.Common.Platform;

namespace GalvaLia.Engine;

/// <summary>
/// Whether a file's name mismatch may be read as a packaged rename rather than as malicious:
/// the file sits in a product's own folder under Program Files, the name it claims is not one
/// Windows ships, and the file itself carries a valid signature, checked now.
/// </summary>
public static class PackagedRename
{
    /// <summary>
    /// Empty folder results are dropped; an empty root would give the prefix "\" and match every
    /// rooted path.
    /// </summary>
    private static string[] Roots() => Array.FindAll(new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        // The native Program Files folder, also as seen by a 32-bit process.
        Environment.GetEnvironmentVariable("ProgramW6432") ?? "",
    }, r => r.Length > 0);

    /// <summary>
    /// Whether a claimed name is one Windows ships in System32 or SysWOW64. An empty or
    /// malformed name counts as one, so it never softens a mismatch.
    /// </summary>
    public static bool IsWindowsBinaryName(string? claimed)
    {
        // Blank names and names with invalid characters return true before Path.Combine, so they
        // count as Windows names and block a packaged rename.
        if (string.IsNullOrWhiteSpace(claimed) || claimed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return true;
        }
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return File.Exists(Path.Combine(windows, "System32", claimed))
               || File.Exists(Path.Combine(windows, "SysWOW64", claimed));
    }

    /// <summary>True when the path lies inside a folder of its own under a Program Files root.</summary>
    public static bool IsInProductFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception error) when (error is ArgumentException
                                             or NotSupportedException
                                             or PathTooLongException)
        { return false; }

        foreach (var root in ProgramFilesRoots)
        {
            // The trailing separator stops "Program Files" from matching "Program Files
            // Extra\...".
            var prefix = root.TrimEnd('\\') + "\\";
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // Directly in the root is not enough: the file must sit in a product's own folder.
            var rest = full[prefix.Length..];
            // A separator after the first character means there is at least one folder between the
            // root and the file; a file directly in the root has none.
            if (rest.IndexOf('\\', StringComparison.Ordinal) > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Whether the file at <paramref name="path"/>, judged against the name
    /// <paramref name="claimed"/>, is a packaged rename. The signature check and the Windows
    /// name check can be replaced, for tests.
    /// </summary>
    public static bool Applies(
        string? path,
        string? claimed,
        Func<string, SignatureState>? signature = null,
        Func<string, bool>? isWindowsBinary = null)
    {
        // Both values are required; a missing claimed name never counts as a packaged rename.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(claimed)) return false;
        if (!IsInProductFolder(path)) return false;

        Func<string, bool> windowsName = isWindowsBinary ?? IsWindowsBinaryName;
        // The name check runs before the signature check, so a Windows name is refused without
        // paying for verification.
        if (windowsName(claimed)) return false;

        Func<string, SignatureState> check = signature ?? Authenticode.Check;
        // Only Valid passes; any other signature state is treated as a real mismatch.
        return check(path) == SignatureState.ValidlySigned;
    }

    /// <summary>
    /// The roots are computed once, when the type is initialised, so later environment changes are
    /// not seen.
    /// </summary>
    private static readonly string[] ProgramFilesRoots = Roots();
}
