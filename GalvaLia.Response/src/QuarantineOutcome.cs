using System.Text.Json.Serialization;

namespace GalvaLia.Response;

/// <summary>
/// The result of asking for a file to be quarantined.
///
/// Serialised by the wire name pinned on each member, so the member here says out loud what the
/// wire strings mean rather than what a reader has to work out from them.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<QuarantineOutcome>))]
public enum QuarantineOutcome
{
    /// <summary>
    /// Wire names are pinned. "already_gone" and "refused" have the same spelling as in
    /// ContainmentOutcome, so a reader of the trail sees one word for each meaning.
    /// </summary>
    [JsonStringEnumMemberName("quarantined")] Quarantined,
    [JsonStringEnumMemberName("already_gone")] AlreadyGone,
    [JsonStringEnumMemberName("locked")] Locked,
    [JsonStringEnumMemberName("access_denied")] AccessDenied,
    [JsonStringEnumMemberName("failed")] Failed,
    [JsonStringEnumMemberName("refused")] Refused
}
