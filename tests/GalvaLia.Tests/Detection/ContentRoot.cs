/*
 * Finds the content folder once, on first use of Path. A non-empty AEGIS_CONTENT_ROOT wins.
 * Otherwise the search walks up the parent directories from the test binary's folder. It also
 * writes a fixed Sigma rule that only Sysmon can feed, so tests can check how the loader reports
 * rules whose telemetry is missing.
 */
namespace GalvaLia.Tests.Detection;

/// <summary>The repository's content/ folder: AEGIS_CONTENT_ROOT, else found above the test exe.</summary>
static class ContentRoot
{
    /// <summary>
    /// Set during static initialization, so if Find throws, the type fails to initialize and every
    /// test that touches ContentRoot fails.
    /// </summary>
    public static string Path { get; } = Find();

    /// <summary>Writes a rule only Sysmon feeds (process_access, event 10) into <paramref name="rules"/>: the shipped
    /// content holds none, since this machine has no Sysmon.</summary>
    public static void WriteSysmonOnlyRule(string rules) =>
        File.WriteAllText(System.IO.Path.Combine(rules, "proc_access_win_lsass_access.yml"), """
            title: A Process Opens LSASS Memory
            id: 0f4a9d63-2b7e-4c1a-8e35-6d9b0c2f4a71
            status: stable
            description: Another process opening lsass.exe with rights to read its memory, as credential dumpers do. Needs Sysmon (event 10).
            references:
                - https://attack.mitre.org/techniques/T1003/001/
            author: GalvaLia
            date: 2026-01-15
            tags:
                - attack.credential_access
                - attack.t1003.001
            logsource:
                category: process_access
                product: windows
            detection:
                selection:
                    TargetImage|endswith: '\lsass.exe'
                    GrantedAccess|contains:
                        - '0x1010'
                        - '0x1410'
                        - '0x1fffff'
                condition: selection
            level: high
            """);

    /// <summary>
    /// A folder counts only if it holds content/yara-rules, so an unrelated "content" folder is
    /// passed over, and the match nearest the binary wins.
    /// </summary>
    static string Find()
    {
        if (Environment.GetEnvironmentVariable("AEGIS_CONTENT_ROOT") is { Length: > 0 } set) return set;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(System.IO.Path.Combine(dir.FullName, "content", "yara-rules")))
                return System.IO.Path.Combine(dir.FullName, "content");
        // Reached only after the walk passes the filesystem root without a match.
        throw new DirectoryNotFoundException("no content/ folder above " + AppContext.BaseDirectory);
    }
}
