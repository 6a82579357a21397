using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Matchmaking;

/// <summary>
/// SDK-facing outcome of consuming a directed reservation, in the service's
/// HTTP wire shape.
/// </summary>
public sealed record ConsumeReservationResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("room_name")] string? RoomName = null,
    [property: JsonPropertyName("player_id")] string? PlayerId = null,
    [property: JsonPropertyName("error_code")] string? ErrorCode = null);
