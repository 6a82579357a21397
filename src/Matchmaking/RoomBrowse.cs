using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Matchmaking;

/// <summary>One roster row (<c>GET /v1/matchmaking/rooms</c>).</summary>
/// <remarks>
/// <see cref="State"/> carries the matchmaking-owned lifecycle value;
/// engine-reported live phase lives in <see cref="PlacementState"/>.
/// </remarks>
public sealed record RoomListItem(
    [property: JsonPropertyName("room_name")] string RoomName,
    [property: JsonPropertyName("players")] int Players,
    [property: JsonPropertyName("capacity")] int Capacity,
    [property: JsonPropertyName("age_sec")] int AgeSec,
    [property: JsonPropertyName("state")] string? State = null,
    [property: JsonPropertyName("closing")] bool Closing = false,
    [property: JsonPropertyName("placement_state")] string? PlacementState = null,
    [property: JsonPropertyName("open")] bool Open = true,
    [property: JsonPropertyName("drain_until")] DateTimeOffset? DrainUntil = null,
    [property: JsonPropertyName("drain_cause")] string? DrainCause = null,
    [property: JsonPropertyName("connect")] RoomConnect? Connect = null,
    [property: JsonPropertyName("region")] string? Region = null,
    [property: JsonPropertyName("attributes")] object? Attributes = null,
    [property: JsonPropertyName("instance_id")] string? InstanceId = null,
    [property: JsonPropertyName("peer")] RoomPeer? Peer = null
);

/// <summary>One item on <c>GET /v1/matchmaking/rooms/browse</c>.</summary>
/// <remarks>
/// Lifecycle vs engine responsibilities mirror <see cref="RoomListItem"/>;
/// <see cref="State"/> is the matchmaking-owned lifecycle field and
/// <see cref="PlacementState"/> holds the engine-reported phase.
/// </remarks>
public sealed record RoomBrowseItem(
    [property: JsonPropertyName("room_name")] string RoomName,
    [property: JsonPropertyName("players")] int Players,
    [property: JsonPropertyName("capacity")] int Capacity,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("placement_state")] string? PlacementState,
    [property: JsonPropertyName("region")] string? Region,
    [property: JsonPropertyName("attributes")] object? Attributes,
    [property: JsonPropertyName("connect")] RoomConnect? Connect
);

/// <summary>Query for <see cref="Platform.Matchmaking.Browse"/>. <c>null</c> fields are omitted.</summary>
public sealed record RoomBrowseFilter(
    string? PlacementState = null,
    string? Region = null,
    IReadOnlyDictionary<string, string?>? Attributes = null
);

/// <summary>One page of browse results with an optional continuation cursor.</summary>
public sealed record RoomBrowsePage(
    IReadOnlyList<RoomBrowseItem> Data,
    string? CursorNext,
    bool HasMore
);
