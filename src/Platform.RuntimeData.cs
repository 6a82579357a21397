using System.Text.Json;
using VelbeTec.Sdk.Data;
using VelbeTec.Sdk.Hosting.Uplink;
using VelbeTec.Sdk.Matchmaking;

namespace VelbeTec.Sdk;

public static partial class Platform
{
    /// <summary>
    ///     One runtime data change received on the project uplink (ADR-210). <see cref="Op" /> is
    ///     <c>upsert</c> for an applied write (Data carries the row as the platform stored it), <c>delete</c> for
    ///     an applied delete (Data is an empty object), <c>delete_where</c> for a platform-applied predicate
    ///     delete, or <c>reset</c> when this client's entity stream lost continuity (Data is an empty object) -
    ///     the handler re-reads the rows it holds.
    /// </summary>
    public sealed record RuntimeDataUpdate(
        string ProjectId,
        string ClientKey,
        string Entity,
        string Id,
        JsonElement Data,
        string Op = "upsert",
        long? Version = null,
        string? Epoch = null,
        string? Revision = null)
    {
        /// <summary>True when the applied change is a delete of the row.</summary>
        public bool IsDelete => string.Equals(Op, "delete", StringComparison.Ordinal);

        /// <summary>True when the applied change is a platform-applied conditional bulk predicate delete.</summary>
        public bool IsDeleteWhere => string.Equals(Op, "delete_where", StringComparison.Ordinal);

        /// <summary>True when this client must re-read this entity's rows in case any change was lost in transit.</summary>
        public bool IsReset => string.Equals(Op, "reset", StringComparison.Ordinal);

        /// <summary>True when this change carries the platform revision authority (Epoch plus a Revision). False for changes that carry delivery versions only.</summary>
        public bool IsGoverned => Epoch is not null;

        /// <summary>For a delete-where change: the number of rows the platform deleted (0 on every other change).</summary>
        public int DeletedCount => IsDeleteWhere ? RuntimeDataDeleteWhere.Deleted(Data) : 0;

        /// <summary>
        ///     True when this delete-where change removes the given row snapshot: its predicate accepts the
        ///     row, and the row's known version (or revision) is not newer than the predicate's fence.
        /// </summary>
        public bool Covers(string id, JsonElement row)
        {
            // Only a delete_where change can cover a row, and only when its predicate matches the
            // snapshot.
            if (!IsDeleteWhere || !RuntimeDataDeleteWhere.Matches(Data, row))
                return false;
            // Compare the snapshot's own admission token to the predicate's durable fence: a change admitted
            // after the fence survives the removal, regardless of arrival order.
            if (!IsGoverned)
            {
                // Unstamped streams compare delivery versions. With fence 9, a row known at
                // version 7 is covered, and a row known at version 12 survives.
                var knownRow = _runtimeDataVersions.KnownVersion(ClientKey, Entity, id);
                var fence = RuntimeDataDeleteWhere.Before(Data);
                return !(knownRow > fence);
            }
            var knownRevision = _runtimeDataRevisions.Known(ClientKey, Entity, id);
            // A predicate with no cutoff revision covers every matching row, because no revision
            // is greater than long.MaxValue.
            var cutoff = RuntimeDataGovernedDeleteWhere.CutoffRevision(Data) ?? long.MaxValue;
            return !(knownRevision > cutoff);
        }

        /// <summary>Typed convenience overload of <see cref="Covers(string,System.Text.Json.JsonElement)" /> for handlers that kept a CLR row copy.</summary>
        public bool Covers<TRow>(string id, TRow row)
            => Covers(id, JsonSerializer.SerializeToElement(row, ExampleDataJsonOptions));
    }

    /// <summary>
    ///     Runtime data channel (ADR-210): reads, writes and subscriptions addressed by a pk_/sk_ client-key
    ///     handle over the uplink.
    /// </summary>
    public static class RuntimeData
    {
        /// <summary>The payload sent with a delete: an empty object.</summary>
        private static readonly JsonElement EmptyDeletePayload = JsonSerializer.SerializeToElement(new { });

