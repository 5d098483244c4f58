/*
 * Checks Authenticode signatures by calling WinVerifyTrust with a file-info structure marshalled
 * into unmanaged memory. It reads the signer certificate to decide whether the signer is
 * Microsoft. Check and IsSignedByMicrosoft both go through IsValidlySigned, and any failure along
 * the way yields "not signed" rather than an exception.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace GalvaLia.Common.Platform;

/// <summary>
/// Authenticode checks through WinVerifyTrust: whether a file carries a signature that Windows
/// trusts, and whether that signature is Microsoft's. A file that cannot be checked is not signed.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Authenticode
{
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    const uint UiNone = 2, RevokeNone = 0, ChoiceFile = 1, StateVerify = 1, StateClose = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FileInfo
    {
        public uint Size;
        public string Path;
        public nint File;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
    {
        public uint Size;
        public nint PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice;
        public nint FileInfo;
        public uint StateAction;
        public nint StateData, UrlReference;
        public uint ProviderFlags, UiContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    /// <summary>The file's signature state: ValidlySigned only when WinVerifyTrust accepts it.</summary>
    public static SignatureState Check(string path)
    {
        // Only a blank or missing path gives Unknown; an existing file that cannot be verified
        // gives NotValidlySigned.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return SignatureState.Unknown;
        return IsValidlySigned(path) ? SignatureState.ValidlySigned : SignatureState.NotValidlySigned;
    }

    public static bool IsValidlySigned(string path)
    {
        try
        {
            var file = new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), Path = path };
            // TrustData holds only a pointer, so the file info is copied into memory allocated
            // here and freed in the finally.
            var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            try
            {
                Marshal.StructureToPtr(file, fileInfo, false);
                var data = new TrustData
                {
                    Size = (uint)Marshal.SizeOf<TrustData>(),
                    UiChoice = UiNone,
                    RevocationChecks = RevokeNone,
                    UnionChoice = ChoiceFile,
                    FileInfo = fileInfo,
                    StateAction = StateVerify,
                };
                var action = GenericVerifyV2;
                // The constants ask for no user interface and no revocation check; only a zero
                // result counts as trusted.
                var result = WinVerifyTrust(-1, ref action, ref data);
                // The second call, with the close action, releases the state the first call left
                // behind; its own result is ignored.
                data.StateAction = StateClose;
                WinVerifyTrust(-1, ref action, ref data);
                return result == 0;
            }
            finally
            {
                // DestroyStructure frees the Path string that StructureToPtr marshalled, before
                // the block itself is freed.
                Marshal.DestroyStructure<FileInfo>(fileInfo);
                Marshal.FreeHGlobal(fileInfo);
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>A valid signature whose signer is Microsoft Corporation.</summary>
    public static bool IsSignedByMicrosoft(string path)
    {
        if (!IsValidlySigned(path)) return false;
        try
        {
#pragma warning disable SYSLIB0057
            // CreateFromSignedFile reads the signer certificate embedded in the file; its
            // obsolete-API warning is suppressed around this line.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            // Both the simple-name prefix and the organization in the subject must match; either
            // alone returns false.
            return certificate.GetNameInfo(X509NameType.SimpleName, false).StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
                && certificate.Subject.Contains("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
