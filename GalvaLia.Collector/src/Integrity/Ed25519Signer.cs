using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace GalvaLia.Collector.Integrity;

/// <summary>
/// <see cref="GalvaLia.Common.Crypto.IEventSigner"/> implementation backed by
/// BouncyCastle's managed Ed25519, which runs identically on every supported
/// runtime and Windows version.
///
/// This class is the concrete signer the Collector wires into its IPC
/// pipeline. Any other implementation of the interface can take its place.
/// </summary>
public sealed class Ed25519Signer : GalvaLia.Common.Crypto.IEventSigner
{
    private readonly Ed25519PrivateKeyParameters _privateKey;

    public ReadOnlyMemory<byte> PublicKey { get; }

    /// <param name="privateSeed32">The raw 32-byte Ed25519 seed (not the expanded 64-byte secret).</param>
    /// <param name="publicKey32">The matching 32-byte public key. Cached so callers that only ever sign — not verify — do not pay to re-derive it.</param>
    /// <exception cref="ArgumentException">If either input is not the required 32 bytes.</exception>
    public Ed25519Signer(ReadOnlySpan<byte> privateSeed32, ReadOnlySpan<byte> publicKey32)
    {
        // Both lengths are checked before any key material is copied, so a bad argument leaves no
        // seed copy behind.
        if (privateSeed32.Length != 32)
            throw new ArgumentException(
                $"Ed25519 private seed must be exactly 32 bytes (got {privateSeed32.Length}).",
                nameof(privateSeed32));
        if (publicKey32.Length != 32)
            throw new ArgumentException(
                $"Ed25519 public key must be exactly 32 bytes (got {publicKey32.Length}).",
                nameof(publicKey32));

        // BouncyCastle copies the seed out of the array it is given, so
        // the temporary copy can be zeroed as soon as the key parameters
        // are built.
        byte[] privateCopy = privateSeed32.ToArray();
        try
        {
            // Offset 0: the parameters read 32 bytes from the start of the copy.
            _privateKey = new Ed25519PrivateKeyParameters(privateCopy, 0);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateCopy);
        }

        // Copy the caller's public-key bytes into a fresh heap array
        // and cache *that*, so later changes to the caller's buffer
        // cannot alter the key this signer reports.
        PublicKey = publicKey32.ToArray();
    }

    /// <summary>
    /// Signs the canonical byte representation of an event envelope with
    /// Ed25519. The caller is responsible for producing the canonical
    /// bytes via
    /// <see cref="GalvaLia.Common.Events.SignedEvent.CanonicalEnvelopeBytes"/>;
    /// this method is deliberately agnostic to envelope shape.
    /// </summary>
    public byte[] Sign(ReadOnlySpan<byte> canonicalBytes)
    {
        // A fresh BouncyCastle signer per call holds no state between calls, so concurrent Sign
        // calls never share a buffer.
        var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        signer.Init(forSigning: true, _privateKey);
        // Hand BouncyCastle an array copy of the input.
        byte[] input = canonicalBytes.ToArray();
        signer.BlockUpdate(input, 0, input.Length);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// Generates a fresh Ed25519 keypair using BouncyCastle's secure
    /// random source, for use on first start before the key is sealed at
    /// rest with <see cref="DpapiKeyStore"/>.
    /// </summary>
    public static (byte[] PrivateKey32, byte[] PublicKey32) GenerateKeyPair()
    {
        var generator = new Org.BouncyCastle.Crypto.Generators.Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();

        var priv = (Ed25519PrivateKeyParameters)pair.Private;
        var pub = (Ed25519PublicKeyParameters)pair.Public;

        // GetEncoded returns the 32-byte seed and the 32-byte public key, the lengths that
        // DpapiKeyStore.Save and this constructor require.
        return (priv.GetEncoded(), pub.GetEncoded());
    }

    /// <summary>
    /// Fingerprint helper that yields a short display form of a public key.
    /// Exposed here so the Collector does not have to reach into
    /// BouncyCastle types when logging its fingerprint at startup.
    /// </summary>
    public static string Fingerprint(ReadOnlySpan<byte> publicKey32)
    {
        // Hashing first gives every key a fingerprint of the same length, whatever the key bytes.
        byte[] digest = System.Security.Cryptography.SHA256.HashData(publicKey32);
        // Eight bytes (64 bits) of the SHA-256 digest, rendered as
        // colon-separated lowercase hex.
        ReadOnlySpan<byte> head = digest.AsSpan(0, 8);
        // Eight bytes make 16 hex digits in 8 pairs, e.g. "3f:a0:…", giving 23 characters in all.
        return string.Join(":",
            Convert.ToHexString(head).ToLowerInvariant().Chunk(2).Select(c => new string(c)));
    }
}