        // Only plain client-key (pk_/sk_) invocations can use the runtime lane: the handle itself resolves the
        // invocation's environment. A project id has no client-side environment signal - reject it before the wire.
        internal static void EnsureClientKeyHandle(string clientKey)
        {
            // Only the prj_ prefix is refused here. An empty key or any other prefix is passed on
            // and left to the server.
            if (!string.IsNullOrEmpty(clientKey) && clientKey.StartsWith("prj_", StringComparison.Ordinal))
                throw new ArgumentException(
                    "RuntimeData requires a pk_/sk_ client-key handle (Room.ClientKey), not a project id — the server resolves the env from the handle and rejects a prj_ id without any client-side signal.",
                    nameof(clientKey));
        }

        /// <summary>
        /// The void overloads discard the write task. The outcome reaches the caller only through
        /// OnRuntimeDataWriteResult handlers.
        /// </summary>
        public static void Write(
            string clientKey, string entity, string id, object data,
            string? actingPlayerId = null, string? expectedRevision = null)
            => Submit(clientKey, entity, "upsert", id, data, actingPlayerId, expectedRevision, CancellationToken.None);

        public static Task<RuntimeDataWriteResult> WriteAsync(
            string clientKey, string entity, string id, object data,
            string? actingPlayerId = null, string? expectedRevision = null,
            CancellationToken ct = default)
            => Submit(clientKey, entity, "upsert", id, data, actingPlayerId, expectedRevision, ct);

        public static void Increment(
            string clientKey, string entity, string id, object data,
            string? actingPlayerId = null, string? expectedRevision = null)
            => Submit(clientKey, entity, "increment", id, data, actingPlayerId, expectedRevision, CancellationToken.None);

        public static Task<RuntimeDataWriteResult> IncrementAsync(
            string clientKey, string entity, string id, object data,
            string? actingPlayerId = null, string? expectedRevision = null,
            CancellationToken ct = default)
            => Submit(clientKey, entity, "increment", id, data, actingPlayerId, expectedRevision, ct);

        public static void Delete(
            string clientKey, string entity, string id,
            string? actingPlayerId = null, string? expectedRevision = null)
            => Submit(clientKey, entity, "delete", id, null, actingPlayerId, expectedRevision, CancellationToken.None);

        public static Task<RuntimeDataWriteResult> DeleteAsync(
            string clientKey, string entity, string id,
            string? actingPlayerId = null, string? expectedRevision = null,
            CancellationToken ct = default)
            => Submit(clientKey, entity, "delete", id, null, actingPlayerId, expectedRevision, ct);

        private static Task<RuntimeDataWriteResult> Submit(
            string clientKey, string entity, string op, string id, object? data,
            string? actingPlayerId, string? expectedRevision, CancellationToken ct)
        {
            EnsureClientKeyHandle(clientKey);
            // A delete always sends the empty object, whatever data argument the caller passed.
            var json = op == "delete"
                ? EmptyDeletePayload
                : JsonSerializer.SerializeToElement(data, ExampleDataJsonOptions);
            return SubmitRuntimeDataWriteAsync(
                clientKey, entity, op, id, json, actingPlayerId, expectedRevision, ct);
        }

        public static Task<JsonElement?> ReadAsync(
            string clientKey, string entity, string id, CancellationToken ct = default)
        {
            EnsureClientKeyHandle(clientKey);
            // Without an uplink the read returns null, which looks the same to the caller as a row
            // that was not found.
            return _uplink is { } uplink
                ? uplink.TryQueryDataAsync(clientKey, entity, id, ct)
                : Task.FromResult<JsonElement?>(null);
        }

        public static Task<JsonElement?> ReadSingletonAsync(
            string clientKey, string entity, CancellationToken ct = default)
        {
            EnsureClientKeyHandle(clientKey);
            // The empty id addresses the entity's singleton row.
            return _uplink is { } uplink
                ? uplink.TryQueryDataAsync(clientKey, entity, "", ct)
                : Task.FromResult<JsonElement?>(null);
        }

