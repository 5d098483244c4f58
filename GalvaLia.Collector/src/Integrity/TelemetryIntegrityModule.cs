using System.Text.Json;
using GalvaLia.Common.Crypto;
using GalvaLia.Common.Events;

namespace GalvaLia.Collector.Integrity;

/// <summary>
/// The Telemetry Integrity Module ("TIM"): the tamper-evident escort for
/// every telemetry envelope the Collector emits.
///
/// <para>
/// Pipeline placement (mandatory, in this order):
/// </para>
/// <code>
/// ETW/WER/EDR event
///     |
///     v
/// Normalise into EventEnvelope
///     |
///     v
/// Assign Sequence and hash the previous signature (chain link)
///     |
///     v
/// Ed25519 key is unsealed from DPAPI (or loaded at agent start)
///     |
///     v
/// Sign canonical(EventEnvelope) with server's Ed25519 key
///     |
///     v
/// Emit SignedEvent(Envelope, Signature, ChainHash) over IPC
/// </code>
///
/// <para>
/// The TIM holds only the signer and the producer-local state (the
/// monotonic <see cref="_nextSequence"/> counter and <see cref="_previousSignature"/>).
/// </para>
///
/// <para>Thread-safety: every public member is safe to call from multiple
/// threads. The <see cref="_gate"/> lock serialises the chain state used
/// for signing.</para>
/// </summary>
public sealed class TelemetryIntegrityModule
{
    private readonly IEventSigner _signer;

    // Chain state. Resets when the Collector service restarts, so the new
    // chain starts again at the starting sequence and the genesis seed.
    private long _nextSequence;

    private byte[] _previousSignature;

    public ReadOnlyMemory<byte> PublicKey => _signer.PublicKey;

    /// <summary>Next sequence number that <see cref="SignEvent"/> will assign (monotonic, per producer).</summary>
    public long NextSequence { get { using (_gate.EnterScope()) return _nextSequence; } }

    private readonly Lock _gate = new();

    /// <param name="signer">
    /// The signer used to sign each outgoing envelope. Any implementation
    /// must satisfy the same contract.
    /// </param>
    /// <param name="startingSequence">
    /// Initial sequence number; the live Collector starts at 0.
    /// </param>
    public TelemetryIntegrityModule(IEventSigner signer, long startingSequence = 0L)
    {
        ArgumentNullException.ThrowIfNull(signer);
        // Negative starts are refused, so every signed sequence is non-negative and VerifyChain's
        // genesis case stays at sequence 0.
        ArgumentOutOfRangeException.ThrowIfNegative(startingSequence);
        _signer = signer;
        _nextSequence = startingSequence;
        _previousSignature = IntegrityChainConstants.GenesisSeed;
    }

    /// <summary>
    /// Signs an envelope, populating <see cref="EventEnvelope.Sequence"/>
    /// and producing the resulting <see cref="SignedEvent"/> carrying the
    /// signature and chain link.
    ///
    /// <para>
    /// The caller's <c>Sequence</c> is overwritten: the TIM is the sole
    /// authority on chain position. Every other field is signed as given.
    /// The chain link is the SHA-256 digest of the previous signature (or
    /// of the genesis seed for the first event).
    /// </para>
    /// </summary>
    /// <param name="envelope">The envelope to sign.</param>
    public SignedEvent SignEvent(EventEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        using (_gate.EnterScope())
        {
            // The with-copy leaves the caller's envelope unchanged and signs only the copy.
            EventEnvelope signed = envelope with
            {
                Sequence = _nextSequence,
            };

            // The signed bytes must match what CanonicalEnvelopeBytes produces on the verifying
            // side, or every signature fails; both use SignedEvent.CanonicalJsonOptions.
            byte[] canonical = JsonSerializer.SerializeToUtf8Bytes(signed, SignedEvent.CanonicalJsonOptions);
            // The link hashes the previous signature, not the previous envelope, so it binds both
            // the order of events and their content.
            byte[] chainHash = System.Security.Cryptography.SHA256.HashData(_previousSignature);
            byte[] signature = _signer.Sign(canonical);

            // State advances only after Sign returns; if signing throws, the sequence and link are
            // reused by the next event, leaving no gap.
            _previousSignature = signature;
            // Sign, assignment and increment all run under the lock, so sequence order always
            // matches chain order.
            _nextSequence++;

            return new SignedEvent(signed, signature, chainHash);
        }
    }

    /// <summary>
    /// Independent chain verification over a finite list of signed events.
    ///
    /// <para>
    /// Returns the index (0-based) of the first event whose sequence,
    /// signature or chain link fails to verify, or <c>-1</c> if the entire
    /// list is valid. A list starting at sequence 0 verifies fully from the
    /// genesis seed; a list starting later anchors at its first event and
    /// verifies the rest forward.
    /// </para>
    /// </summary>
    /// <param name="events">Events, in ascending sequence order.</param>
    /// <param name="verifier">
    /// Public-key verifier. Caller is responsible for obtaining the
    /// server's authoritative public key, never from the envelope itself.
    /// </param>
    public static int VerifyChain(IReadOnlyList<SignedEvent> events, IEventVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(verifier);

        // An empty list counts as valid.
        if (events.Count == 0) return -1;

        // Anchor at the first event. If its sequence is 0, verify against
        // the genesis seed; otherwise trust its chain link and let the rest
        // of the list verify forward.
        byte[] previousSignature = events[0].Envelope.Sequence == 0L
            ? IntegrityChainConstants.GenesisSeed
            : [];
        // Later events must be exactly consecutive: a gap or a duplicate fails at that index.
        long expectedSequence = events[0].Envelope.Sequence;
        bool anchored = true;

        for (int i = 0; i < events.Count; i++)
        {
            SignedEvent current = events[i];

            // Example: a list starting at 5 expects 5, 6, 7; an event carrying 8 at index 2
            // returns 2.
            if (current.Envelope.Sequence != expectedSequence) return i;

            // The first anchored event supplies its own chain link
            // (the caller asserts trust in that anchor); subsequent
            // events must link back to the prior signature.
            if (anchored)
            {
                // If the first event is the genesis event (sequence 0),
                // bind its chain hash to the genesis-seed digest; otherwise
                // accept whatever value it carries.
                if (current.Envelope.Sequence == 0L)
                {
                    // previousSignature is the genesis seed on this path, because the initializer
                    // chose it for sequence 0.
                    byte[] genesisDigest = System.Security.Cryptography.SHA256.HashData(previousSignature);
                    if (!current.ChainHash.AsSpan().SequenceEqual(genesisDigest))
                        return i;
                }

                // For a start above 0 the first ChainHash is never checked, so the anchor's own
                // link is accepted as given.
                anchored = false;
            }
            else
            {
                byte[] expectedPrevDigest = System.Security.Cryptography.SHA256.HashData(previousSignature);

                if (!current.ChainHash.AsSpan().SequenceEqual(expectedPrevDigest))
                    return i;
            }

            byte[] canonical = current.CanonicalEnvelopeBytes();
            // The signature is checked after the link, so a broken link and a bad signature both
            // report the same index.
            if (!verifier.Verify(canonical, current.Signature)) return i;

            // Link forward.
            previousSignature = current.Signature;
            // The check after 0-based comparisons relies on the last sequence not being
            // long.MaxValue; the increment is unchecked.
            expectedSequence++;
        }

        return -1;
    }
}
