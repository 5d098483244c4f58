using System.Text.RegularExpressions;

namespace GalvaLia.ManagementUI.Models;

/// <summary>The scan result's own sentence, for showing beside the timing line that already gives the time.</summary>
public static partial class ScanDetail
{
    /// <summary>The detail with its "in 12.3s" taken out; everything else is kept as written.</summary>
    public static string WithoutTime(string detail) =>
        string.IsNullOrEmpty(detail) ? "" : Time().Replace(detail, "");

    [GeneratedRegex(@"\s+in \d+(?:[.,]\d+)?\s?s(?=[\s.,;:)]|$)")]
    private static partial Regex Time();
}
