using System.Security.Cryptography;

namespace GalvaLia.Common.Crypto;

/// <summary>
/// Seam for event signing so the DPAPI / PKCS#11 / TPM backends all plug in
/// without core pipeline changes. Resolved spike choice for this environment: Ed25519 via
/// BouncyCastle, private key on disk DPAPI-wrapped. See docs/standards/SPIKE_Q1_CRYPTO.md.
/// </summary>
public interface IEventSigner
{
    /// <summary>
    /// Raw public key bytes a verifier is built from.
    /// </summary>
    ReadOnlyMemory<byte> PublicKey { get; }
    /// <summary>
    /// Signs the exact canonical bytes; any change to canonicalization breaks verification.
    /// </summary>
    byte[] Sign(ReadOnlySpan<byte> canonicalBytes);
}
