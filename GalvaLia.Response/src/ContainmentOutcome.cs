using System.Text.Json.Serialization;

namespace GalvaLia.Response;

/// <summary>
/// The result of asking for a process to be contained.
///
/// Serialised by the wire name pinned on each member, so the member here says out loud what the
/// wire strings mean rather than what a reader has to work out from them.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ContainmentOutcome>))]
public enum ContainmentOutcome
{
    /// <summary>
    /// Wire names are pinned, so renaming a member does not change stored or transmitted outcomes.
    /// </summary>
    [JsonStringEnumMemberName("suspended")] Suspended,
    [JsonStringEnumMemberName("already_gone")] AlreadyGone,
    [JsonStringEnumMemberName("refused")] Refused,
    [JsonStringEnumMemberName("failed")] Failed,
    [JsonStringEnumMemberName("already_suspended")] AlreadySuspended,
    [JsonStringEnumMemberName("resumed")] Resumed,
    [JsonStringEnumMemberName("ended")] Ended
}
