using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>A revision stamp of the platform's authority: the run epoch, the row's revision and the stream's delivered-through.</summary>
internal sealed record UplinkAuthorityStamp
{
    [JsonPropertyName("epoch")] public string Epoch { get; init; } = "";
    [JsonPropertyName("revision")] public string Revision { get; init; } = "";
    [JsonPropertyName("through")] public string? Through { get; init; }
}

/// <summary>One inbound runtime data change (<c>data_update</c>).</summary>
internal sealed record UplinkDataUpdate
{
    [JsonPropertyName("project_id")] public string ProjectId { get; init; } = "";
    [JsonPropertyName("client_key")] public string ClientKey { get; init; } = "";
    [JsonPropertyName("entity")] public string Entity { get; init; } = "";
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("op")] public string Op { get; init; } = "upsert";
    [JsonPropertyName("data")] public JsonElement Data { get; init; }
    [JsonPropertyName("version")] public long? Version { get; init; }
    [JsonPropertyName("authority")] public UplinkAuthorityStamp? Authority { get; init; }
}

/// <summary>A subscription's establishment ack: the stream's epoch and delivered-through.</summary>
internal sealed record UplinkSubscribeDataAck(
    [property: JsonPropertyName("client_key")] string ClientKey,
    [property: JsonPropertyName("entity")] string Entity,
    [property: JsonPropertyName("epoch")] string Epoch,
    [property: JsonPropertyName("through")] string Through);

/// <summary>A room-presence fact: the players a room holds now.</summary>
internal sealed record UplinkRoomPresence(
    [property: JsonPropertyName("room_name")] string RoomName,
    [property: JsonPropertyName("players")] IReadOnlyList<string> Players);

/// <summary>The platform's answer to a delivered reservation.</summary>
internal sealed record UplinkJoinAck(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error);

/// <summary>The death of a process this host ran.</summary>
internal sealed record UplinkProcessEnded
{
    [JsonPropertyName("room_name")] public required string RoomName { get; init; }
    [JsonPropertyName("deployment_id")] public required string DeploymentId { get; init; }
    [JsonPropertyName("reason")] public required string Reason { get; init; }
    [JsonPropertyName("detail")] public string? Detail { get; init; }
    [JsonPropertyName("exit_code")] public int? ExitCode { get; init; }
    [JsonPropertyName("signal")] public string? Signal { get; init; }
    [JsonPropertyName("oom_killed")] public bool OomKilled { get; init; }
}

internal enum UplinkWriteStatus
{
    Accepted,
    Rejected,
    Unknown,
    NotSent,
    Unconfirmed
}

/// <summary>The decoded outcome of one runtime-data write.</summary>
internal sealed record UplinkWriteOutcome
{
    [JsonPropertyName("status")] public UplinkWriteStatus Status { get; init; }
    [JsonPropertyName("operation_id")] public string? OperationId { get; init; }
    [JsonPropertyName("record_id")] public string? RecordId { get; init; }
    [JsonPropertyName("epoch")] public string? Epoch { get; init; }
    [JsonPropertyName("revision")] public string? Revision { get; init; }
    [JsonPropertyName("deleted")] public bool Deleted { get; init; }
    [JsonPropertyName("data")] public JsonElement? Data { get; init; }
    [JsonPropertyName("rejection")] public string? Rejection { get; init; }
    [JsonPropertyName("error_code")] public int? ErrorCode { get; init; }
    [JsonPropertyName("detail")] public string? Detail { get; init; }

    public static UplinkWriteOutcome NotSent(string detail) => new() { Status = UplinkWriteStatus.NotSent, Detail = detail };
}

/// <summary>One row read: found or not, its data and authority stamp.</summary>
internal sealed record UplinkQueryOutcome(
    [property: JsonPropertyName("found")] bool Found,
    [property: JsonPropertyName("data")] JsonElement Data,
    [property: JsonPropertyName("authority")] UplinkAuthorityStamp? Authority);

/// <summary>One changed row of a changes page.</summary>
internal sealed record UplinkChangeRow(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("op")] string Op,
    [property: JsonPropertyName("data")] JsonElement Data,
    [property: JsonPropertyName("authority")] UplinkAuthorityStamp Authority);

/// <summary>One page of changes since a cursor; <see cref="Full" /> when the epoch moved and the page re-seeds the stream.</summary>
internal sealed record UplinkChangesOutcome(
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("full")] bool Full,
    [property: JsonPropertyName("epoch")] string Epoch,
    [property: JsonPropertyName("through")] string Through,
    [property: JsonPropertyName("cursor")] string? Cursor,
    [property: JsonPropertyName("rows")] IReadOnlyList<UplinkChangeRow> Rows);
