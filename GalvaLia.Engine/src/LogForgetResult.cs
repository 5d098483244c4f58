namespace GalvaLia.Engine;

/// <summary>
/// What disposing of the event log did: how many lines it removed, and the ones
/// that could not be read or removed. The count is for the operator's receipt;
/// the detail names which lines are still there and why.
/// </summary>
public sealed record LogForgetResult(int Removed, IReadOnlyList<string> Failed)
{
    /// <summary>A result that touched nothing, for a deployment with no log yet.</summary>
    public static LogForgetResult None { get; } = new(0, Array.Empty<string>());
}
