using System.Globalization;
using System.Text;
using GalvaLia.Engine;
using GalvaLia.Engine.Contract;

namespace GalvaLia.ManagementUI.Services;

/// <summary>
/// Attributes log entries to the forgotten files they vouch for - the
/// headers carry ids the human-readable text does not, so the match is the
/// id or the path and no heuristic is involved.
/// </summary>
public static class UiLogForget
{
    /// <summary>
    /// Removes the entries that name a forgotten file, echoing the kept text
    /// untouched so the lines that survive still carry their commentary.
    /// </summary>
    public static int Apply(string logPath, IReadOnlyList<ForgottenFile> forgotten)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);
        ArgumentNullException.ThrowIfNull(forgotten);
        // With no forgotten files, or no log on disk, nothing is read or written and the count is
        // 0.
        if (forgotten.Count == 0 || !File.Exists(logPath))
        {
            return 0;
        }

        // Entries, not lines: one record's body can run over several lines.
        var entries = new List<(DateTimeOffset? Stamp, List<string> Lines)>();
        foreach (string line in File.ReadAllLines(logPath))
        {
            DateTimeOffset? stamped = StampOf(line);
            // A leading unstamped line starts its own entry, so text before the first header is
            // kept rather than dropped.
            if (stamped is not null || entries.Count == 0)
            {
                entries.Add((stamped, new List<string> { line }));
            }
            else
            {
                entries[^1].Lines.Add(line);
            }
        }

        var kept = new StringBuilder();
        int removed = 0;
        foreach ((DateTimeOffset? at, List<string> lines) in entries)
        {
            string text = string.Join(Environment.NewLine, lines);
            // A stamped entry is removed only if it was written no later than the file was
            // forgotten; an unstamped one is judged by its text alone.
            bool gone = forgotten.Any(f => (at is null || at <= f.At) && Names(text, f));
            if (gone)
            {
                removed++;
            }
            else
            {
                // One terminator per kept entry.
                kept.Append(text).Append(Environment.NewLine);
            }
        }

        // If nothing matched, the file is not touched at all.
        if (removed > 0)
        {
            // Written beside and swapped in, so a read never sees a half file.
            string beside = logPath + ".rewrite";
            File.WriteAllText(beside, kept.ToString());
            File.Move(beside, logPath, overwrite: true);
        }

        return removed;
    }

    /// <summary>
    /// Whether an entry is about a forgotten file - its id on a line, or its
    /// path, compared exactly the way the engine handles paths rather than
    /// with a string comparison invented here.
    /// </summary>
    public static bool Names(string entry, ForgottenFile forgotten)
    {
        foreach (string id in forgotten.Ids)
        {
            // Empty ids are skipped, because every entry contains the empty string and would
            // match.
            if (id.Length > 0 && entry.Contains(id, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // An empty path matches nothing; otherwise the engine's own path matcher decides.
        return forgotten.Path.Length > 0 && EngineHost.NamesFile(entry, forgotten.Path);
    }

    /// <summary>
    /// The header's stamp, or nothing for a continuation line - which is the
    /// difference this matcher depends on.
    /// </summary>
    public static DateTimeOffset? StampOf(string line)
    {
        // The stamp is whatever comes before the first double space, in round-trip "O" format; a
        // line starting with spaces, or having none, is a continuation.
        int end = line.IndexOf("  ", StringComparison.Ordinal);
        return end > 0 && DateTimeOffset.TryParseExact(
                line[..end], "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset at)
            ? at
            : null;
    }
}
