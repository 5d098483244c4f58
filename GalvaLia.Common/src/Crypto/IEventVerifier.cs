namespace GalvaLia.Common.Crypto;

/// <summary>
/// Verification half of the signer seam. Kept separate from <see cref="IEventSigner"/> so a
/// chain can be verified by a holder of the public key only — the design's asymmetric-signing
/// promise (an attacker with field access can still not forge new entries; see
/// docs/design/TAMPER_EVIDENT_INTEGRITY.md).
/// </summary>
public interface IEventVerifier
{
    /// <summary>
    /// Returns true iff <paramref name="signature"/> is a valid signature over
    /// <paramref name="canonicalBytes"/> under <see cref="IEventSigner.PublicKey"/>.
    /// Any malformed input (wrong length, corrupted bytes) returns false rather than throwing.
    /// </summary>
    bool Verify(ReadOnlySpan<byte> canonicalBytes, ReadOnlySpan<byte> signature);
}
