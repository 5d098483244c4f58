/*
 * Shows the shell's folder picker through COM interop. Pick creates the dialog object, adds
 * folder-only and file-system-only flags to its existing options, shows it over the owner window
 * and reads the chosen item's file-system path. The cancel HRESULT comes back as an empty string,
 * and any other failing HRESULT is thrown. Both COM objects are released in finally blocks, with
 * the item's nested inside the dialog's, so each is released on an early return or a throw.
 */
using System.Runtime.InteropServices;

namespace GalvaLia.ManagementUI.Services;

/// <summary>
/// The shell's folder picker (IFileOpenDialog with FOS_PICKFOLDERS), owned by a window. Returns the chosen folder,
/// or an empty string when the user cancels; any other failure throws with the dialog's HRESULT.
/// </summary>
public static class FolderDialog
{
    private const uint FosPickFolders = 0x20;
    private const uint FosForceFileSystem = 0x40;
    private const uint SigdnFileSysPath = 0x80058000;
    /// <summary>
    /// unchecked is needed because the HRESULT has its high bit set, so as a uint it is larger than
    /// int.MaxValue.
    /// </summary>
    private const int ErrorCancelled = unchecked((int)0x800704C7);

    public static string Pick(IntPtr owner, string title)
    {
        var dialog = (IFileOpenDialog)new FileOpenDialog();
        try
        {
            // The current options are read and ORed into so the dialog's default flags are kept.
            dialog.GetOptions(out uint options);
            dialog.SetOptions(options | FosPickFolders | FosForceFileSystem);
            dialog.SetTitle(title);
            // Show is PreserveSig, so a cancel arrives as a value rather than an exception and can
            // be told apart from a real failure.
            int shown = dialog.Show(owner);
            if (shown == ErrorCancelled)
            {
                return "";
            }
            Marshal.ThrowExceptionForHR(shown);
            dialog.GetResult(out IShellItem item);
            try
            {
                item.GetDisplayName(SigdnFileSysPath, out string path);
                return path;
            }
            finally
            {
                Marshal.ReleaseComObject(item);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    /// <summary>
    /// new on this ComImport class creates the COM object by the CLSID in its Guid.
    /// </summary>
    [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    private class FileOpenDialog
    {
    }

    // IFileOpenDialog, in vtable order up to the last method called (IModalWindow::Show first).
    [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig] int Show(IntPtr owner);
        /// <summary>
        /// Calls go by vtable slot, not by name, so these unused methods hold places; removing or
        /// reordering any would call the wrong method.
        /// </summary>
        void SetFileTypes(uint count, IntPtr filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
    }

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        /// <summary>
        /// Declared only so GetDisplayName lands in its slot.
        /// </summary>
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
    }
}
