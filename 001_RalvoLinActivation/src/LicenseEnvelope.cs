using System.Text.Json.Serialization;

namespace RalvoLin.Activation;

/// <summary>The server's license envelope.</summary>
public sealed record LicenseEnvelope(
    [property: JsonPropertyName("algorithm")] string Algorithm,
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature,
    [property: JsonPropertyName("kid")] string? Kid = null);
