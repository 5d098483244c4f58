/*
 * Opens the callout driver's device for reading and runs a background thread that reads fixed-size
 * records, decodes each with Parse and submits it as a network envelope. Start must succeed before
 * records flow. Stop sets the stopping flag before closing the device, so the read it interrupts
 * ends quietly, then waits briefly for the thread.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using GalvaLia.Common.Events;
using GalvaLia.Common.Filtering;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace GalvaLia.Collector.Wfp;

/// <summary>
/// Reads the GalvaLiaCallout driver's connection-flow records from its device and submits each as a
/// <see cref="WfpFlowEventPayload"/>. A record is <see cref="RecordBytes"/> little-endian bytes:
/// pid, reason, layer, IP version, direction, protocol (uint32 each), local and remote port
/// (uint16, host order), local and remote address (16 bytes each; IPv4 in the first 4), flow handle
/// and QPC timestamp (uint64). Without the driver the device cannot be opened and Start returns false.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WfpBridge : IDisposable
{
    public const string DevicePath = @"\\.\GalvaLiaCallout";
    public const int RecordBytes = 76;

    private readonly IEventSink _sink;
    private readonly ILogger<WfpBridge> _logger;
    private readonly string _machineName;
    private FileStream? _device;
    private Thread? _reader;
    /// <summary>
    /// Lets the reader tell a requested shutdown from a real read failure.
    /// </summary>
    private volatile bool _stopping;

    public WfpBridge(IEventSink sink, ILogger<WfpBridge> logger, string machineName)
    {
        _sink = sink;
        _logger = logger;
        _machineName = machineName;
    }

    public bool Start()
    {
        var handle = CreateFileW(DevicePath, GenericRead, FileShareRead | FileShareWrite, 0, OpenExisting, 0, 0);
        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastPInvokeError();
            handle.Dispose();
            _logger.LogWarning("WFP callout driver not available ({Device}, error {Error}); network flow events are off.", DevicePath, error);
            return false;
        }
        // The stream buffers 64 records, 4864 bytes, per read from the device.
        _device = new FileStream(handle, FileAccess.Read, RecordBytes * 64);
        // A background thread does not keep the process alive if Stop is never called.
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "GalvaLia-WFP" };
        _reader.Start();
        _logger.LogInformation("WFP callout driver opened; forwarding flow events.");
        return true;
    }

    public void Stop()
    {
        _stopping = true;
        Interlocked.Exchange(ref _device, null)?.Dispose();
        // Waits at most 5 s; a reader still blocked after that is not waited for.
        _reader?.Join(TimeSpan.FromSeconds(5));
    }

    public void Dispose() => Stop();

    private void ReadLoop()
    {
        var record = new byte[RecordBytes];
        try
        {
            while (!_stopping && _device is { } device)
            {
                // ReadExactly blocks until a whole 76-byte record is in, so no record is split
                // across envelopes; an early end of stream throws and ends the loop.
                device.ReadExactly(record);
                _sink.Submit(new EventEnvelope(0, DateTimeOffset.UtcNow, EventSourceKind.WfpCallout,
                    EventCategory.Network, EventSeverity.Info, _machineName, Parse(record)));
            }
        }
        catch (Exception ex) when (!_stopping)
        {
            // Only failures while not stopping are logged; the bare catch below takes the
            // exception caused by Stop closing the device under a blocked read.
            _logger.LogError(ex, "Reading the WFP callout driver failed; network flow events stopped.");
        }
        catch (Exception) { }
    }

    public static WfpFlowEventPayload Parse(ReadOnlySpan<byte> r)
    {
        int ipVersion = U32(r, 12);
        // Any IP version other than 4 takes 16 address bytes, so an IPv4 flow gives 4-byte arrays
        // and everything else 16.
        int addressBytes = ipVersion == 4 ? 4 : 16;
        // Offsets trace the layout: six uint32 fields end at 24, the ports at 28, the two 16-byte
        // addresses at 60, and two uint64 fields at 76, which is RecordBytes.
        return new WfpFlowEventPayload(
            ProcessId: U32(r, 0), Reason: U32(r, 4), LayerId: U32(r, 8), IpVersion: ipVersion,
            Direction: U32(r, 16), Protocol: U32(r, 20),
            LocalPort: BinaryPrimitives.ReadUInt16LittleEndian(r[24..]),
            RemotePort: BinaryPrimitives.ReadUInt16LittleEndian(r[26..]),
            LocalAddress: r.Slice(28, addressBytes).ToArray(),
            RemoteAddress: r.Slice(44, addressBytes).ToArray(),
            FlowHandle: BinaryPrimitives.ReadUInt64LittleEndian(r[60..]),
            TimestampQpc: BinaryPrimitives.ReadUInt64LittleEndian(r[68..]));
    }

    /// <summary>
    /// Values of 2^31 or more wrap to negative ints.
    /// </summary>
    private static int U32(ReadOnlySpan<byte> r, int at) => (int)BinaryPrimitives.ReadUInt32LittleEndian(r[at..]);

    private const uint GenericRead = 0x80000000, FileShareRead = 1, FileShareWrite = 2, OpenExisting = 3;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);
}
