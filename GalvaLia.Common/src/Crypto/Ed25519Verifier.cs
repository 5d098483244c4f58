using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace GalvaLia.Common.Crypto;

/// <summary>
/// Verification half of the BouncyCastle Ed25519 backend, kept beside
/// <see cref="BouncyCastleEd25519Signer"/> so all signer/verifier wrapping stays in GalvaLia.Common.Crypto
/// rather than leaking into Core or Cli.
/// </summary>
public sealed class Ed25519Verifier : IEventVerifier
{
    /// <summary>
    /// Ed25519 signatures are always 64 bytes; other lengths are rejected before BouncyCastle sees
    /// them.
    /// </summary>
    private const int SignatureSize = 64;

    private readonly Ed25519PublicKeyParameters _publicKey;

    public Ed25519Verifier(ReadOnlySpan<byte> publicKey)
    {
        // Any length other than the Ed25519 key size throws here rather than failing later at
        // verify time.
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize)
        {
            throw new ArgumentException(
                $"Ed25519 public key must be exactly {Ed25519PublicKeyParameters.KeySize} bytes (got {publicKey.Length}).",
                nameof(publicKey));
        }

        // Copied into an array, so the caller's span may be reused after construction.
        _publicKey = new Ed25519PublicKeyParameters(publicKey.ToArray(), 0);
    }

    public bool Verify(ReadOnlySpan<byte> canonicalBytes, ReadOnlySpan<byte> signature)
    {
        // Wrong-length signatures return false instead of throwing, matching the interface
        // contract.
        if (signature.Length != SignatureSize)
        {
            return false;
        }

        // A fresh signer per call keeps Verify free of shared state between calls.
        var verifier = new Ed25519Signer();
        verifier.Init(forSigning: false, _publicKey);
        verifier.BlockUpdate(canonicalBytes.ToArray(), 0, canonicalBytes.Length);
        return verifier.VerifySignature(signature.ToArray());
    }
}
