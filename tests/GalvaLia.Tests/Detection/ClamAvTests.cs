/*
 * Exercises the ClamAV scanner against the clamd daemon at the default options' endpoint and
 * against a port with nothing listening, then the folder watcher that hands dropped files to the
 * scanner. Each test writes into its own fresh temp directory, so tests don't share files. The
 * scanner keeps files it could not judge in Unknown and counts connection failures in
 * DaemonFailures. The tests check that both stay at zero on success and that a failed scan records
 * the file.
 */
using System.Net;
using System.Net.Sockets;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.ClamAV;
using Xunit;

namespace GalvaLia.Tests.Detection;

/// <summary>Runs against the clamd stand-in that scripts/test.sh starts on 127.0.0.1:3310.</summary>
public class ClamAvTests
{
    /// <summary>
    /// Shared with YaraTests, which scans for its lower-case UTF-16 form; the daemon must report it
    /// under a signature name starting with GalvaLia.Test.Marker.
    /// </summary>
    internal const string Marker = "GALVALIA-TEST-MARKER-5c1e";

    /// <summary>
    /// CreateTempSubdirectory adds a random suffix to the prefix, so repeated runs get separate
    /// folders; nothing here deletes them afterwards.
    /// </summary>
    static string Dir(string name) => Directory.CreateTempSubdirectory(name).FullName;

    [Fact]
    public async Task ClamdFindsTheMarkerAndPassesACleanFile()
    {
        var dir = Dir("galvalia-clam");
        string infected = Path.Combine(dir, "dropper.bin"), clean = Path.Combine(dir, "notes.bin");
        File.WriteAllText(infected, "header " + Marker + " trailer");
        File.WriteAllText(clean, "nothing to see");
        using var scanner = new ClamAvScanner(new ClamAvOptions());
        Assert.True(scanner.IsAvailable);

        var hit = Assert.Single(await scanner.ScanAsync(infected, TestContext.Current.CancellationToken));
        Assert.Equal("clamav", hit.DetectorName);
        Assert.StartsWith("GalvaLia.Test.Marker", hit.RuleName);
        Assert.Equal(infected, hit.MatchedFields["TargetFilename"]);
        Assert.Empty(await scanner.ScanAsync(clean, TestContext.Current.CancellationToken));
        Assert.Equal(0, scanner.Unknown.Count);
        Assert.Equal(0, scanner.DaemonFailures);
    }

    [Fact]
    public async Task ADownDaemonIsUnavailableAndItsFilesStayUnknown()
    {
        // Binding port 0 lets the OS pick a free loopback port, and stopping the listener frees it
        // again, so the scanner is pointed at a port with nothing listening.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var file = Path.Combine(Dir("galvalia-clam-down"), "a.bin");
        File.WriteAllText(file, Marker);
        using var scanner = new ClamAvScanner(new ClamAvOptions { Port = port });

        Assert.False(scanner.IsAvailable);
        Assert.Empty(await scanner.ScanAsync(file, TestContext.Current.CancellationToken));
        // One scan of an unreachable daemon counts one failure, and the file goes to the unknown
        // list instead of coming back clean.
        Assert.Equal(1, scanner.DaemonFailures);
        Assert.Equal(file, Assert.Single(scanner.Unknown.Recent(5)).Path);
    }

    [Fact]
    public async Task TheWatcherScansAFileDroppedIntoAWatchedFolder()
    {
        var dir = Dir("galvalia-watch");
        // A short debounce and a zero cooldown keep the watcher from holding back the first scan
        // of the new file.
        var options = new ClamAvOptions
        {
            WatchedPaths = [dir],
            DebounceWindow = TimeSpan.FromMilliseconds(200),
            RescanCooldown = TimeSpan.Zero,
        };
        using var scanner = new ClamAvScanner(options);
        using var watcher = new FileScanWatcher(options, scanner);
        // RunContinuationsAsynchronously stops the awaiting test code from running inline on the
        // thread that raises the watcher's event.
        var found = new TaskCompletionSource<IReadOnlyList<DetectionResult>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult ignores any later detection, so a second event for the same file does not
        // throw.
        watcher.DetectedInFile += hits => found.TrySetResult(hits);
        watcher.Start();
        Assert.Equal([dir], watcher.WatchedDirectories);

        var dropped = Path.Combine(dir, "payload.exe");
        File.WriteAllText(dropped, "MZ " + Marker);
        // The 30-second bound turns a missed watcher event into a failure instead of a hang.
        var hits = await found.Task.WaitAsync(TimeSpan.FromSeconds(30), TestContext.Current.CancellationToken);
        Assert.Equal(dropped, Assert.Single(hits).MatchedFields["TargetFilename"]);
        Assert.True(watcher.Stats.Scanned >= 1);
    }
}
