/*
 * Covers the shared library: Ed25519 signatures over an envelope's canonical bytes, frame writing
 * and reading on a stream, the guard hold file and the running-binary stamp. Signed produces a
 * heartbeat event signed directly with BouncyCastle. Its chain hash is 32 zero bytes, which none
 * of these tests inspects.
 */
using GalvaLia.Common.Crypto;
using GalvaLia.Common.Events;
using GalvaLia.Common.Guard;
using GalvaLia.Common.Ipc;
using GalvaLia.Common.Platform;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace GalvaLia.Tests.Common;

public class CommonTests
{
    /// <summary>
    /// Each call makes a fresh key pair, so a second call yields an unrelated public key for the
    /// wrong-key check.
    /// </summary>
    static SignedEvent Signed(out byte[] publicKey, long sequence = 1)
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        publicKey = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
        var envelope = new EventEnvelope(sequence, DateTimeOffset.UtcNow, EventSourceKind.Internal, EventCategory.Unknown,
            EventSeverity.Info, "host", new InternalEventPayload("heartbeat", "alive"));
        var bytes = new SignedEvent(envelope, [], []).CanonicalEnvelopeBytes();
        var signer = new Ed25519Signer();
        signer.Init(true, pair.Private);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return new SignedEvent(envelope, signer.GenerateSignature(), new byte[32]);
    }

    [Fact]
    public void SignatureVerifiesWithTheRightKeyAndNotAfterAChange()
    {
        var signed = Signed(out var key);
        var verifier = new Ed25519Verifier(key);
        var bytes = signed.CanonicalEnvelopeBytes();
        Assert.True(verifier.Verify(bytes, signed.Signature));
        // Flipping one bit in the canonical bytes must make the same signature fail.
        bytes[^2] ^= 1;
        Assert.False(verifier.Verify(bytes, signed.Signature));
        Signed(out var otherKey);
        Assert.False(new Ed25519Verifier(otherKey).Verify(signed.CanonicalEnvelopeBytes(), signed.Signature));
    }

    [Fact]
    public async Task FramesRoundTripAndOversizedOnesAreRefused()
    {
        var signed = Signed(out var key, sequence: 42);
        var stream = new MemoryStream();
        await FrameWriter.WriteFrameAsync(stream, signed, default);
        // Two frames back to back show the reader stops exactly at a frame boundary. The second
        // frame is read with the synchronous ReadFrame on the same stream.
        await FrameWriter.WriteFrameAsync(stream, signed, default);
        stream.Position = 0;
        var first = await FrameReader.ReadFrameAsync(stream, default);
        var second = FrameReader.ReadFrame(stream);
        Assert.Equal(42, first!.Envelope.Sequence);
        Assert.IsType<InternalEventPayload>(second!.Envelope.Payload);
        Assert.True(new Ed25519Verifier(key).Verify(first.CanonicalEnvelopeBytes(), first.Signature));
        // At a clean end of stream, with no length bytes left, the reader returns null instead of
        // throwing.
        Assert.Null(await FrameReader.ReadFrameAsync(stream, default));

        // The first four bytes read big-endian as a length far beyond the two bytes that follow.
        // The reader refuses it as invalid data rather than trying to read a body.
        var oversized = new MemoryStream([0x00, 0x40, 0x00, 0x01, 1, 2]);
        await Assert.ThrowsAsync<InvalidDataException>(async () => await FrameReader.ReadFrameAsync(oversized, default));
        // A length of 9 followed by only one byte is a truncated frame. That throws, unlike the
        // clean end above, which returns null.
        Assert.Throws<EndOfStreamException>(() => FrameReader.ReadFrame(new MemoryStream([0, 0, 0, 9, 1])));
    }

    [Fact]
    public void GuardHoldIsWrittenReadClampedAndReleased()
    {
        var path = Path.Combine(Path.GetTempPath(), "galvalia-tests", Guid.NewGuid().ToString("N"), "hold.txt");
        var now = DateTimeOffset.UtcNow;
        // A request for 100,000 minutes is clamped to MaxMinutes. The newline in the reason is
        // turned into a space, so the stored reason stays on one line.
        GuardHold.Write(path, 100_000, "tester", "maintenance\nwindow");
        var hold = GuardHold.Read(path, now);
        Assert.NotNull(hold);
        Assert.Equal("tester", hold!.By);
        Assert.Equal("maintenance window", hold.Reason);
        Assert.InRange((hold.Until - now).TotalMinutes, GuardHold.MaxMinutes - 2, GuardHold.MaxMinutes + 1);

        // An unreadable file still counts as a hold. By falls back to "unknown", a note is added,
        // and the hold lasts DefaultMinutes, as the expiry check below shows.
        File.WriteAllLines(path, ["minutes=garbage", "by="]);
        var fallback = GuardHold.Read(path, now)!;
        Assert.Equal("unknown", fallback.By);
        Assert.Contains("could not be read", fallback.Note);
        Assert.Null(GuardHold.Read(path, now.AddMinutes(GuardHold.DefaultMinutes + 5)));

        // Release reports true when it removed a hold, and after that Read finds none.
        Assert.True(GuardHold.Release(path));
        Assert.Null(GuardHold.Read(path, now));
    }

    [Fact]
    public void RunningBinaryStampChecksAsCurrentThenAsAnotherBinary()
    {
        var path = Path.Combine(Path.GetTempPath(), "galvalia-tests", Guid.NewGuid().ToString("N"), "stamp.json");
        // A missing stamp file gives Unknown.
        Assert.Equal(BinaryFreshness.Unknown, RunningBinary.Check(path, "", out _));
        var stamp = RunningBinary.Stamp(path);
        Assert.NotNull(stamp);
        Assert.Equal(Environment.ProcessId, RunningBinary.Read(path)!.ProcessId);
        // Check compares the stamped process with the given binary path. The test host's own path
        // is Current, and the detail names the pid.
        Assert.Equal(BinaryFreshness.Current, RunningBinary.Check(path, Environment.ProcessPath!, out var detail));
        Assert.Contains($"pid {Environment.ProcessId}", detail);
        Assert.Equal(BinaryFreshness.DifferentBinary, RunningBinary.Check(path, Path.Combine(Path.GetTempPath(), "other.exe"), out _));

        // A pid near int.MaxValue is not expected to belong to a live process, so the rewritten
        // stamp reads as NotRunning.
        stamp!.ProcessId = int.MaxValue - 1;
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(stamp));
        Assert.Equal(BinaryFreshness.NotRunning, RunningBinary.Check(path, "", out _));
    }
}
