/*
 * Internal records that map C# properties to the service's snake_case JSON field names.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Matchmaking;

/// <summary>
/// ConnectionId defaults to null, so a member needs only a player id.
/// </summary>
internal sealed record RosterMemberWire(
    [property: JsonPropertyName("player_id")]
    string PlayerId,
    [property: JsonPropertyName("connection_id")]
    string? ConnectionId = null);

/// <summary>
/// RoomName is optional and defaults to null.
/// </summary>
internal sealed record ConsumeReservationRequestWire(
    [property: JsonPropertyName("player_id")]
    string PlayerId,
    [property: JsonPropertyName("room_name")]
    string? RoomName = null);
