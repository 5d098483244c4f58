using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GalvaLia.Detection.ClamAV;

/// <summary>
/// Recognises and, above all, authenticates the scan-relay scratch file.
///
/// <para>The file's name is no authority by itself — any local account may
/// create <c>clamav-&lt;guid&gt;.tmp</c> anywhere, so a content scan that
/// passed on the name alone would let a process launder a detection simply
/// by writing the file somewhere under its own ACL. The owner is the proof:
/// SYSTEM (the scan account) or Administrators. A file YOU own keeps its
/// dangerous extension and still scans, just like any other file.</para>
/// </summary>
/// <remarks>
/// Kept as a pure function so the security-relevant rule can be checked
/// without standing up the whole engine.
/// </remarks>
[SupportedOSPlatform("windows")]
public static partial class ScannerScratch
{
    private static readonly SecurityIdentifier System =
        new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Administrators =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// True when <paramref name="path"/> is, or lies inside, a relay file: a
    /// <c>clamav-&lt;32hex&gt;[.tmp]</c> scratch file, or ClamAV's own
    /// <c>html-tmp.&lt;token&gt;</c> normalisation scratch. <b>The name is
    /// necessary but never sufficient</b> — anyone could lay it down — so the
    /// owner is the authenticator: SYSTEM (the scan account) or Administrators.
    /// </summary>
    public static bool IsScratch(string path) => IsScratch(path, OwnerOf);

    public static bool IsScratch(string path, Func<string, SecurityIdentifier?> owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        // An empty path names no file, so it can never be scratch.
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Walk up the path to the nearest component that carries a relay
        // name: scratch nested inside a relay file is relay traffic too. The
        // owner of that component decides.
        var current = path.TrimEnd('\\', '/');
        while (!string.IsNullOrEmpty(current))
        {
            // The first relay-named component found while walking up decides the outcome;
            // ancestors above it are never consulted.
            if (ScratchName().IsMatch(Path.GetFileName(current)))
            {
                var who = owner(current);
                // Only these two owners authenticate the name; any other owner, or an owner that
                // could not be read, leaves the path a normal scan candidate.
                return who is not null && (who.Equals(System) || who.Equals(Administrators));
            }

            var parent = Path.GetDirectoryName(current);
            // A root such as "C:\" yields null or itself here, which ends the walk without looping
            // forever.
            if (parent is null || parent == current)
            {
                break;
            }
            current = parent;
        }

        return false;
    }

    /// <summary>
    /// The file's (or, for a directory, the folder's) owner SID, or null when
    /// it cannot be read.
    /// </summary>
    public static SecurityIdentifier? OwnerOf(string path)
    {
        try
        {
            ObjectSecurity security = Directory.Exists(path)
                ? new DirectoryInfo(path).GetAccessControl(AccessControlSections.Owner)
                : new FileInfo(path).GetAccessControl(AccessControlSections.Owner);
            // A null or non-SID owner falls through to null, which the caller treats as "not
            // proven".
            return security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        }
        // An unreadable ACL proves nothing → the file is a normal candidate
        // again.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SystemException)
        {
            return null;
        }
    }

    /// <summary>
    /// The match is anchored at both ends and applies to a single component, so
    /// "clamav-&lt;32hex&gt;.tmp.exe" or a longer prefix does not count as scratch.
    /// </summary>
    [GeneratedRegex(@"^(?:clamav-[0-9a-f]{32}(?:\.tmp)?|html-tmp\.[0-9a-f]{6,})$",
        RegexOptions.IgnoreCase)]
    private static partial Regex ScratchName();
}
