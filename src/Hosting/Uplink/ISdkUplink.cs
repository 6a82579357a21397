using System.Text.Json;
using VelbeTec.Sdk.Wire;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>The process's data-plane uplink to the platform (ADR-210). Try* sends report whether the frame was taken.</summary>
internal interface ISdkUplink
{
    /// <summary>Counts up each time the socket is established again.</summary>
    int ConnectionGeneration { get; }

    /// <summary>The platform's id for this connected instance, once the handshake answered.</summary>
    string? InstanceId { get; }

    /// <summary>True once an inbound platform push has been decoded.</summary>
    bool IsAdmissionPush { get; }

    void SetDataUpdateHandler(Action<UplinkDataUpdate> handler);
    void SetSubscribeAckHandler(Action<UplinkSubscribeDataAck> handler);
    void SetStateSampleHandler(Action<WorldStateSample> handler);
    void SetReconnectedHandler(Action handler);

    bool TryLog(string message, string level, JsonElement? data);
    bool TryPublish(string group, string type, JsonElement payload, bool reliable);
    bool TrySendStateSample(string entity, string id, JsonElement data);
    bool TrySendRoomPresence(string routeKey, UplinkRoomPresence frame);
    bool TrySendTicketRelease(string reservationToken, string reason, string? detail);
    bool TryReportProcessEnded(UplinkProcessEnded frame);
    void TrySubscribe(string projectId, string clientKey, string entity, string keyPath, bool excludeDeleteWhere);
    void TryUnsubscribe(string projectId, string clientKey, string entity);

    Task<UplinkWriteOutcome> WriteDataAsync(string clientKey, string entity, string op, string id, JsonElement data,
        string? actingPlayerId, string? expectedRevision, CancellationToken ct);

    /// <summary>The row's data, or null when it is not found or the read is not answered.</summary>
    Task<JsonElement?> TryQueryDataAsync(string clientKey, string entity, string id, CancellationToken ct);

    /// <summary>The row with its authority stamp; null when the read is not answered.</summary>
    Task<UplinkQueryOutcome?> QueryDataAsync(string clientKey, string entity, string id, CancellationToken ct);

    /// <summary>One page of the changes since a revision cursor; null when not answered.</summary>
    Task<UplinkChangesOutcome?> ChangesAsync(string projectId, string clientKey, string entity, string keyPath,
        string epoch, string through, string? pageCursor, CancellationToken ct);

    Task<UplinkJoinAck?> SendJoinAndAwaitAckAsync(string routeKey, string roomName, long seq, string playerId,
        string reservationToken, TimeSpan timeout, CancellationToken ct);
}
