using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Data;

/// <summary>A player's profile.</summary>
/// <param name="Id">The player id.</param>
/// <param name="Name">The display name.</param>
/// <param name="Status">The account status.</param>
/// <param name="Sso">The SSO providers linked.</param>
/// <param name="Country">The country.</param>
/// <param name="Joined">When the account was created.</param>
/// <param name="CreatedAt">When the row was created.</param>
/// <param name="UpdatedAt">When the row was last updated.</param>
public sealed record PlayerProfile(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("sso")] IReadOnlyList<string>? Sso,
    [property: JsonPropertyName("country")] string? Country,
    [property: JsonPropertyName("joined")] string? Joined,
    [property: JsonPropertyName("created_at")] DateTime CreatedAt,
    [property: JsonPropertyName("updated_at")] DateTime UpdatedAt);
