namespace GalvaLia.Service;

/// <summary>
/// Where the installed service finds the engine's content and keeps its data.
/// </summary>
public static class ServiceLayout
{
    /// <summary>
    /// The folder this copy was INSTALLED AT, or null when it was not (a pushed build, bin/Release,
    /// a loose zip).
    /// </summary>
    public static string? InstallRoot(string baseDirectory)
    {
        // The install root is the parent of the base directory: a binary in C:\X\x64\ gives C:\X,
        // accepted only if C:\X\rules exists. Trimming the trailing separator makes GetParent step
        // up one real level instead of returning the directory itself.
        var root = Directory.GetParent(Path.TrimEndingDirectorySeparator(baseDirectory))?.FullName;
        return root is not null && Directory.Exists(Path.Combine(root, "rules")) ? root : null;
    }

    /// <summary>
    /// The folder that holds the engine's content, searched from the running binary's location.
    /// </summary>
    public static string FindContentRoot() => FindContentRoot(out _);

    /// <summary>
    /// As <see cref="FindContentRoot()"/>, and SAYS what it found and why.
    /// </summary>
    public static string FindContentRoot(out string note) =>
        ResolveContentRoot(AppContext.BaseDirectory,
            Environment.GetEnvironmentVariable("AEGIS_CONTENT_ROOT"), out note);

    /// <summary>
    /// The resolution, with both inputs injectable so the precedence is a testable, named decision.
    /// </summary>
    /// <param name="baseDirectory">The process base directory.</param>
    /// <param name="configured">The AEGIS_CONTENT_ROOT value, if any.</param>
    /// <param name="note">The precedence note to log, or empty when nothing notable happened.</param>
    /// <remarks>
    /// WHEN THE INSTALL IS INTACT, INSTALLED CONTENT WINS AND A CONFIGURED ROOT IS IGNORED, WITH A
    /// NAMED LOG NOTE. Dev runs (no installed layout above the binary) still consume the variable.
    /// </remarks>
    public static string ResolveContentRoot(string baseDirectory, string? configured, out string note)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        // A configured root counts only when it holds rules/; a set variable that points nowhere
        // usable behaves as if unset and produces no note.
        var hasConfigured = !string.IsNullOrWhiteSpace(configured) &&
                            Directory.Exists(Path.Combine(configured, "rules"));

        // A published install: the binary sits in <root>/x64/, so the parent holds rules/.
        var installed = Directory.GetParent(Path.TrimEndingDirectorySeparator(baseDirectory))?.FullName;
        // This repeats the test in InstallRoot, so the content root and the own-program folder
        // agree on whether this is an installed copy.
        if (installed is not null && Directory.Exists(Path.Combine(installed, "rules")))
        {
            // The note is non-empty only when a usable configured root is overridden, which is
            // what the worker logs as a warning.
            note = hasConfigured
                ? $"AEGIS_CONTENT_ROOT={configured} is set but IGNORED: this is an installed copy, " +
                  $"and it runs on the content it was installed with at {installed}"
                : "";
            return installed;
        }

        // A development run honours the configured root.
        if (hasConfigured)
        {
            note = $"content from AEGIS_CONTENT_ROOT={configured} (not an installed layout)";
            return configured!;
        }

        note = "";
        // Development: walk upwards until a directory holds rules/.
        for (var directory = new DirectoryInfo(baseDirectory);
             directory is not null;
             directory = directory.Parent)
        {
            // Each level checks its own rules/ before a nested GalvaLia/rules, so the nearer match
            // wins; the walk ends past the filesystem root, when Parent is null.
            if (Directory.Exists(Path.Combine(directory.FullName, "rules")))
            {
                return directory.FullName;
            }

            var nested = Path.Combine(directory.FullName, "GalvaLia");
            if (Directory.Exists(Path.Combine(nested, "rules")))
            {
                return nested;
            }
        }

        // No content found — the engine records the rule-load error and degrades gracefully.
        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// The engine's evidence directory.
    /// </summary>
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalvaLia");

    public static string JournalPath { get; } = Path.Combine(DataRoot, "detections.jsonl");
    /// <summary>The record of response actions.</summary>
    public static string AuditPath { get; } = Path.Combine(DataRoot, "actions.jsonl");
    /// <summary>The durable suspension register.</summary>
    public static string SuspensionRegisterPath { get; } = Path.Combine(DataRoot, "suspended.jsonl");

    /// <summary>
    /// The engine's window-store directory, under the common data root.
    /// </summary>
    public static string WindowStorePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalvaLia", "windows");

    /// <summary>
    /// The folder the service's log files are written to.
    /// </summary>
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalvaLia", "logs");
}
