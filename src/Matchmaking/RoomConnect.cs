using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Matchmaking;

/// <summary>
/// A transport-neutral connection reference returned by the matchmaking service.
/// </summary>
/// <remarks>
/// The <c>Transport</c> field carries a free-string label.
/// </remarks>
public sealed record RoomConnect(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("transport")] string Transport,
    [property: JsonPropertyName("connect_string")] string? ConnectString = null,
    [property: JsonPropertyName("region")] string? Region = null);
