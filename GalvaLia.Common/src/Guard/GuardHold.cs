using System.Globalization;

namespace GalvaLia.Common.Guard;

/// <summary>
/// An operator telling the guard to stand down, and how long it holds for, because a hold has no event
/// that lifts it: one the operator abandoned must not pause the guarding forever.
/// </summary>
/// <remarks>
/// A <em>file</em>, because it is read by processes that are starting, stopping, or about to be
/// restarted themselves. It carries its duration in minutes, counted from
/// <see cref="System.IO.File.GetLastWriteTimeUtc"/> of the file.
/// </remarks>
public sealed record GuardHold(DateTimeOffset Until, string By, string Reason, string Note)
{
    public const int DefaultMinutes = 60;
    /// <summary>A day, and no further.</summary>
    public const int MaxMinutes = 24 * 60;

    /// <summary>
    /// Machine-wide ProgramData, so every process of the suite reads the same hold.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GalvaLia",
        "guard-hold.txt");

    /// <summary>The hold in effect at <paramref name="path"/> now, or null when there is none.</summary>
    public static GuardHold? Read(string path, DateTimeOffset now)
    {
        string[] lines;
        DateTimeOffset anchor;
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // Anchored to when the file was last written rather than to what it says.
            anchor = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
            lines = File.ReadAllLines(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // It exists but cannot be read. Unknown is not uptime: the safe reading is a hold.
            return new GuardHold(now.AddMinutes(DefaultMinutes), "unknown", "", $"the hold file {path} exists but could not be read ({error.Message}), so it is honoured for {DefaultMinutes} min");
        }
        // First matching key=value line wins, key case-insensitive; a missing key gives "".
        string Value(string key) =>
            lines.Select(l => l.Trim()).Where(l => l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                .Select(l => l[(key.Length + 1)..].Trim()).FirstOrDefault() ?? "";

        string note = "";
        // Missing, garbled, zero or negative minutes fall back to 60 rather than releasing the
        // hold.
        if (!int.TryParse(Value("minutes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes) || minutes <= 0)
        {
            minutes = DefaultMinutes;
            note = $"its minutes could not be read, so it holds for {DefaultMinutes} min";
        }
        else if (minutes > MaxMinutes)
        {
            // Capped at a day so an abandoned hold cannot pause guarding much longer than that.
            minutes = MaxMinutes;
            note = $"it asked for more than {MaxMinutes / 60} h, so it holds for {MaxMinutes / 60} h";
        }
        DateTimeOffset until = anchor.AddMinutes(minutes);
        // An expired hold reads as none; the file stays until Release removes it.
        if (until <= now)
        {
            return null;
        }
        string by = Value("by");
        return new GuardHold(until, by.Length > 0 ? by : "unknown", Value("reason"), note);
    }

    public static void Write(string path, int minutes, string by, string reason)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Line breaks in by and reason are replaced so each value stays on its one key=value line
        // for Read.
        File.WriteAllLines(path,
        [
            "minutes=" + Math.Clamp(minutes, 1, MaxMinutes).ToString(CultureInfo.InvariantCulture),
            "by=" + by.Replace('\r', ' ').Replace('\n', ' '),
            "reason=" + reason.Replace('\r', ' ').Replace('\n', ' '),
        ]);
    }

    /// <summary>Removing the file releases the hold; an absent file is already released. False only
    /// when it exists and cannot be removed.</summary>
    public static bool Release(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failed delete still counts as released if the file is gone anyway.
            return !File.Exists(path);
        }
    }

    public string Describe() =>
        $"held by {By} until {Until.ToLocalTime():HH:mm:ss}" +
        (Reason.Length > 0 ? " (" + Reason + ")" : "") +
        (Note.Length > 0 ? "; " + Note : "");
}
