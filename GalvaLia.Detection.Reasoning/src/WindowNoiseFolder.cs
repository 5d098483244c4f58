using System.IO;
using GalvaLia.Common.Events;
using GalvaLia.Common.Platform;
using GalvaLia.Reasoning.Schema;

namespace GalvaLia.Detection.Reasoning;

/// <summary>
/// Cuts two kinds of evidence the reasoning engine does not use before they
/// ever reach the window. An event a rule already selected is never cut.
///
/// <para><b>Duplicates</b> - the same file/registry/image payload delivered
/// again within <see cref="DuplicateWindow"/>.</para>
///
/// <para><b>Routine image creates</b> - the creation of an image file is
/// held for <see cref="HoldFor"/>; when the same process then loads that
/// image and it is routine (validly signed inside the Windows directory, or
/// in the .NET assembly store), the creation is dropped. A create without a
/// later load is released when its hold expires.</para>
/// </summary>
public sealed class WindowNoiseFolder
{
    /// <summary>The same payload within this window is one act.</summary>
    public static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(2);

    /// <summary>How long a file creation is held back waiting for a load to
    /// pair with it.</summary>
    public static readonly TimeSpan HoldFor = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Only creations with these extensions are held for pairing. The comparison ignores case, so
    /// ".DLL" also qualifies.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".dll", ".exe", ".sys", ".ocx", ".cpl", ".drv", ".winmd",
    };

    private readonly string _windowsDirectory;
    /// <summary>
    /// Holds the latest delivery time per payload, compared by the payload's own equality. The
    /// queue beside it lets old entries be expired in time order.
    /// </summary>
    private readonly Dictionary<EventPayload, DateTimeOffset> _recent = new();
    private readonly Queue<(EventPayload Payload, DateTimeOffset At)> _recentOrder = new();
    private readonly List<EventEnvelope> _held = new();

    public WindowNoiseFolder(string? windowsDirectory = null)
    {
        var windows = windowsDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The trailing separator stops a sibling such as "C:\WindowsOld" from matching the prefix.
        // When no directory is known, the prefix stays empty and nothing counts as routine.
        _windowsDirectory = windows.Length == 0
            ? ""
            : windows.EndsWith(Path.DirectorySeparatorChar)
                ? windows
                : windows + Path.DirectorySeparatorChar;
    }

    /// <summary>Payloads delivered again within the window.</summary>
    public long DuplicatesFolded { get; private set; }

    /// <summary>Held image creates paired with a routine load.</summary>
    public long ImageOpensFolded { get; private set; }

    /// <summary>Image creates dropped from an assembled window because the
    /// same process loaded the same routine image.</summary>
    public long WindowOpensFolded { get; private set; }

    public long Folded => DuplicatesFolded + ImageOpensFolded + WindowOpensFolded;

    public ReasoningWindow FoldLoaderOpens(ReasoningWindow window, IReadOnlySet<long> matchedARule)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(matchedARule);

        // Only (process, image) pairs: the load has to be by the same process
        // that put the file there.
        var opens = new HashSet<(int Pid, string Path)>();
        foreach (var e in window.Events)
        {
            // Only image events produce pairs. A file create is folded only when its own process
            // loaded a routine image at the same path somewhere in the window.
            if (e.Image is not { } image)
            {
                continue;
            }

            var path = image.Path;
            if (path is null || path.Length == 0)
            {
                continue;
            }

            if (IsRoutine(path, image.Signing == "signed"))
            {
                opens.Add((e.Pid, path.ToUpperInvariant()));
            }
        }

        // When there is no routine load, the same window instance comes back unchanged and no copy
        // is made.
        if (opens.Count == 0)
        {
            return window;
        }

        var events = new List<WindowEvent>(window.Events.Count);
        var folded = 0;

        foreach (var e in window.Events)
        {
            // Only a create of the file itself, and never an event a rule
            // already selected.
            if (e.File is { Op: "create" } file
                && file.Path is { Length: > 0 } path
                && !matchedARule.Contains(e.Seq)
                && opens.Contains((e.Pid, path.ToUpperInvariant())))
            {
                folded++;
                continue;
            }

            events.Add(e);
        }

        // When nothing was folded, the original window is returned rather than an equal copy.
        if (folded == 0)
        {
            return window;
        }

        WindowOpensFolded += folded;
        return window with { Events = events };
    }

    /// <summary>How many events are waiting on a possible pair.</summary>
    public int Held => _held.Count;

    /// <summary>
    /// Offer one event. Returns what may be assembled now, in arrival order:
    /// normally the event itself; an image file creation only after it has
    /// waited <see cref="HoldFor"/> without being paired away.
    /// </summary>
    public IReadOnlyList<EventEnvelope> Admit(EventEnvelope envelope, bool matchedARule)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        var output = new List<EventEnvelope>();
        // Releases expired holds before this event is handled. Expiry is decided only by the
        // timestamps of incoming events, so output stays in time order.
        ReleaseExpired(envelope.Timestamp, output);
        // Prune runs before the duplicate check. Otherwise a payload older than DuplicateWindow
        // could still be found, although the time comparison would reject it anyway.
        Prune(envelope.Timestamp);

        // An event a rule already selected is never folded, whatever it is.
        var payload = envelope.Payload;
        if (matchedARule || payload is not (FileEventPayload or RegistryEventPayload or ImageEventPayload))
        {
            output.Add(envelope);
            return output;
        }

        // Duplicates. Only file/registry/image deliveries are folded; a
        // process or network event this close in time is data.
        if (_recent.TryGetValue(payload, out var seen) && envelope.Timestamp - seen <= DuplicateWindow)
        {
            DuplicatesFolded++;
            return output;
        }

        // A payload that was folded never gets here. Only admitted deliveries reset the duplicate
        // clock.
        _recent[payload] = envelope.Timestamp;
        _recentOrder.Enqueue((payload, envelope.Timestamp));

        switch (payload)
        {
            // A held create is left out of the output for now. It comes back later through an
            // expired hold, through a non-routine load, or through Drain.
            case FileEventPayload { Operation: "create" } file when ImageExtensions.Contains(Path.GetExtension(file.Path)):
                _held.Add(envelope);
                return output;

            case ImageEventPayload image:
                // Every held create of the same file by the same process is paired, not just the
                // first one.
                var paired = _held.Where(h => SameFile(h, image)).ToList();
                if (paired.Count > 0)
                {
                    // The create and now its load: folded when the image is
                    // routine, otherwise released ahead of the load.
                    _held.RemoveAll(h => SameFile(h, image));
                    if (IsRoutine(image))
                    {
                        ImageOpensFolded += paired.Count;
                    }
                    else
                    {
                        // The non-routine creates are released ahead of the load, so the creation
                        // still precedes the load in the output.
                        output.AddRange(paired);
                    }
                }

                output.Add(envelope);
                return output;

            default:
                output.Add(envelope);
                return output;
        }
    }

    /// <summary>Hand over everything still held, oldest first.</summary>
    public IReadOnlyList<EventEnvelope> Drain()
    {
        var drained = _held.OrderBy(h => h.Timestamp).ToList();
        _held.Clear();
        return drained;
    }

    /// <summary>Held events whose hold has expired by <paramref name="now"/>,
    /// in arrival order.</summary>
    public IReadOnlyList<EventEnvelope> ReleaseDue(DateTimeOffset now)
    {
        var output = new List<EventEnvelope>();
        ReleaseExpired(now, output);
        return output;
    }

    private void ReleaseExpired(DateTimeOffset now, List<EventEnvelope> output)
    {
        if (_held.Count == 0)
        {
            return;
        }

        // The hold is strict: a create held for exactly HoldFor stays. Example: created at t and
        // held for 500 ms, it is released by the first event after t+500 ms.
        foreach (var held in _held.Where(h => now - h.Timestamp > HoldFor).OrderBy(h => h.Timestamp).ToList())
        {
            _held.Remove(held);
            output.Add(held);
        }
    }

    private void Prune(DateTimeOffset now)
    {
        while (_recentOrder.Count > 0 && now - _recentOrder.Peek().At > DuplicateWindow)
        {
            var (payload, at) = _recentOrder.Dequeue();
            // Removes the key only if this queue entry is still its latest time. A newer admission
            // of the same payload keeps its entry.
            if (_recent.TryGetValue(payload, out var seen) && seen == at)
            {
                _recent.Remove(payload);
            }
        }
    }

    /// <summary>Same creating process and the same target. A create by any
    /// other process, or of another file, waits out its own hold.</summary>
    private static bool SameFile(EventEnvelope held, ImageEventPayload image)
        => held.Payload is FileEventPayload { } file
           && file.ProcessId == image.ProcessId
           && string.Equals(file.Path, image.ImagePath, StringComparison.OrdinalIgnoreCase);

    /// <summary>Validly signed image in the Windows directory, or an image in
    /// the .NET assembly store there.</summary>
    private bool IsRoutine(ImageEventPayload image)
        => IsRoutine(image.ImagePath, image.Enrichment?.Signing == SignatureState.ValidlySigned);

    /// <summary>Where routine loader activity lives: inside the Windows
    /// directory, either validly signed or in the .NET assembly store
    /// (<c>Windows\Microsoft.NET\assembly</c> and <c>Windows\assembly</c>).
    /// An unsigned assembly in the store qualifies.</summary>
    private bool IsRoutine(string path, bool validlySigned)
    {
        // The Windows-directory prefix is required even for validly signed images, so a signed
        // image elsewhere is never treated as routine.
        if (_windowsDirectory.Length == 0 || !path.StartsWith(_windowsDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The store checks use backslashes only, so they match Windows-style paths.
        return validlySigned
               || path.Contains(@"\assembly\NativeImages", StringComparison.OrdinalIgnoreCase)
               || path.Contains(@"\Microsoft.NET\assembly\", StringComparison.OrdinalIgnoreCase)
               || path.Contains(@"\assembly\GAC", StringComparison.OrdinalIgnoreCase);
    }
}
