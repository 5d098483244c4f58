using System.Threading;

namespace GalvaLia.AICore.Scoring;

/// <summary>
/// The production frequency source: how often an image has been seen per host, fed
/// from the event stream rather than a fixed corpus — these scores depend on THIS
/// machine. <c>msedge.exe</c> is rare on a headless server and ordinary on a
/// workstation, which is exactly why the novelty model is retrained on local data.
/// </summary>
public sealed class InMemoryImageFrequencyTable : IImageFrequencyTable
{
    /// <summary>
    /// Ceiling on the rating of a genuine common Windows image, however rarely it has
    /// been seen on this host. Without it, first contact with <c>svchost.exe</c> on a
    /// fresh host would score a full 1.0 on rarity.
    /// </summary>
    private const float AllowListCeiling = 0.1f;

    private readonly Dictionary<(string Host, string Image), int> _counts = new();

    /// <summary>
    /// Guards <see cref="_counts"/>: this is get-modify-set, so concurrent callers
    /// would lose counts.
    /// </summary>
    private readonly Lock _gate = new();

    private readonly IReadOnlyList<string> _trustedRoots;

    /// <summary>
    /// Creates a table whose allow-list trusts the default roots; see
    /// <see cref="DefaultTrustedRoots"/>.
    /// </summary>
    public InMemoryImageFrequencyTable()
        : this(DefaultTrustedRoots())
    {
    }

    /// <summary>
    /// Creates a table that accepts the allow-list only for images running from under
    /// one of the directories in <paramref name="trustedRoots" />. Blank roots are
    /// ignored.
    /// </summary>
    public InMemoryImageFrequencyTable(IReadOnlyList<string> trustedRoots)
    {
        ArgumentNullException.ThrowIfNull(trustedRoots);
        // Each root is normalised to end in one backslash, so "C:\Windows" does not also match
        // "C:\WindowsEvil\" in the prefix test.
        _trustedRoots = trustedRoots
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r.TrimEnd('\\') + "\\")
            .ToList();
    }

    /// <summary>
    /// Default allow-list roots, expanded on the host: the Windows directory and both
    /// Program Files directories.
    /// </summary>
    private static IReadOnlyList<string> DefaultTrustedRoots()
    {
        // Each folder is resolved on this host; an empty result is dropped as a blank root by the
        // constructor.
        return
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        ];
    }

    /// <inheritdoc />
    /// <remarks>
    /// Keyed on <c>Path</c> with a <c>Name</c> fallback, so two processes that share
    /// a short file name in different directories stay apart.
    /// </remarks>
    public float ObserveAndRate(string host, ImageSighting image)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(image.Name);

        int seenBefore;
        // Path wins over Name when present, and lower-casing makes the key case-insensitive, so
        // "C:\Windows\Svchost.exe" and "c:\windows\svchost.exe" share one count per host.
        var key = (host, (image.Path ?? image.Name).ToLowerInvariant());
        lock (_gate)
        {
            // Read and increment happen under one lock so two sightings at once both count.
            seenBefore = _counts.TryGetValue(key, out var c) ? c : 0;
            _counts[key] = seenBefore + 1;
        }

        // Rarity halves then shrinks with each prior sighting: 1.0 on first contact, 0.5 on the
        // second, 0.25 on the fourth; it never reaches zero.
        var rarity = 1.0f / (1 + seenBefore);
        // The allow-list only lowers a score, capping it at 0.1; an image seen often enough is
        // already below that and is left unchanged.
        return IsGenuineCommonImage(image) ? Math.Min(rarity, AllowListCeiling) : rarity;
    }

    /// <summary>
    /// The allow-list's decision, withheld unless the sighting's own metadata bears
    /// it out: the path must end in the image name and lie under a trusted root, and
    /// an original file name, where present, must match the image name.
    /// </summary>
    private bool IsGenuineCommonImage(ImageSighting image)
    {
        // Each check must pass before the name counts as common: a listed name alone, a missing
        // path, a path naming a different file or a path outside every trusted root all fall back
        // to the plain rarity.
        if (!CommonWindowsImages.Contains(image.Name) ||
            image.Path is not { Length: > 0 } imagePath ||
            !string.Equals(Path.GetFileName(imagePath), image.Name, StringComparison.OrdinalIgnoreCase) ||
            !_trustedRoots.Any(root => imagePath.StartsWith(root, StringComparison.OrdinalIgnoreCase)))
            return false;

        var originalName = image.OriginalFileName;
        // No original file name to compare is taken as agreement; only a present, differing name
        // rejects the image.
        if (originalName is not { Length: > 0 })
            return true;

        // Resource-only binaries report their original name with a .mui suffix.
        if (originalName.EndsWith(".mui", StringComparison.OrdinalIgnoreCase))
            originalName = originalName[..^4];

        // After the .mui suffix is removed, "svchost.exe.mui" compares equal to "svchost.exe".
        return string.Equals(originalName, image.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The Windows image names a lateral-movement tool would reuse as cover.
    ///
    /// Names are matched exactly; there is deliberately no <c>*</c> wildcard
    /// handling, so a name that merely fits a Windows shape is never exempt from the
    /// frequency feature.
    /// </summary>
    private static readonly HashSet<string> CommonWindowsImages =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "svchost.exe",
            "explorer.exe",
            "services.exe",
            "lsass.exe",
            "csrss.exe",
            "wininit.exe",
            "winlogon.exe",
            "smss.exe",
            "spoolsv.exe",
            "taskhostw.exe",
            "dwm.exe",
            "conhost.exe",
            "runtimebroker.exe",
            "sihost.exe",
            "ctfmon.exe",
            "searchindexer.exe",
            "dllhost.exe",
            "msedge.exe",
            "chrome.exe",
            "firefox.exe",
            "outlook.exe",
            "winword.exe",
            "excel.exe",
            "teams.exe",
            "notepad.exe",
            "cmd.exe",
            "powershell.exe",
            "rundll32.exe",
            "regsvr32.exe",
        };
}
