using System;

namespace GalvaLia.Collector.Configuration;

/// <summary>
/// Integrity section of the collector configuration: where the
/// DPAPI-sealed signing seed lives, the seal scope, and the signing
/// queue's count and byte bounds.
/// </summary>
public sealed class IntegrityOptions
{
    /// <summary>
    /// Defaults to a GalvaLia folder under the machine-wide ProgramData path, so the sealed seed is
    /// shared across user profiles rather than tied to one account.
    /// </summary>
    public string KeyDirectory { get; set; } =
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
        + "\\GalvaLia";

    /// <summary>
    /// File names are resolved relative to KeyDirectory.
    /// </summary>
    public string SealedKeyFile { get; set; } = "tim.key.dpapi";
    public string PublicKeyFile { get; set; } = "tim.pub";

    /// <summary>Whether the seed is sealed with DPAPI machine scope.</summary>
    public bool UseLocalMachineScope { get; set; } = true;

    /// <summary>Count bound on the signer's queue.</summary>
    public int SigningQueueCapacity { get; set; } = 50_000;

    /// <summary>Byte bound on the signer's queue, in MiB.</summary>
    public int SigningQueueLargeEventMb { get; set; } = LargeEvents.DefaultBudgetMb;
}
