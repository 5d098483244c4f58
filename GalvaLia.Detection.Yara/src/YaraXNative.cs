/*
 * Wraps the yara_x_capi native library: declarations for compiling rule sources into a rules
 * handle, walking rules with their metadata and tags, and scanning managed or unmanaged buffers,
 * plus helpers that turn native UTF-8 pointers and metadata entries into managed strings. The
 * expected flow is compiler create, add sources, build, then create a scanner over the rules
 * handle, register a matching-rule callback and scan. Each handle has its own destroy call. Most
 * calls report a YrxResult, and the text of the latest failure is read through LastError.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace GalvaLia.Detection.Yara;

/// <summary>The YARA-X C API boundary — one named P/Invoke layer.</summary>
internal static class YaraXNative
{
    /// <summary>
    /// Every import in this class binds to this one native library name.
    /// </summary>
    private const string Dll = "yara_x_capi";

    // ---- library thread-local -----------------------------------------------------

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint yrx_last_error();

    /// <summary>
    /// A null pointer from the native side becomes an empty string, so callers always get a
    /// non-null message.
    /// </summary>
    internal static string LastError() => Marshal.PtrToStringUTF8(yrx_last_error()) ?? "";

    // ---- compiler -----------------------------------------------------------------

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern YrxResult yrx_compiler_create(uint flags, out nint compiler);

    /// <summary>
    /// Releases a handle obtained from yrx_compiler_create.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void yrx_compiler_destroy(nint compiler);

    /// <summary>
    /// No length is passed with the source, so the byte array must end with a zero byte for the
    /// native side to find its end.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern YrxResult yrx_compiler_add_source(nint compiler, byte[] src);

    /// <summary>
    /// Returns the rules handle directly instead of a YrxResult; the handle is released with
    /// yrx_rules_destroy.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint yrx_compiler_build(nint compiler);

    // ---- rule -----------------------------------------------------------------

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern YrxResult yrx_rule_identifier(nint rule, out nint ident, out nuint len);

    /// <summary>
    /// Yields a pointer and byte length, suited to the two-argument Utf8 helper.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern YrxResult yrx_rule_namespace(nint rule, out nint ns, out nuint len);

    /// <summary>
    /// The marshaller builds a native function pointer from the delegate, so the delegate instance
    /// must stay referenced for as long as native code may call it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void MetadataCallback(nint metadata, nint userData);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern YrxResult yrx_rule_iter_metadata(nint rule, MetadataCallback callback, nint userData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void TagCallback(nint tag, nint userData);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern YrxResult yrx_rule_iter_tags(nint rule, TagCallback callback, nint userData);

    // ---- rules ----------------------------------------------------------------

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void RuleCallback(nint rule, nint userData);

    /// <summary>
    /// Invokes the callback once per rule in the rules handle, passing userData through unchanged.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern YrxResult yrx_rules_iter(nint rules, RuleCallback callback, nint userData);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int yrx_rules_count(nint rules);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void yrx_rules_destroy(nint rules);

    // ---- scanner --------------------------------------------------------------

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern YrxResult yrx_scanner_create(nint rules, out nint scanner);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void yrx_scanner_destroy(nint scanner);

    /// <summary>
    /// The timeout is given in whole seconds.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern YrxResult yrx_scanner_set_timeout(nint scanner, ulong seconds);

    /// <summary>
    /// Registers a callback that the scanner invokes for each matching rule during a scan.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern YrxResult yrx_scanner_on_matching_rule(nint scanner, RuleCallback callback, nint userData);

    /// <summary>
    /// The length is passed separately, so only a prefix of the array can be scanned.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern YrxResult yrx_scanner_scan(nint scanner, byte[] data, nuint len);

    /// <summary>Overload that scans an unmanaged buffer.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern YrxResult yrx_scanner_scan(nint scanner, nint data, nuint len);

    // ---- helpers --------------------------------------------------------------

    internal static string Utf8(nint data, nuint length)
    {
        // A null pointer or zero length both give an empty string without touching memory.
        if (data == nint.Zero || length == 0)
        {
            return "";
        }
        // The checked cast throws OverflowException for lengths above int.MaxValue instead of
        // wrapping; exactly that many bytes are decoded, so no terminator is needed.
        return Marshal.PtrToStringUTF8(data, checked((int)length))!;
    }

    /// <summary>
    /// This overload relies on a terminating zero byte, and a null pointer yields an empty string.
    /// </summary>
    internal static string Utf8(nint data) => Marshal.PtrToStringUTF8(data) ?? "";

    // Metadata entry layout: identifier pointer at 0, type at 8, value at 16; a bytes value holds its
    // length at 16 and its data pointer at 24.
    internal static (string Identifier, string Value) ReadMetadata(nint metadata)
    {
        var identifier = Utf8(Marshal.ReadIntPtr(metadata, 0));
        var type = (YrxMetadataType)Marshal.ReadInt32(metadata, 8);
        // Each case decodes the value slot at offset 16, and unknown type codes give an empty
        // string. F64 reinterprets the raw 64 bits, and invariant culture keeps 1.5 as "1.5". A
        // bytes value of 0x4D 0x5A becomes "4D5A".
        string value = type switch
        {
            YrxMetadataType.I64 => Marshal.ReadInt64(metadata, 16).ToString(CultureInfo.InvariantCulture),
            YrxMetadataType.F64 => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(metadata, 16)).ToString(CultureInfo.InvariantCulture),
            YrxMetadataType.Boolean => Marshal.ReadByte(metadata, 16) != 0 ? "true" : "false",
            YrxMetadataType.String => Utf8(Marshal.ReadIntPtr(metadata, 16)),
            YrxMetadataType.Bytes => Convert.ToHexString(ReadBytes(metadata)),
            _ => "",
        };
        return (identifier, value);
    }

    private static byte[] ReadBytes(nint metadata)
    {
        // Going through ulong makes a negative length a huge value, which the checked cast then
        // rejects with OverflowException.
        var length = checked((int)(ulong)Marshal.ReadInt64(metadata, 16));
        var data = Marshal.ReadIntPtr(metadata, 24);
        var bytes = new byte[length];
        // A zero length or null data pointer yields an empty array without copying.
        if (length > 0 && data != nint.Zero)
        {
            Marshal.Copy(data, bytes, 0, length);
        }
        return bytes;
    }
}

/// <summary>
/// The members take consecutive values from 0 in declared order and must line up with the native
/// result codes, so reordering them breaks the mapping.
/// </summary>
internal enum YrxResult : int
{
    Success = 0,
    SyntaxError,
    VariableError,
    ScanError,
    ScanTimeout,
    InvalidArgument,
    InvalidUtf8,
    InvalidState,
    SerializationError,
    NoMetadata,
    NotSupported,
}

/// <summary>
/// Declared order gives I64 the code 0 through Bytes the code 4, matching the type codes read in
/// ReadMetadata.
/// </summary>
internal enum YrxMetadataType : int { I64, F64, Boolean, String, Bytes }

/// <summary>Tri-state result shape: succeeded, timed out, or failed.</summary>
internal enum YrxResultPublic : int { Ok, TimedOut, Failed }