        /// <summary>
        ///     Open an explicit entity subscription (ADR-210); rows then arrive over
        ///     OnRuntimeDataUpdate. <see cref="Unsubscribe" /> cancels.
        /// </summary>
        public static void Subscribe(string clientKey, string entity, string keyPath)
            => Subscribe(clientKey, entity, keyPath, false);

        // Opt-in: the caller's code handles platform-applied delete-where conditional deletes
        // and their covered-row removals.
        public static void Subscribe(string clientKey, string entity, string keyPath, bool handlesDeleteWhere)
        {
            EnsureClientKeyHandle(clientKey);
            // Without an uplink nothing happens, and the route is not recorded, so no reconnect
            // re-read follows either.
            if (_uplink is not { } uplink) return;
            // Remember the subscription's keyPath so the reconnect re-read can re-query the held rows
            // through the new connection.
            _runtimeDataRoutes[(clientKey, entity)] = keyPath;
            // The last argument is the negation of handlesDeleteWhere.
            try
            { uplink.TrySubscribe(
                clientKey,
                clientKey,
                entity,
                keyPath,
                !handlesDeleteWhere);
            }
            catch (Exception ex)
            {
                // Best-effort by design (an unsent frame breaks nothing a later re-subscribe won't
                // restore), but never invisible — and rate-limited like the other data-update
                // failure reports, since a sustained send failure must not become a log hose.
                ReportRuntimeDataFailure("subscribe", entity, keyPath, ex);
            }
        }

        public static void Unsubscribe(string clientKey, string entity)
        {
            EnsureClientKeyHandle(clientKey);
            if (_uplink is not { } uplink) return;
            // An explicit unsubscribe stops the reconnect re-read for this entity (ADR-210).
            _runtimeDataRoutes.TryRemove((clientKey, entity), out _);
            try
            {
                uplink.TryUnsubscribe(
                    clientKey,
                    clientKey,
                    entity);
            }
            catch (Exception ex)
            {
                // Best-effort, same contract as Subscribe - but never invisible.
                ReportRuntimeDataFailure("unsubscribe", entity, null, ex);
            }
        }
    }

    /// <summary>The outcome status of one runtime-data write (ADR-210).</summary>
    public enum RuntimeDataWriteStatus
    {
        /// <summary>The platform durably committed the conditional mutation and returned its revision.</summary>
        Accepted,
        /// <summary>The platform answered a definite rejection; no mutation is implied.</summary>
        Rejected,
        /// <summary>The outcome could not be determined; the operation id needs platform resolution.</summary>
        Unknown,
        /// <summary>The write never went onto the uplink, so no mutation exists.</summary>
        NotSent,
        /// <summary>The write went onto its transport before confirmation ended; the platform's operation record may still resolve it.</summary>
        Unconfirmed
    }

