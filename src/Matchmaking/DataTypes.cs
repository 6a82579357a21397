using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Matchmaking;

// Wire / record types for the HTTP matchmaking client — the query/outcome records
// the client hands back, plus the internal JSON request/response records.

/// <summary>The page of rooms returned by a room-browse query.</summary>
internal sealed record RoomBrowsePageWire(
    [property: JsonPropertyName("data")] RoomBrowseItem[]  Data,
    [property: JsonPropertyName("page")] RoomBrowsePageInfoWire Page);

/// <summary>
/// Paging block carried under the "page" key of RoomBrowsePageWire. As a positional record it is
/// built through its constructor: System.Text.Json reads "cursor_next" and "has_more" by the JSON
/// names set on the matching properties and passes the values in as constructor arguments.
/// </summary>
internal sealed record RoomBrowsePageInfoWire(
    [property: JsonPropertyName("cursor_next")] string CursorNext,
    [property: JsonPropertyName("has_more")]    bool   HasMore);

/// <summary>Reservation/drain snapshot a room front answers with — the room's<br/>
/// lifecycle-gate state plus its drain window.</summary>
public sealed record RoomPlacementAck(
    [property: JsonPropertyName("state")]        string        State,
    [property: JsonPropertyName("open")]         bool          Open,
    [property: JsonPropertyName("draining")]     bool          Draining,
    [property: JsonPropertyName("drain_cause")]  string?       DrainCause,
    [property: JsonPropertyName("drain_until")]  DateTimeOffset? DrainUntil,
    [property: JsonPropertyName("open_refused")] bool          OpenRefused);

/// <summary>
/// Room policy values the room resolved and acknowledged.</summary>
public sealed record RoomConfigAck(
    [property: JsonPropertyName("capacity")]               int Capacity,
    [property: JsonPropertyName("reservation_ttl_seconds")] int ReservationTtlSeconds,
    [property: JsonPropertyName("room_lifetime_seconds")]  int RoomLifetimeSeconds,
    [property: JsonPropertyName("room_idle_timeout_seconds")] int? RoomIdleTimeoutSeconds,
    [property: JsonPropertyName("max_rooms")]              int MaxRooms,
    [property: JsonPropertyName("version")]                int Version);

/// <summary>The outcome of registering a room slot. <see cref="Created"/> is true when a fresh setup<br/>
/// was accepted and placed, false when an existing setup was updated in place.
/// Placement reports the room front's reservation/drain snapshot.
/// RoomConfig is the room's resolved config and may be null.
/// RosterCheck is the reported roster-check reason and may be null.</summary>
public sealed record UpsertRoomResponse(
    [property: JsonPropertyName("created")]   bool         Created,
    [property: JsonPropertyName("placement")] RoomPlacementAck Placement,
    [property: JsonPropertyName("room_config")] RoomConfigAck? RoomConfig = null,
    [property: JsonPropertyName("roster_check")] string? RosterCheck = null);

// Internal HTTP wire types, private to the SDK: the matchmaking intents.
internal sealed record FindMatchRequestWire(
    [property: JsonPropertyName("player_id")]  string  PlayerId,
    [property: JsonPropertyName("matchmaker")] string? Matchmaker = null,
    [property: JsonPropertyName("wait_ms")]    int     WaitMs     = 0,
    [property: JsonPropertyName("search_age_ms")] int  SearchAgeMs = 0,
    [property: JsonPropertyName("room_name")]  string? RoomName   = null);

internal sealed record FindMatchResponseWire(
    [property: JsonPropertyName("status")]            string?          Status,
    [property: JsonPropertyName("room_name")]         string?          RoomName,
    [property: JsonPropertyName("reservation_token")] string?          ReservationToken,
    [property: JsonPropertyName("expires_at")]        DateTimeOffset?  ExpiresAt,
    [property: JsonPropertyName("connect")]           RoomConnect?     Connect,
    [property: JsonPropertyName("region")]            string?          Region,
    [property: JsonPropertyName("attributes")]        object?          Attributes,
    [property: JsonPropertyName("expires_in")]        int?             ExpiresIn,
    [property: JsonPropertyName("retry_after_ms")]    int?             RetryAfterMs);

internal sealed record JoinRoomRequestWire(
    [property: JsonPropertyName("player_id")] string? PlayerId);

internal sealed record UpsertRoomRequestWire(
    [property: JsonPropertyName("room_name")]    string          RoomName,
    [property: JsonPropertyName("players")]      int             Players,
    [property: JsonPropertyName("capacity")]     int             Capacity,
    [property: JsonPropertyName("open")]         bool            Open,
    [property: JsonPropertyName("created_at")]   DateTimeOffset? CreatedAt,
    [property: JsonPropertyName("state")]        string?         State,
    [property: JsonPropertyName("attributes")]   object?         Attributes,
    [property: JsonPropertyName("connect")]      RoomConnect?    Connect,
    [property: JsonPropertyName("region")]       string?         Region,
    [property: JsonPropertyName("instance_id")]  string?         InstanceId,
    [property: JsonPropertyName("roster_hash")]  string?         RosterHash,
    [property: JsonPropertyName("roster_count")] long?           RosterCount,
    [property: JsonPropertyName("peer")]         RoomPeer?       Peer);
