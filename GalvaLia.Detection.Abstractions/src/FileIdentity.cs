using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// Which version of a file this is: its size, last write time and the file system's id for it
/// (volume serial and file index). Any change to the file gives a different identity.
/// </summary>
public readonly record struct FileIdentity(long Length, long LastWriteUtcTicks, uint VolumeSerial, ulong FileIndex)
{
    [StructLayout(LayoutKind.Sequential)]
    struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public uint CreationLow, CreationHigh, LastAccessLow, LastAccessHigh, LastWriteLow, LastWriteHigh;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    /// <summary>The file's identity now, or null when it cannot be read.</summary>
    public static FileIdentity? TryRead(string path)
    {
        try
        {
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (!OperatingSystem.IsWindows())
            {
                var info = new FileInfo(path);
                return new FileIdentity(info.Length, info.LastWriteTimeUtc.Ticks, 0, 0);
            }
            if (!GetFileInformationByHandle(handle, out var data)) return null;
            return new FileIdentity(
                ((long)data.FileSizeHigh << 32) | data.FileSizeLow,
                DateTime.FromFileTimeUtc(((long)data.LastWriteHigh << 32) | data.LastWriteLow).Ticks,
                data.VolumeSerialNumber,
                ((ulong)data.FileIndexHigh << 32) | data.FileIndexLow);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
