using System.Security.Cryptography;
using GalvaLia.Common.Crypto;
using GalvaLia.Common.Events;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace GalvaLia.Tests.AICore;

/// <summary>Signs and chains envelopes the way the Collector does: Ed25519 over the canonical
/// envelope, chain hash = SHA-256 of the previous signature, starting from the genesis seed.</summary>
internal sealed class Signing
{
    private readonly Ed25519PrivateKeyParameters _key = new(new SecureRandom());
    private byte[] _previous = IntegrityChainConstants.GenesisSeed;

    public byte[] PublicKey => _key.GeneratePublicKey().GetEncoded();

    public Ed25519Verifier Verifier => new(PublicKey);

    public SignedEvent Sign(EventEnvelope envelope)
    {
        var unsigned = new SignedEvent(envelope, [], []);
        var canonical = unsigned.CanonicalEnvelopeBytes();
        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        signer.BlockUpdate(canonical, 0, canonical.Length);
        var signature = signer.GenerateSignature();
        var chain = SHA256.HashData(_previous);
        _previous = signature;
        return unsigned with { Signature = signature, ChainHash = chain };
    }
}
