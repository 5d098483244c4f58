using System.Globalization;

namespace GalvaLia.Collector.Ipc;

/// <summary>
/// Sizes the event pipe's per-client queue and large-event byte budget. A configured value of 0
/// means "auto": the queue depth and the budget are derived from the machine's memory.
/// </summary>
public static class IpcSizing
{
    public const int MinQueueDepth = 1_024;
    public const int MaxQueueDepth = 32_768;

    /// <summary>Resolves the per-client queue depth and large-event budget (bytes) and says how.</summary>
    public static (int QueueDepth, long LargeBudgetBytes, string Sizing) Resolve(
        int configuredQueueDepth, int configuredLargeEventMb, int defaultLargeEventMb, long machineMemoryBytes)
    {
        long memoryMb = Math.Max(0, machineMemoryBytes) / (1024 * 1024);
        // Auto: one queue slot per MiB of memory within the bounds (8 GiB gives 8,192 slots).
        int depth = configuredQueueDepth > 0
            ? configuredQueueDepth
            : (int)Math.Clamp(memoryMb, MinQueueDepth, MaxQueueDepth);
        // Auto: the default budget, but never more than 1/64 of the machine's memory.
        int largeMb = configuredLargeEventMb > 0
            ? configuredLargeEventMb
            : (int)Math.Min(defaultLargeEventMb, Math.Max(1, memoryMb / 64));
        long budget = LargeEvents.BudgetBytes(largeMb);
        string sizing = string.Create(CultureInfo.InvariantCulture,
            $"per-client queue {depth} events ({(configuredQueueDepth > 0 ? "configured" : "auto")}), " +
            $"large-event budget {budget / (1024 * 1024)} MB ({(configuredLargeEventMb > 0 ? "configured" : "auto")}), " +
            $"machine memory {memoryMb} MB");
        return (depth, budget, sizing);
    }

    /// <summary>Physical memory the runtime sees, in bytes.</summary>
    public static long MachineMemoryBytes() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
}
