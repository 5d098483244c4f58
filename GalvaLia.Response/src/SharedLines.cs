namespace GalvaLia.Response;

/// <summary>
/// Reads and rewrites an append-only JSONL file, for a product that rewrites a file it otherwise
/// only appends to.
///
/// Written once so the reader and the writer cannot disagree about how the same file is opened.
/// </summary>
internal static class SharedLines
{
    /// <summary>
    /// Rewrites <paramref name="path"/> without every non-empty line that <paramref name="drop"/>
    /// selects, and returns how many lines went.
    ///
    /// Goes through a sibling and then replaces the original, so the file is never left
    /// half-written.
    /// </summary>
    public static int Rewrite(string path, Func<string, bool> drop)
    {
        // Entered as the file this rewrite reads and then replaces, in the same arrival order
        // the appending writers take it in. A rewrite that skipped the queue could lose a line
        // appended while it was running.
        using var turn = FileWriteQueue.Enter(path);

        // The file is checked after the turn is taken, so a file created by a writer who held the
        // turn just before is still seen.
        if (!File.Exists(path)) return 0;

        var kept = new List<string>();
        var removed = 0;

        foreach (var line in Read(path))
        {
            // An empty line is not a record and not this rewrite's to judge.
            if (line.Length > 0 && drop(line)) removed++;
            else kept.Add(line);
        }

        // Returning 0 here leaves the file untouched, so a rewrite that matched nothing never
        // replaces the file.
        if (removed == 0) return 0;

        // A fixed sibling name. The queue turn is what keeps two rewrites of the same path from
        // sharing it.
        var temporary = path + ".rewrite";
        File.WriteAllLines(temporary, kept);
        // Replaces the original in one step, so a reader sees the old file or the new one, never a
        // mix. The kept lines are written back with the platform's newline.
        File.Move(temporary, path, overwrite: true);
        return removed;
    }

    /// <summary>
    /// The file's lines, read while other processes remain free to read, write or delete it, so
    /// that reading the trail never comes up empty because someone is appending to it.
    /// </summary>
    public static IEnumerable<string> Read(string path)
    {
        // Opened with sharing for read, write and delete, so an append or a replace can go ahead
        // while this is open. The lines are read lazily, and the stream stays open until the
        // caller finishes enumerating.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream);

        string? line;
        while ((line = reader.ReadLine()) is not null) yield return line;
    }
}
