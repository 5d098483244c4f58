namespace GalvaLia.Engine;

/// <summary>
/// Wakes a thread when a watched file changes, instead of having it discover the change on a timer.
/// </summary>
/// <remarks>
/// The two threads disagreed about liveness: the reasoning thread polled, so a quarantined row waited
/// up to its whole interval to be explained, and the audit thread polled too but blocked on a
/// <c>Wait</c> whose timeout <c>MaybeFlush</c> ignores. Waking on the change removes both at once: the
/// latency is paid by the write, not by whoever happens to be asleep; the audit thread now wakes
/// precisely when there is something to do; and the timer's only job here is what a timer is for,
/// which is noticing that <i>time</i> has passed.
/// </remarks>
/// <remarks>
/// Creation returns <c>null</c> rather than throwing when the watch cannot be armed, because the
/// fallback belongs to the caller, not this class: when the directory does not exist, a polling sweep
/// still finds files that land there later.
/// </remarks>
public sealed class FileChangeSignal : IDisposable
{
    private readonly FileSystemWatcher _watcher;

    // One release is queued however many events arrive before the waiter returns, because a wake is
    // "go and look", and one look answers for any number of changes.
    private readonly SemaphoreSlim _signal = new(0, 1);

    private FileChangeSignal(FileSystemWatcher watcher)
    {
        _watcher = watcher;
        // Deleted is not subscribed: a waiter wakes only when content may have appeared or grown,
        // never when the file goes away.
        _watcher.Changed += (_, _) => Raise();
        _watcher.Created += (_, _) => Raise();
        _watcher.Renamed += (_, _) => Raise();

        // Raising starts only after every handler is attached, so no early event is lost to a
        // missing subscriber.
        _watcher.EnableRaisingEvents = true;
    }

    /// <param name="path">A directory, or a file inside one (the _pending.jsonl case).</param>
    /// <param name="why">Why it could not be created, for the one place this can fail.</param>
    public static FileChangeSignal? TryCreate(string path, out string why)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            var fullPath = Path.GetFullPath(path);
            var isDirectory = Directory.Exists(fullPath);
            var directory = isDirectory ? fullPath : Path.GetDirectoryName(fullPath);

            // A missing folder returns null instead of throwing, leaving the caller to fall back
            // to polling.
            if (!Directory.Exists(directory))
            {
                why = "the folder " + directory + " does not exist";
                return null;
            }

            // The filter is the file name when a file path is given, so only that file wakes the
            // waiter; a directory path watches every file inside that directory.
            var watcher = new FileSystemWatcher(directory!, isDirectory ? "*" : Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };

            why = "";
            return new FileChangeSignal(watcher);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            why = ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }

    private void Raise()
    {
        try
        {
            // Checking the count first skips most redundant releases; the race where two callbacks
            // both see zero is why SemaphoreFullException is still caught and ignored.
            if (_signal.CurrentCount == 0)
                _signal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>True if it fired before <paramref name="timeout"/> ran out.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        _signal.WaitAsync(timeout, cancellationToken);

    public void Dispose()
    {
        // Events stop before the semaphore goes; a callback already in flight is absorbed by Raise.
        _watcher.Dispose();
        // Raise catches ObjectDisposedException, so a late watcher callback after this line is
        // ignored rather than thrown on a pool thread.
        _signal.Dispose();
    }
}
