using System.IO;

namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// Cloud Files API (OneDrive Files On-Demand) placeholder state, read straight
/// off the file attributes. Constants, not FileAttributes members, because
/// System.IO.FileAttributes does not name these bits.
/// </summary>
public static class CloudPlaceholder
{
    /// <summary>
    /// Either bit counts as dehydrated, so a file with only one set still reports missing content.
    /// </summary>
    public const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;
    public const FileAttributes RecallOnOpen = (FileAttributes)0x40000;

    /// <summary>
    /// True when either the recall-on-data-access or the recall-on-open bit is set.
    /// </summary>
    public static bool IsDehydrated(FileAttributes attributes)
        => (attributes & (RecallOnDataAccess | RecallOnOpen)) != 0;

    /// <summary>
    /// File-system state is re-read at the access site: a caller's own flag goes
    /// stale across time.
    /// </summary>
    public static bool IsDehydrated(string path)
    {
        try
        {
            // Attributes are read at call time and not cached.
            return IsDehydrated(File.GetAttributes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Failure reports hydrated, so a missing or unreadable path never counts as
            // dehydrated.
            return false; // gone or protected
        }
    }
}
