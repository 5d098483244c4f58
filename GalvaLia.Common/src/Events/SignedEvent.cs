using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaLia.Common.Events;

/// <summary>
/// The one canonical JSON form of an envelope. Signing, hashing and NDJSON storage all
/// use these exact options, so the bytes that were signed are the bytes that are checked.
/// </summary>
public sealed record SignedEvent(EventEnvelope Envelope, [property: JsonPropertyName("sig")] byte[] Signature,
	[property: JsonPropertyName("chain")] byte[] ChainHash)
{
	/// <summary>The envelope serialized with <see cref="CanonicalJsonOptions"/>.</summary>
	public byte[] CanonicalEnvelopeBytes() => JsonSerializer.SerializeToUtf8Bytes(Envelope, CanonicalJsonOptions);

	/// <summary>Property names exactly as declared (PascalCase), UTF-8, no escaping of readable characters.</summary>
	public static readonly JsonSerializerOptions CanonicalJsonOptions = new()
	{
		PropertyNamingPolicy = null,
		WriteIndented = false,
		DefaultIgnoreCondition = JsonIgnoreCondition.Never,
		NumberHandling = JsonNumberHandling.Strict,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};
}
