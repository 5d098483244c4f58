using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// Opens a file for reading while others may still write or delete it, retrying once after a
/// pause when the first attempt is refused.
///
/// <para>
/// One pause, not a loop. If the file is gone by the retry the outcome is
/// <see cref="OpenOutcome.Absent"/>, carrying the first attempt's error.
/// </para>
/// </summary>
public static class RetryingOpen
{
    /// <summary>The pause before the single retry when the caller gives none.</summary>
    public static readonly TimeSpan DefaultRetryAfter = TimeSpan.FromMilliseconds(500);

    public static (FileStream?, OpenOutcome, Exception?) Open(string path, TimeSpan? retryAfter = null)
    {
        // Only Unreadable, meaning the file is locked or access is refused, earns a retry; Opened
        // and Absent return at once.
        var (stream, outcome, error) = TryOnce(path, useAsync: false);
        if (outcome != OpenOutcome.Unreadable)
        {
            return (stream, outcome, error);
        }

        // This blocks the calling thread for the whole pause, 500 ms by default.
        Thread.Sleep(retryAfter ?? DefaultRetryAfter);
        return Second(path, useAsync: false, error);
    }

    public static async Task<(FileStream?, OpenOutcome, Exception?)> OpenAsync(
        string path, CancellationToken cancellationToken, TimeSpan? retryAfter = null)
    {
        var (stream, outcome, error) = TryOnce(path, useAsync: true);
        if (outcome != OpenOutcome.Unreadable)
        {
            return (stream, outcome, error);
        }

        // If cancelled during the pause, this throws OperationCanceledException and no retry is
        // made.
        await Task.Delay(retryAfter ?? DefaultRetryAfter, cancellationToken).ConfigureAwait(false);
        return Second(path, useAsync: true, error);
    }

    private static (FileStream?, OpenOutcome, Exception?) Second(string path, bool useAsync, Exception? first)
    {
        // A file that vanished during the pause is reported Absent but still carries the first
        // attempt's error, which explains why it was refused.
        if (!File.Exists(path))
        {
            return (null, OpenOutcome.Absent, first);
        }

        return TryOnce(path, useAsync);
    }

    private static (FileStream?, OpenOutcome, Exception?) TryOnce(string path, bool useAsync)
    {
        try
        {
            var options = useAsync
                ? FileOptions.Asynchronous | FileOptions.SequentialScan
                : FileOptions.SequentialScan;

            // Sharing ReadWrite and Delete lets other processes keep writing, renaming or deleting
            // the file while this stream stays open.
            return (new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete, 65536, options),
                    OpenOutcome.Opened, null);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // These must be caught before IOException, since both derive from it and would
            // otherwise be reported Unreadable.
            return (null, OpenOutcome.Absent, e);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (null, OpenOutcome.Unreadable, e);
        }
    }
}
