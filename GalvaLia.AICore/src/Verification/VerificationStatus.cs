namespace GalvaLia.AICore.Verification;

/// <summary>What verifying one signed event found; any set bit is a failure.</summary>
[Flags]
public enum VerificationStatus
{
    Ok = 0,
    /// <summary>The signature does not match the canonical envelope under the Collector's key.</summary>
    SignatureFailure = 1,
    /// <summary>The chain hash is not SHA-256 of the previous event's signature.</summary>
    ChainBreak = 2,
    /// <summary>The sequence number does not follow the previous one.</summary>
    SequenceBreak = 4,
}
