using System.Text.Json.Serialization;

namespace Twinpane.WinUI.Licensing;

/// <summary>A signed entitlement as the licensing service issues it: the payload and its Ed25519 signature, both base64.</summary>
public sealed class SignedEntitlement
{
    [JsonPropertyName("payload")]
    public string Payload { get; set; } = "";

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";
}

/// <summary>The entitlement inside a signed payload; the times are Unix seconds.</summary>
public sealed record Entitlement(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("issuedAt")] double IssuedAt,
    [property: JsonPropertyName("expiresAt")] double? ExpiresAt);

/// <summary>The body that activation posts to the licensing service.</summary>
public sealed record ActivationRequest
{
    [JsonPropertyName("identity")]
    public string Identity { get; init; } = "";

    [JsonPropertyName("trial")]
    public bool Trial { get; init; }
}
