using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Matchmaking;

/// <summary>
/// Endpoint payload returned by the server for room join responses.
/// </summary>
/// <remarks>
/// The <c>Transport</c> field is a free string.
/// </remarks>
public sealed record RoomPeer(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("transport")] string Transport);
