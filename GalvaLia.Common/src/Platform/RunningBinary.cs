using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalvaLia.Common.Platform;

/// <summary>
/// Which binary this process is actually executing, and a way to ask the same
/// question about another process afterwards.
///
/// The executable's path, hash and start time are written down where anything
/// can see them, so every claim this code makes is checkable by running the same
/// check again.
/// </summary>
public static class RunningBinary
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Fix a record of what this process is, where any other process can read it.
    ///
    /// Takes the path rather than knowing it, so that every command can say where
    /// its own stamp belongs.
    /// </summary>
    public static RunningBinaryStamp Stamp(string stampPath)
    {
        try
        {
            var executable = Environment.ProcessPath;
            // A missing process path means there is nothing to hash or compare later, so no stamp
            // is written at all.
            if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable)) return null;
            // Both files, because they update independently: the host and the entry
            // assembly are hashed separately.
            var assembly = Assembly.GetEntryAssembly()?.Location ?? "";
            var stamp = new RunningBinaryStamp
            {
                ExecutablePath = executable,
                Sha256 = HashFile(executable) ?? "",
                Written = new FileInfo(executable).LastWriteTimeUtc,
                AssemblyPath = assembly,
                AssemblySha256 = string.IsNullOrEmpty(assembly) ? "" : (HashFile(assembly) ?? ""),
                Version = VersionOf(executable),
                ProcessId = Environment.ProcessId,
                Started = new DateTimeOffset(Process.GetCurrentProcess().StartTime.ToUniversalTime())
            };
            // The stamp path must include a directory; a bare file name gives null here and the
            // call fails into the catch below.
            Directory.CreateDirectory(Path.GetDirectoryName(stampPath)!);
            File.WriteAllText(stampPath, JsonSerializer.Serialize(stamp, Json));
            return stamp;
        }
        catch (Exception)
        {
            return null;   // never the reason the product fails to start
        }
    }

    /// <summary>The stamp from a path, including one written by another process.</summary>
    public static RunningBinaryStamp? Read(string stampPath)
    {
        try
        {
            // A corrupt or half-written file throws during parsing and is reported the same as no
            // file.
            return File.Exists(stampPath)
                ? JsonSerializer.Deserialize<RunningBinaryStamp>(File.ReadAllText(stampPath))
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// <paramref name="expectedExecutable"/> lets a caller ask "is the running
    /// service the binary I am about to build over?". Without it, the stamp can
    /// only tell you whether the file on disk has been rebuilt since the service
    /// started.
    /// </summary>
    public static BinaryFreshness Check(string stampPath, string expectedExecutable, out string detail)
    {
        // Returns a two-part reading:
        //   status   whether the running code is the code on disk.
        //   detail   what is running, by path, which a bare pid cannot tell.
        var stamp = Read(stampPath);
        if (stamp is null || string.IsNullOrWhiteSpace(stamp.ExecutablePath))
        {
            detail = "no startup stamp: the service has not run since this check was added, " +
                     "or it is not running at all.";
            return BinaryFreshness.Unknown;
        }

        // A pid alone is not enough: process ids are reused, so the recorded start
        // time is compared as well, with a tolerance.
        if (!IsAlive(stamp.ProcessId, stamp.Started))
        {
            detail = $"the last run was pid {stamp.ProcessId} from {stamp.ExecutablePath}, " +
                     $"started {stamp.Started.ToLocalTime():yyyy-MM-dd HH:mm:ss}, and that process is gone. " +
                     "Nothing is running.";
            return BinaryFreshness.NotRunning;
        }

        var currentHash = HashFile(stamp.ExecutablePath);
        var currentAssembly = string.IsNullOrEmpty(stamp.AssemblyPath) ? null : HashFile(stamp.AssemblyPath);
        // A file that cannot be hashed now (deleted, locked) yields null and is not treated as
        // rebuilt, so the check falls through to the path comparison.
        var exeChanged = currentHash is not null
                         && !string.Equals(currentHash, stamp.Sha256, StringComparison.OrdinalIgnoreCase);
        // An empty recorded assembly hash means it could not be hashed at stamp time, so no
        // comparison is possible and it never counts as a change.
        var assemblyChanged = currentAssembly is not null
                              && !string.IsNullOrEmpty(stamp.AssemblySha256)
                              && !string.Equals(currentAssembly, stamp.AssemblySha256, StringComparison.OrdinalIgnoreCase);

        // Staleness is tested before the path match, so a rebuilt file reports Stale even when the
        // caller's path also differs.
        if (exeChanged || assemblyChanged)
        {
            detail = $"STALE. The running service (pid {stamp.ProcessId}) started from {stamp.ExecutablePath} at " +
                     $"{stamp.Started.ToLocalTime():HH:mm:ss}, and that file " +
                     $"has been REBUILT since ({(assemblyChanged ? "the assembly changed" : "the host changed")}). " +
                     "The running code is not the code on disk. Restart the service before believing anything it reports.";
            return BinaryFreshness.Stale;
        }

        // An empty expected path skips this test, leaving only the rebuilt-since-start question.
        if (!string.IsNullOrWhiteSpace(expectedExecutable)
            && !PathsMatch(expectedExecutable, stamp.ExecutablePath))
        {
            detail = $"DIFFERENT BINARY. The running service (pid {stamp.ProcessId}) is {stamp.ExecutablePath}, " +
                     $"but this command is {expectedExecutable}. Changes built " +
                     "here are not in the service that is running.";
            return BinaryFreshness.DifferentBinary;
        }

        detail = $"current: pid {stamp.ProcessId}, {stamp.ExecutablePath}, version {stamp.Version}, " +
                 $"started {stamp.Started.ToLocalTime():yyyy-MM-dd HH:mm:ss}, sha256 {Shorten(stamp.Sha256)}.";
        return BinaryFreshness.Current;
    }

    /// <remarks>
    /// Compares the start time with a tolerance of a few seconds rather than
    /// exactly, so that a recycled pid is rejected while small differences between
    /// readings of the same process's start time are not.
    /// </remarks>
    private static bool IsAlive(int processId, DateTimeOffset started)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            var startedAt = process.StartTime;   // local time
            // The recorded start is the process's own start time read at stamp time, so only
            // small differences between readings of it are expected here.
            return Math.Abs((startedAt.ToUniversalTime() - started.UtcDateTime).TotalSeconds) < 5;
        }
        catch (Exception)
        {
            // Access denied on another user's process also lands here, so such a service reads as
            // not running.
            return false;   // gone, or not ours to open
        }
    }

    private static string? HashFile(string path)
    {
        try
        {
            // ReadWrite|Delete sharing, so that a file another process holds open
            // can still be read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Uppercase hex; comparisons ignore case and Shorten lowercases, e.g. "AB12…" shows as
            // "ab12…".
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string VersionOf(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // File Version is the four-number one, which means nothing to a user.
            return info.ProductVersion ?? info.FileVersion ?? "unknown";
        }
        catch (Exception) { return "unknown"; }
    }

    private static bool PathsMatch(string left, string right)
    {
        try
        {
            // Case-insensitive on every platform, so on a case-sensitive file system two distinct
            // paths differing only in case count as the same binary.
            return string.Equals(
                Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    private static string Shorten(string hash)
        => hash.Length > 12 ? hash[..12].ToLower(System.Globalization.CultureInfo.InvariantCulture) : hash;
}
