using GalvaLia.Engine.Contract;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// The words the scan page prints beside its counts, derived from the result
/// rather than assembled in the view.
/// </summary>
public static class ScanNotes
{
    /// <summary>The files the result lists as unexamined, de-duplicated.</summary>
    public static int FilesListed(EngineCommandResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Example: three entries naming "C:\a.exe", "c:\A.EXE" and "C:\b.dll" count as 2.
        return result.UnexaminedFiles.Select(u => u.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }

    /// <summary>
    /// The sentence naming the log, or nothing. Quiet exactly when the two
    /// agree - a fully written list has nothing to point past - and the
    /// counts come from the answer, so the printed count could not disagree
    /// with the file it names.
    /// </summary>
    public static string Unexamined(EngineCommandResult result, string engineLogPath)
    {
        ArgumentNullException.ThrowIfNull(result);
        int listed = FilesListed(result);
        // A sentence appears only when some files are listed and the engine's total is larger;
        // with nothing listed, or a complete list, it returns empty.
        return listed > 0 && result.UnexaminedFileCount > listed
            ? $"The first {listed} of {result.UnexaminedFileCount:N0} files are listed here; every one is named in {engineLogPath}."
            : "";
    }

    /// <summary>
    /// The path a row should show - its own, while there is one.
    /// </summary>
    public static string PathToShow(string? current, string? lastPath) =>
        string.IsNullOrWhiteSpace(current) && !string.IsNullOrWhiteSpace(lastPath)
            ? lastPath
            : current ?? "";

    /// <summary>
    /// The paths of the rows that can no longer be acted on, de-duplicated, so
    /// one file named by several rows is declared once.
    /// </summary>
    public static IReadOnlyList<string> ToDeclare(
        IEnumerable<(string Path, bool CanAct)> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // Only rows that cannot act are kept, and paths that differ only in case collapse to the
        // first seen.
        return [.. rows.Where(r => !r.CanAct)
            .Select(r => r.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }
}
