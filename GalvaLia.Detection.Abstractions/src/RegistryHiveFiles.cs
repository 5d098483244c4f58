using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// Whether a path is a registry hive <b>file on disk</b> (or one of its transaction logs)
/// rather than some other file.
///
/// <para>
/// Whole-system hives are recognised under <c>%SystemRoot%\System32\config</c>; per-user
/// hives (<c>NTUSER.DAT</c>, <c>UsrClass.dat</c>, <c>dosvcState.dat</c>, the AppX
/// <c>User.dat</c> / <c>UserClasses.dat</c> / <c>settings.dat</c>) only at their own place
/// under a user profile, the system profile, or a service profile.
/// </para>
/// </summary>
public static class RegistryHiveFiles
{
    /// <summary>
    /// Whether <paramref name="path"/> is a hive file, with the Users and Windows directories
    /// resolved from the host.
    /// </summary>
    public static bool IsHiveFile(string? path)
        => IsHiveFile(path, DefaultProfiles.Value, DefaultWindows.Value);

    /// <summary>
    /// Whether <paramref name="path"/> is a hive file, with the given profiles directory and
    /// the host's Windows directory.
    /// </summary>
    public static bool IsHiveFile(string? path, string? profilesDirectory)
        => IsHiveFile(path, profilesDirectory, DefaultWindows.Value);

    /// <summary>
    /// Whether <paramref name="path"/> is a hive file.
    ///
    /// <para>
    /// <b>Case-insensitive</b> throughout: a path taken from a command line is free to be
    /// lower-cased.
    /// </para>
    ///
    /// <para>
    /// <paramref name="profilesDirectory"/> / <paramref name="windowsDirectory"/> are
    /// injectable so tests do not read the host's registry; an empty one matches nothing
    /// under it.
    /// </para>
    /// </summary>
    public static bool IsHiveFile(string? path, string? profilesDirectory, string? windowsDirectory)
    {
        // Null, empty or whitespace paths are rejected before GetFullPath, which would otherwise
        // throw.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string full;
        try
        {
            // GetFullPath resolves relative segments, so ".." in a command-line path cannot slip
            // past the directory comparisons below.
            full = Path.GetFullPath(path);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        var name      = Path.GetFileName(full);
        var directory = Path.GetDirectoryName(full);
        // A null directory means the path is a root, which holds no hive file.
        if (directory is null)
        {
            return false;
        }

        var roots = new Roots(Trim(profilesDirectory), Trim(windowsDirectory));

        // The directory must equal config exactly, so hives copied into subfolders of config do
        // not match.
        if (roots.Windows.Length > 0
            && string.Equals(directory, Path.Combine(roots.Windows, "System32", "config"), StringComparison.OrdinalIgnoreCase)
            && Array.Exists(SystemHives, hive => IsHiveOrItsLog(name, hive)))
        {
            return true;
        }

        // A prefix match, so NTUSER.DAT.LOG1 and similar log files are accepted along with the
        // hive itself.
        if (Starts(name, "NTUSER.DAT"))
        {
            return IsProfile(directory, roots);
        }

        if (Starts(name, "UsrClass.dat"))
        {
            return Under(directory, roots, "AppData", "Local", "Microsoft", "Windows");
        }

        if (Starts(name, "dosvcState.dat"))
        {
            return Under(directory, roots, "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "State");
        }

        // User.dat is checked only after the system hives, so the same file name can never match
        // both branches.
        if (Starts(name, "User.dat") || Starts(name, "UserClasses.dat"))
        {
            // The null segment is the package's own folder, whatever it is called.
            return Under(directory, roots, "AppData", "Local", "Packages", null, "SystemAppData", "Helium");
        }

        if (Starts(name, "settings.dat"))
        {
            return Under(directory, roots, "AppData", "Local", "Packages", null, "Settings");
        }

        return false;
    }

    /// <summary>
    /// Ending separators are stripped so that a root such as "C:\Users\" still equals the parent
    /// that GetDirectoryName returns.
    /// </summary>
    private static string Trim(string? directory)
        => string.IsNullOrWhiteSpace(directory) ? "" : Path.TrimEndingDirectorySeparator(directory);

    private static bool Starts(string name, string prefix)
        => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The hive itself, or a file named after it followed by <c>.</c> or <c>{</c> (its logs).</summary>
    private static bool IsHiveOrItsLog(string name, string hive)
        => Starts(name, hive) && (name.Length == hive.Length || name[hive.Length] is '.' or '{');

    /// <summary>Whether <paramref name="directory"/> is a user, system or service profile.</summary>
    private static bool IsProfile(string? directory, Roots roots)
    {
        if (directory is null)
        {
            return false;
        }

        // A user profile is any direct child of the profiles root; the name of the child folder is
        // not checked.
        var parent = Path.GetDirectoryName(directory);
        if (roots.Profiles.Length > 0 && string.Equals(parent, roots.Profiles, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return roots.Windows.Length > 0
            && (string.Equals(directory, Path.Combine(roots.Windows, "System32", "config", "systemprofile"), StringComparison.OrdinalIgnoreCase)
                || string.Equals(parent, Path.Combine(roots.Windows, "ServiceProfiles"), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether <paramref name="directory"/> ends in <paramref name="parts"/> (a <c>null</c>
    /// part matches any name) and what lies above them is a profile.
    /// </summary>
    private static bool Under(string? directory, Roots roots, params string?[] parts)
    {
        var current = directory;
        // The walk compares from the innermost folder outward, one parent per part, then checks
        // that what remains above them is a profile.
        for (var index = parts.Length - 1; index >= 0; current = Path.GetDirectoryName(current), index--)
        {
            if (current is null)
            {
                return false;
            }

            var leaf = Path.GetFileName(current);
            // An empty leaf means the walk reached a drive root before using up all the parts.
            if (leaf.Length == 0)
            {
                return false;
            }

            var expected = parts[index];
            if (expected is not null && !string.Equals(leaf, expected, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return IsProfile(current, roots);
    }

    private static string ResolveWindowsDirectory()
    {
        try
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // On a platform with no Windows folder this yields "", which disables every check
            // against the Windows directory.
            return string.IsNullOrWhiteSpace(windows) ? "" : windows;
        }
        catch (PlatformNotSupportedException)
        {
            return "";
        }
    }

    private static string ResolveProfilesDirectory()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            // Any failure to read the value leaves "", so only the system and service profiles can
            // match.
            if (key?.GetValue("ProfilesDirectory") is string { Length: > 0 } profiles)
            {
                return Environment.ExpandEnvironmentVariables(profiles);
            }
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
        }

        return "";
    }

    /// <summary>
    /// Resolved once per process on first use; later changes to the host's settings are not seen.
    /// </summary>
    private static readonly Lazy<string> DefaultProfiles = new(ResolveProfilesDirectory);

    private static readonly Lazy<string> DefaultWindows = new(ResolveWindowsDirectory);

    /// <summary>The whole-system hives kept under <c>%SystemRoot%\System32\config</c>.</summary>
    private static readonly string[] SystemHives =
    {
        "SYSTEM", "SOFTWARE", "SAM", "SECURITY", "DEFAULT", "BBI", "COMPONENTS", "DRIVERS", "ELAM",
    };

    private readonly record struct Roots(string Profiles, string Windows);
}
