using System.Security.Cryptography;

namespace GalvaLia.Common.Crypto;

public static class IntegrityChainConstants
{
    /// <summary>
    /// Seed is the SHA-256 of a fixed ASCII label, so every chain starts from the same 32 bytes.
    /// </summary>
    private static readonly byte[] s_genesisSeed =
        SHA256.HashData("GalvaLia/TIM/v1/genesis"u8.ToArray());

    /// <summary>
    /// Fixed genesis seed for a new signed chain (design: Genesis Seed). A copy is returned
    /// so callers cannot mutate the shared value.
    /// </summary>
    public static byte[] GenesisSeed => (byte[])s_genesisSeed.Clone();
}
