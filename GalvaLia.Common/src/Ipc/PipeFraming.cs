namespace GalvaLia.Common.Ipc;

/// <summary>
/// Framing limits for messages sent over <see cref="PipeNames.SignedEventStream" />.
/// A maximum frame size is enforced to prevent a misbehaving peer from forcing an
/// unbounded allocation.
/// </summary>
public static class PipeFraming
{
    /// <summary>
    /// Frames larger than this are over the limit; 4 * 1024 * 1024 is 4,194,304 bytes, so the cap
    /// never nears int overflow.
    /// </summary>
    public const int MaxFrameBytes = 4 * 1024 * 1024;  // 4 MB
}
