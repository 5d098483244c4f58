using System;
using System.Security.Cryptography;
using GalvaLia.Common.Crypto;
using GalvaLia.Common.Events;

namespace GalvaLia.AICore.Verification;

/// <summary>
/// Tracks the expected chain state across signed events from one Collector
/// connection.  Counts hits and misses so the AI Core's CLI banner can show
/// "X events ok, Y events failed verification" and the caller can react if
/// the Collector has been tampered with.
///
/// Connection lifecycle:
///   1. <see cref="ResetForNewConnection" /> is called when a new client
///      connects (handshake successful).
///   2. <see cref="Verify" /> is called per event; the first event in a
///      connection anchors the sequence and subsequent events extend the
///      chain.
///   3. <see cref="VerificationStatus" /> reports any failures.
/// </summary>
public sealed class ChainTracker
{
    private readonly IEventVerifier _verifier;
    private long _okCount;
    private long _failCount;
    private long _expectedSeq = -1; // -1 = no events seen this connection yet
    /// <summary>
    /// The genesis seed stands in for the "previous signature" ahead of the first event of a
    /// connection.
    /// </summary>
    private byte[] _previousSignature = IntegrityChainConstants.GenesisSeed;

    public ChainTracker(IEventVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        _verifier = verifier;
    }

    public long OkCount => _okCount;
    public long FailCount => _failCount;

    /// <summary>
    /// Call when a new connection has handshaken successfully — (re)seeds the
    /// chain at the genesis state.
    /// </summary>
    public void ResetForNewConnection()
    {
        // Both fields must be reset together, so the next connection's first event re-anchors the
        // sequence and the chain.
        _expectedSeq = -1;
        _previousSignature = IntegrityChainConstants.GenesisSeed;
    }

    /// <summary>
    /// Verifies a signed event, advances the tracker, and returns the resulting
    /// status flags.  Never throws for normal verification failures — those
    /// are counted and reported.  Throws only on programmer errors (null
    /// argument).
    /// </summary>
    public VerificationStatus Verify(SignedEvent signedEvent)
    {
        ArgumentNullException.ThrowIfNull(signedEvent);

        var status = VerificationStatus.Ok;

        // Build the canonical message the Collector signed.
        byte[] canonical = signedEvent.CanonicalEnvelopeBytes();

        // 1. Signature must be valid for the canonical message.
        if (!_verifier.Verify(canonical, signedEvent.Signature))
            status |= VerificationStatus.SignatureFailure;

        // 2. Chain hash must extend the previous signature's SHA-256 chain.
        if (_expectedSeq < 0)
        {
            // First event of the connection — anchor on whatever it says, except that the
            // Collector's very first event (sequence 0) must link to the genesis seed.
            _expectedSeq = signedEvent.Envelope.Sequence;
            if (_expectedSeq == 0 && !signedEvent.ChainHash.AsSpan().SequenceEqual(SHA256.HashData(_previousSignature)))
                status |= VerificationStatus.ChainBreak;
        }
        else
        {
            // An event's chain hash must equal SHA-256 of the signature on the event just before
            // it.
            byte[] expectedChain = SHA256.HashData(_previousSignature);
            if (!signedEvent.ChainHash.AsSpan().SequenceEqual(expectedChain))
                status |= VerificationStatus.ChainBreak;

            // 3. Sequence must extend by exactly 1.
            if (signedEvent.Envelope.Sequence != _expectedSeq)
                status |= VerificationStatus.SequenceBreak;
        }

        // Advance tracker (always advance even on failure so subsequent
        // events can verify from the correct next-known state — otherwise
        // one failure cascades into all-failures).
        _previousSignature = signedEvent.Signature;
        // For example, after seq 41 the next expected value is 42. If one event is missing, the
        // next event fails once and then verification resynchronises from it.
        _expectedSeq = signedEvent.Envelope.Sequence + 1;

        // Each event is counted exactly once. Any combination of failure bits counts as one
        // failure.
        if (status == VerificationStatus.Ok) _okCount++;
        else                                 _failCount++;

        return status;
    }
}
