using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using GalvaLia.Engine;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Service;

/// <summary>A size-rolled log file for the engine.</summary>
/// <remarks>
/// The engine evaluates everything the host writes — product, version and network events —
/// and under the LocalSystem service logging used to go nowhere: the host's text formatter
/// writes to the console, and a windowless service has no console. A monitor with
/// <c>Logging:Enabled: true</c> and an empty log directory was the tell.
/// </remarks>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Once the live file reaches 8 MiB (8,388,608 bytes) the next write rolls it, so one file can
    /// pass the cap by at most one line.
    /// </summary>
    private const long MaxBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Rolled files are numbered 1 to 3, so the live log plus three copies keep at most about 32
    /// MiB on disk.
    /// </summary>
    private const int KeepFiles = 3;

    private readonly string _path;
    /// <summary>
    /// One gate serialises Write, Roll and Forget, so a roll never moves a file while Forget is
    /// rewriting it.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly ConcurrentDictionary<string, FileLogger> _loggers = new();

    public FileLoggerProvider(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>
    /// One logger per category; the static lambda takes the provider as state so no closure is
    /// allocated on each call.
    /// </summary>
    public ILogger CreateLogger(string categoryName) =>
        _loggers.GetOrAdd(categoryName, static (name, self) => new FileLogger(self, name), this);

    internal void Write(string line)
    {
        using var _ = _gate.EnterScope();
        try
        {
            // Rolling before the append keeps the size check and the write under the same lock.
            Roll();
            File.AppendAllText(_path, line + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A log line that cannot be written is not worth the engine that produced it.
        }
    }

    private void Roll()
    {
        var info = new FileInfo(_path);
        if (!info.Exists || info.Length < MaxBytes)
            return;

        // The oldest copy is deleted first so the shift below has a free slot at the top.
        var last = _path + "." + KeepFiles;
        if (File.Exists(last))
            File.Delete(last);
        // Shift from the highest number down (2 to 3, then 1 to 2) so no copy is overwritten
        // before it has moved.
        for (var i = KeepFiles - 1; i >= 1; i--)
        {
            var src = _path + "." + i;
            if (File.Exists(src))
                File.Move(src, _path + "." + (i + 1), overwrite: true);
        }
        File.Move(_path, _path + ".1", overwrite: true);
    }

    /// <summary>
    /// Only the cached loggers are cleared; Write opens and closes the file on each line, so no
    /// handle is held here.
    /// </summary>
    public void Dispose() => _loggers.Clear();

    /// <summary>
    /// Removes lines from the live log and the rolled files behind it.
    /// </summary>
    /// <remarks>
    /// "Clear logs" asks the engine to do this, because the engine is the writer and only it can
    /// close and reopen the file cleanly. Reading and truncating the live file while the engine
    /// held it open was the v1.0.21 path, and when the two overlapped the holder won the lock
    /// and the engine lost its handle.
    /// </remarks>
    public LogForgetResult Forget(Func<string, bool> drop)
    {
        ArgumentNullException.ThrowIfNull(drop);

        var removed = 0;
        var locked = new List<string>();
        using (_gate.EnterScope())
        {
            // Part 0 is the live log and parts 1 to 3 are the rolled copies, the same names Roll
            // produces.
            for (var part = 0; part <= KeepFiles; part++)
            {
                var file = part == 0 ? _path : $"{_path}.{part}";
                try { removed += ForgetIn(file, drop); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file that cannot be read or replaced is reported by name and the rest are
                    // still processed, so one locked copy does not stop the others.
                    locked.Add(Path.GetFileName(file) + " (" + ex.Message.TrimEnd('.') + ")");
                }
            }
        }

        return new LogForgetResult(removed, locked);
    }

    /// <summary>
    /// Rewrites the file the engine has open from anyone else's process, without taking it.
    /// </summary>
    /// <remarks>
    /// The v1.0.21 "Clear logs" did <c>File.WriteAllText(file, "")</c> on the live log while the
    /// engine held it open on its own handle, so the next flush wrote to a position the truncate
    /// had already moved — a hole of nulls where the entry would have been. This opens the file
    /// for reading AND WRITING, shares read/write/delete so the engine's own handle is not
    /// refused, and rewrites the kept lines through the handle it was given: <c>SetLength(0)</c>,
    /// position 0, the kept bytes, <c>Flush(true)</c>, all from one stream.
    ///
    /// <para>
    /// New lines the engine wrote while this ran are at the end; they are read as a second pass
    /// under the same handle and kept in the same rewrite, so nothing lands between them.
    /// </para>
    /// </remarks>
    public static LogForgetResult ForgetInOpenLog(string file, Func<string, bool> drop)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        ArgumentNullException.ThrowIfNull(drop);
        if (!File.Exists(file))
            return LogForgetResult.None;

        try
        {
            // ReadWrite + Read|Write|Delete: matches the engine's own sharing and cannot
            // fight it for the lock. Write access lets this rewrite through that handle —
            // the whole point.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete);

            var bytes = ReadFrom(stream, 0);
            var (kept, removed) = KeepLines(bytes, drop);

            // When nothing matches, the file is left exactly as it was and is never rewritten.
            if (removed == 0)
                return LogForgetResult.None;

            // Bytes appended after the first read would otherwise be lost by the truncate below,
            // so they are filtered too and go into the same rewrite.
            if (stream.Length > bytes.Length)
            {
                (var tail, var moreRemoved) = KeepLines(ReadFrom(stream, bytes.Length), drop);
                kept.AddRange(tail);
                removed += moreRemoved;
            }

            // The truncate and rewrite go through this same handle; the kept bytes are written
            // from position 0 after SetLength(0).
            stream.SetLength(0);
            stream.Position = 0;
            stream.Write(kept.ToArray());
            stream.Flush(true);
            return new LogForgetResult(removed, Array.Empty<string>());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new LogForgetResult(0,
                new[] { Path.GetFileName(file) + " (" + ex.Message.TrimEnd('.') + ")" });
        }
    }

    private static byte[] ReadFrom(FileStream stream, long offset)
    {
        stream.Position = offset;
        var bytes = new byte[stream.Length - offset];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static (List<byte> kept, int removed) KeepLines(byte[] bytes, Func<string, bool> drop)
    {
        var kept = new List<byte>(bytes.Length);
        var removed = 0;
        var start = 0;
        while (start < bytes.Length)
        {
            // Splitting on the raw '\n' byte is safe in UTF-8, because that byte never appears
            // inside a multi-byte sequence.
            var newline = Array.IndexOf(bytes, (byte)'\n', start);
            var end = newline < 0 ? bytes.Length : newline + 1;
            // The decoded text is only used for the match; kept lines are copied as their original
            // bytes, so "\r\n" endings and invalid sequences pass through unchanged.
            var text = Encoding.UTF8.GetString(bytes, start, end - start).TrimEnd('\r', '\n');
            // Empty lines are always kept and never passed to drop.
            if (text.Length > 0 && drop.Invoke(text))
                removed++;
            else
                kept.AddRange(new ArraySegment<byte>(bytes, start, end - start));

            start = end;
        }

        return (kept, removed);
    }

    /// <summary>
    /// Whether a line is the first line of a log entry rather than continued text.
    /// </summary>
    /// <remarks>
    /// Each entry starts "yyyy-MM-dd HH:mm:ss.fff ±HH:mm  LEVEL  category  message" and its own
    /// lines do not. Written as a fixed-position check rather than a regular expression — this
    /// runs once per line of what can be a large log.
    /// </remarks>
    internal static bool StartsEntry(string line) =>
        line.Length >= 23
        && char.IsAsciiDigit(line[0]) && char.IsAsciiDigit(line[3])
        && line[4] == '-' && line[7] == '-' && line[10] == ' '
        && line[13] == ':' && line[16] == ':' && line[19] == '.';

    private static int ForgetIn(string file, Func<string, bool> drop)
    {
        if (!File.Exists(file))
            return 0;

        // A log is not a list of isolated lines. It is a list of entries, and an entry written
        // with an exception is the text before the exception and every line of the trace after
        // it. Filtering line by line kept the lines that carried no identity — the exception
        // type, the message, every " at ..." frame — so removing "an event with a threat name"
        // left most of that event's ARGUMENTS behind, which came to a third of the file's lines.
        // The compliance proof this exists for reads the whole file: which entry names the
        // object, whether it broke. A trace left behind is still there, and still names what
        // was removed.
        var entries = new List<List<string>>();
        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                // A file that begins mid-entry, as a rolled copy can, still gets its leading lines
                // grouped as the first entry instead of being dropped.
                if (entries.Count == 0 || StartsEntry(line))
                    entries.Add([line]);
                else
                    entries[^1].Add(line);
            }
        }

        var kept = new StringBuilder();
        var removed = 0;
        foreach (var entry in entries)
        {
            // drop sees the whole entry, trace lines included, joined by newlines, so a match
            // anywhere removes every line of it.
            var text = string.Join(Environment.NewLine, entry);
            if (drop(text))
                removed++;
            else
                kept.Append(text).Append(Environment.NewLine);
        }

        if (removed > 0)
        {
            // Write a temp file and move it over the log rather than truncating it in place
            // through a second handle, which would leave the writer's handle pointing past
            // the new end of the file.
            var temp = file + ".rewrite";
            // Written without a BOM, so the rewritten file does not start with bytes the next
            // StartsEntry check would read as part of the first line.
            File.WriteAllText(temp, kept.ToString(), new UTF8Encoding(false));
            File.Move(temp, file, overwrite: true);
        }

        return removed;
    }

    /// <summary>
    /// <see cref="ILogger"/> writes one line per entry in the form
    /// <c>time  LEVEL  category  message</c> and, if there is one, the exception underneath.
    /// </summary>
    /// <remarks>
    /// A line is built only when the level is enabled.
    /// </remarks>
    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Keeps only the part after the last dot, so "GalvaLia.Service.Worker" logs as "Worker"; a
        /// name ending in a dot is kept whole.
        /// </summary>
        private readonly string _category =
            category.LastIndexOf('.') is var dot && dot >= 0 && dot < category.Length - 1
                ? category[(dot + 1)..]
                : category;

        public IDisposable? BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Trace and Debug are never written, whatever the configured filter allows.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            var sb = new StringBuilder()
                .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff K", CultureInfo.InvariantCulture))
                .Append("  ").Append(Level(logLevel))
                .Append("  ").Append(_category)
                .Append("  ").Append(formatter(state, exception));
            if (exception is not null)
                sb.Append(Environment.NewLine).Append(exception);

            provider.Write(sb.ToString());
        }

        private static string Level(LogLevel level) => level switch
        {
            LogLevel.Trace => "TRACE",
            LogLevel.Debug => "DEBUG",
            LogLevel.Information => "INFO ",
            LogLevel.Warning => "WARN ",
            LogLevel.Error => "ERROR",
            LogLevel.Critical => "CRIT ",
            _ => "     ",
        };
    }
}
