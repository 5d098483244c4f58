using System.Diagnostics;

namespace GalvaLia.Response;

/// <summary>
/// Exclusion for cross-process read-modify-write of small files, held through
/// a delete-on-close lock file beside the guarded file.
/// </summary>
/// <remarks>
/// Cooperative: holding the lock grants no right over the guarded file itself,
/// so a process that ignores the protocol can still race the write.
/// </remarks>
public static class FileWriteQueue
{
    /// <summary>Long enough that two saves queue instead of one failing. It
    /// is a ceiling on how long one writer may make the other wait.</summary>
    public static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(10);

    /// <summary>The lock file sits beside the guarded file.</summary>
    public static string LockPathFor(string path) => path + ".lock";

    /// <summary>
    /// Returns once the caller holds the lock — or once <paramref name="wait"/>
    /// elapses, or once no lock file can be created. Never throws on a busy lock.
    /// </summary>
    public static Turn Enter(string path, TimeSpan? wait = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var lockPath = LockPathFor(path);
        var limit = wait ?? DefaultWait;
        // The deadline comes from a monotonic clock: DateTime.UtcNow steps if
        // the machine's clock is corrected.
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // DeleteOnClose removes the lock file when the handle closes, even on a crash, so
                // no stale file is left to wait on. FileShare.None makes a second opener fail with
                // IOException, which is the busy signal.
                return new Turn(new FileStream(
                    lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, bufferSize: 1, FileOptions.DeleteOnClose), clock.Elapsed);
            }
            catch (DirectoryNotFoundException)
            {
                // No directory to hold the lock file: proceed unlocked.
                return new Turn(null, clock.Elapsed);
            }
            catch (IOException)
            {
                // Held by a peer: wait and retry.
            }
            catch (UnauthorizedAccessException)
            {
                // Denied while no lock file exists: nothing to wait for, so
                // proceed unlocked. Denied on an existing lock file: wait.
                if (!File.Exists(lockPath))
                    return new Turn(null, clock.Elapsed);
            }
            // Checked after each failed try, so a zero wait still makes one attempt before giving
            // up unlocked.
            if (clock.Elapsed >= limit)
                return new Turn(null, clock.Elapsed);
            // A short sleep keeps polling cheap; with the default ten seconds that is roughly 660
            // tries.
            Thread.Sleep(15);
        }
    }

    /// <summary>Holding the handle is holding the turn. Disposing passes the
    /// turn and lets the lock file's delete-on-close fire.</summary>
    public sealed class Turn : IDisposable
    {
        private FileStream? _handle;

        internal Turn(FileStream? handle, TimeSpan waited)
        {
            _handle = handle;
            // Recorded on every path, including the unlocked ones, so callers can tell a timeout
            // from a quick refusal.
            Waited = waited;
        }

        /// <summary>False when <see cref="FileWriteQueue.Enter"/> proceeded
        /// without the lock.</summary>
        public bool Held => _handle is not null;

        /// <summary>How long admission took.</summary>
        public TimeSpan Waited { get; }

        public void Dispose()
        {
            // Clearing the field makes a second Dispose a no-op and turns Held false once the turn
            // is passed.
            _handle?.Dispose();
            _handle = null;
        }
    }
}