    /// <summary>Outcome of one row-mutating runtime-data write (ADR-210), reported as a <see cref="RuntimeDataWriteStatus" />. Accepted means durable, never that any subscriber received the resulting frame; Rejected is a definite platform refusal (IsRevisionConflict names the wrong-version refusal whose Revision is the current row fence); NotSent means no mutation was recorded; Unconfirmed and Unknown mean the outcome is unavailable - reconcile that operation id. Data is the committed row where the platform returned one.</summary>
    public sealed record RuntimeDataWriteResult(
        string ClientKey,
        string Entity,
        string Id,
        string Op,
        RuntimeDataWriteStatus Status,
        string? OperationId = null,
        string? Epoch = null,
        string? Revision = null,
        bool Deleted = false,
        JsonElement? Data = null,
        string? Rejection = null,
        int? ErrorCode = null,
        string? Detail = null)
    {
        /// <summary>True when the platform durably committed the conditional mutation; this does not prove any subscriber received its change frame.</summary>
        public bool IsAccepted => Status == RuntimeDataWriteStatus.Accepted;

        /// <summary>True when the platform rejected this conditional write because the supplied expected revision did not match the row's; Revision is the current revision the caller can re-ground on without a read round trip.</summary>
        public bool IsRevisionConflict
            => string.Equals(Rejection, "revision_conflict", StringComparison.Ordinal);

        /// <summary>Internal presentation adapter from the decoded uplink outcome.</summary>
        internal static RuntimeDataWriteResult From(
            string clientKey,
            string entity,
            string id,
            string op,
            UplinkWriteOutcome o)
        {
            // Any status without a mapping here is reported as Unknown.
            var status = o.Status switch
            {
                UplinkWriteStatus.Accepted => RuntimeDataWriteStatus.Accepted,
                UplinkWriteStatus.Rejected => RuntimeDataWriteStatus.Rejected,
                UplinkWriteStatus.NotSent => RuntimeDataWriteStatus.NotSent,
                UplinkWriteStatus.Unconfirmed => RuntimeDataWriteStatus.Unconfirmed,
                _ => RuntimeDataWriteStatus.Unknown
            };
            return new RuntimeDataWriteResult(clientKey, entity, id, op, status, o.OperationId, o.Epoch, o.Revision,
                o.Deleted, o.Data, o.Rejection, o.ErrorCode, o.Detail);
        }
    }

    /// <summary>One applied per-field change on a watched runtime data row (ADR-210). It observes only; every mutation still goes through its own write request.</summary>
    public sealed record RuntimeDataFieldChange(
        string ClientKey,
        string Entity,
        string Id,
        string Field,
        JsonElement? Previous,
        JsonElement? Current,
        JsonElement Row,
        bool IsInitial,
        bool IsDelete,
        string? Epoch = null,
        string? Revision = null,
        long? Version = null);

    // ------------------------------------------ runtime data module (ADR-210) --

    private static readonly List<Action<RuntimeDataUpdate>> _dataUpdateHandlers = [];
    private static readonly Lock _dataUpdateGate = new();
    /// <summary>
    /// One cached delegate instance, so every SetDataUpdateHandler call installs the same handler.
    /// </summary>
    private static readonly Action<UplinkDataUpdate> _dataUpdateFanOut = FanOutRuntimeDataUpdate;

    // ADR-213 — the config-update subscribers and the registered uplink-side room creators
    // the platform's pushed create_room / launch_and_reserve frames dispatch to.
    private static readonly List<Action<RoomConfigAck>> _roomConfigHandlers = [];
    private static readonly Lock _roomConfigGate = new();
    private static readonly List<IRoomCreator> _roomCreators = [];
    private static readonly Lock _roomCreatorGate = new();
    private static readonly List<IRoomOperator> _roomOperators = [];
    private static readonly List<IDisposable> _roomHosts = [];

    // Cloud (process-management) capabilities a host declares; the uplink handshake reports them.
    private static readonly List<string> _extraUplinkCapabilities = [];
    /// <summary>
    /// A process-wide cache, invalidated by ACL refusals and reset by Reset.
    /// </summary>
    private static readonly AclCatalog _aclCatalog = new();

    // Platform-assigned delivery versions for key-shaped delete-where fencing (ADR-210).
    private static readonly RuntimeDataVersionLedger _runtimeDataVersions = new();

    // Revision accounting (ADR-210): the highest platform-assigned revision per applied row so a
    // duplicate, crossed or regressive row change cannot apply twice within one epoch.
    private static readonly RuntimeDataRevisionTracker _runtimeDataRevisions = new();

    /// <summary>
    /// 10 s is 100,000,000 ticks. Both failure kinds log at most once per interval.
    /// </summary>
    private static readonly long
        DataUpdateFailureReportIntervalTicks = TimeSpan.FromSeconds(10).Ticks; // rate limit

    // Default naming policy (PascalCase members), matching ReadAsync.
    internal static JsonSerializerOptions DataJson => DataJsonOptions;

    // The example-serialization seam (ADR-210): the typed write overloads serialize CLR rows through
    // precisely this graph.
    internal static JsonSerializerOptions VerbatimJson => ExampleDataJsonOptions;
}
