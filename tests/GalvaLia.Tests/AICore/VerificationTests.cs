/*
 * Checks ChainTracker against frames signed by the Signing helper. An untouched chain verifies,
 * and an edited envelope fails its signature. Skipping a frame breaks both the chain hash and the
 * sequence. Each case uses a new tracker, because a result depends on the frames the tracker has
 * already seen.
 */
using GalvaLia.AICore.Verification;
using GalvaLia.Common.Events;
using GalvaLia.Tests.Reasoning;
using Xunit;

namespace GalvaLia.Tests.AICore;

public class VerificationTests
{
    [Fact]
    public void IntactChainVerifiesAndATamperedOrReorderedFrameFails()
    {
        var signing = new Signing();
        var frames = Telemetry.Chain().Select(signing.Sign).ToList();

        var intact = new ChainTracker(signing.Verifier);
        Assert.All(frames, f => Assert.Equal(VerificationStatus.Ok, intact.Verify(f)));

        var tamper = new ChainTracker(signing.Verifier);
        tamper.Verify(frames[0]);
        var edited = frames[1] with { Envelope = frames[1].Envelope with { HostName = "OTHER" } };
        // Only the envelope changed, so the chain hash (taken from frame 0's signature) still
        // links and only the signature fails.
        Assert.Equal(VerificationStatus.SignatureFailure, tamper.Verify(edited));

        var reorder = new ChainTracker(signing.Verifier);
        reorder.Verify(frames[0]);
        // Frame 2 hashes frame 1's signature, not frame 0's, and its sequence skips one. Both
        // flags are therefore set, yet this counts as a single failure.
        Assert.Equal(VerificationStatus.ChainBreak | VerificationStatus.SequenceBreak, reorder.Verify(frames[2]));
        Assert.Equal(1, reorder.FailCount);

        // A connection may join the chain mid-way, but the Collector's first event must link to
        // the genesis seed.
        Assert.Equal(VerificationStatus.Ok, new ChainTracker(signing.Verifier).Verify(frames[2]));
        var genesis = new Signing();
        // An event with sequence 0 must carry the genesis-seed hash. Handing it another frame's
        // chain hash is reported as a chain break, even though the signature is valid.
        var first = genesis.Sign(Telemetry.Chain()[0] with { Sequence = 0 });
        Assert.Equal(VerificationStatus.ChainBreak, new ChainTracker(genesis.Verifier).Verify(first with { ChainHash = frames[1].ChainHash }));
    }
}
