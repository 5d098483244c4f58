using System.Text;

namespace GalvaLia.Service;

/// <summary>
/// Writes to the console and to a file at the same time.
/// </summary>
/// <remarks>
/// A window you did not launch has no output stream at all, and a window you did launch takes its output with it when
/// it closes. Tee first so any caller that redirects Console afterwards tees as well, without knowing about the file.
/// </remarks>
internal sealed class TeeTextWriter : TextWriter
{
    private TextWriter _console;
    private readonly StreamWriter? _file;

    public TeeTextWriter(TextWriter console, string path)
    {
        _console = console;
        // An empty or whitespace path means console only; otherwise the file is created or
        // truncated, never appended to.
        _file    = string.IsNullOrWhiteSpace(path) ? null : new StreamWriter(path, append: false);
    }

    public override Encoding Encoding => _console.Encoding;

    public override void WriteLine(string? value)
    {
        _console.WriteLine(value);
        _file?.WriteLine(value);
    }

    public override void WriteLine()
    {
        _console.WriteLine();
        _file?.WriteLine();
    }

    /// <summary>
    /// Every other Write overload of TextWriter ends up here one character at a time, so the file
    /// sees all output, not only whole lines.
    /// </summary>
    public override void Write(char value)
    {
        _console.Write(value);
        _file?.Write(value);
    }

    /// <summary>
    /// The console writer is never disposed here, because it belongs to the caller and must outlive
    /// the tee.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _file?.Flush();
            _file?.Dispose();
        }
        base.Dispose(disposing);
    }
}
