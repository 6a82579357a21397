using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using VelbeTec.Sdk.Client;
using VelbeTec.Sdk.Data;
using VelbeTec.Sdk.Hosting.Uplink;
using VelbeTec.Sdk.Matchmaking;

namespace VelbeTec.Sdk;

public static partial class Platform
{
    /// <summary>Declarative data access (ADR-027): typed record tables through the function caller's deployment base address and bearer — no connection strings.</summary>
    public static class Records
    {
        /// <summary>
        ///     A nested record (ADR-196), addressed by entity slug and record id.
        /// </summary>
        public static NestedRecord Nested(string entitySlug, string recordId)
        {
            // Only recordId is validated here; the slug is left to NestedRecord and the routes.
            ArgumentException.ThrowIfNullOrWhiteSpace(recordId);
            return new NestedRecord(entitySlug, recordId);
        }

        /// <summary>Nested counterpart keyed by <typeparamref name="T" />'s convention-resolved slug.</summary>
        public static NestedRecord Nested<T>(string recordId) =>
            Nested(EntityNaming.Resolve<T>(), recordId);

        /// <summary>
        ///     The acting-player variant (ADR-068): every operation runs under the player's own ACL, the
        ///     player JWT sent as the acting player.
        /// </summary>
        public static ActingPlayerTables AsPlayer(string playerJwt)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(playerJwt);
            return new ActingPlayerTables(playerJwt);
        }

        internal static async Task<RecordPage<T>> Query<T>(string entitySlug, RecordQuerySpec query,
            CancellationToken ct = default, string? ownerPlayerId = null, string? actingPlayerJwt = null)
        {
            EnsureDataInitialized();
            var route = PlatformRoutes.RecordsQuery(entitySlug);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Read, route.Path, ct);
            // The owner filter is appended after the pre-check, so the path checked is the one
            // without the query.
            if (!string.IsNullOrEmpty(ownerPlayerId))
                route = route.WithQuery($"owner={Uri.EscapeDataString(ownerPlayerId)}");
            // The query body uses the data-plane options: PascalCase member names and nulls
            // omitted.
            return MapWireRecordPage<T>(
                await DataInvokeElementAsync(route, JsonContent.Create(query, options: DataJsonOptions), ct,
                    actingPlayerJwt), entitySlug);
        }

        public static async Task<Record<T>?> Get<T>(string entitySlug, string recordId,
            CancellationToken ct = default, string? actingPlayerJwt = null)
        {
            EnsureDataInitialized();
            var route = PlatformRoutes.RecordGet(entitySlug, recordId);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Read, route.Path, ct);
            // Null here covers both a 404 and a response with no body.
            var wire = await DataInvokeElementAsync(route, null, ct, actingPlayerJwt);
            return wire is null ? null : MapWireRecord<T>(wire.Value, entitySlug);
        }

        public static async Task<Record<T>?> GetByNaturalKey<T>(string entitySlug, string field, string value,
            CancellationToken ct = default, string? actingPlayerJwt = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(field);
            ArgumentException.ThrowIfNullOrWhiteSpace(value);
            EnsureDataInitialized();
            var route = PlatformRoutes.RecordByNaturalKeyGet(entitySlug, field, value);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Read, route.Path, ct);
            var wire = await DataInvokeElementAsync(route, null, ct, actingPlayerJwt);
            return wire is null ? null : MapWireRecord<T>(wire.Value, entitySlug);
        }

        public static Task<NaturalKeyWrite> UpsertByNaturalKey<T>(string entitySlug, string field, string value,
            UpsertMode mode, T payload, CancellationToken ct = default, string? actingPlayerJwt = null)
            where T : class =>
            UpsertByNaturalKeyCore(entitySlug, field, value, mode, payload, ct, actingPlayerJwt);

        public static Task<NaturalKeyWrite> UpsertFieldsByNaturalKey(string entitySlug, string field, string value,
            UpsertMode mode, IReadOnlyDictionary<string, object?> fields, CancellationToken ct = default,
            string? actingPlayerJwt = null)
        {
            ArgumentNullException.ThrowIfNull(fields);
            return UpsertByNaturalKeyCore(entitySlug, field, value, mode, fields, ct, actingPlayerJwt);
        }

        private static async Task<NaturalKeyWrite> UpsertByNaturalKeyCore(string entitySlug, string field, string value,
            UpsertMode mode, object? payload, CancellationToken ct, string? actingPlayerJwt)
        {
            // Only value is validated. An empty field name goes on to the server.
            ArgumentException.ThrowIfNullOrWhiteSpace(value);
            EnsureDataInitialized();
            var route = PlatformRoutes.RecordsUpsert(entitySlug);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Write, route.Path, ct);
            // An unknown UpsertMode throws only here, after the ACL pre-check has already run.
            var body = new UpsertBody(field, value, WireMode(mode), payload);
            return ReadNaturalKeyWrite(
                await DataInvokeElementAsync(
                    route, JsonContent.Create(body, options: DataJsonOptions), ct, actingPlayerJwt), route.Path);
        }

        public static async Task<Record<T>> PatchByNaturalKey<T>(string entitySlug, string field, string value,
            T patch, CancellationToken ct = default, string? actingPlayerJwt = null) where T : class
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(field);
            ArgumentException.ThrowIfNullOrWhiteSpace(value);
            EnsureDataInitialized();
            var route = PlatformRoutes.RecordByNaturalKeyPatch(entitySlug, field, value);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Write, route.Path, ct);
            // An empty response body makes .Value throw InvalidOperationException instead of
            // returning null.
            return MapWireRecord<T>(
                (await DataInvokeElementAsync(
                    route, JsonContent.Create(patch, options: DataJsonOptions), ct, actingPlayerJwt))!.Value,
                entitySlug);
        }

        public static async Task DeleteByNaturalKey(string entitySlug, string field, string value,
            CancellationToken ct = default, string? actingPlayerJwt = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(field);
            ArgumentException.ThrowIfNullOrWhiteSpace(value);
            EnsureDataInitialized();
            var route = PlatformRoutes.RecordByNaturalKeyDelete(entitySlug, field, value);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Write, route.Path, ct);
            // Deletes bypass DataInvoke, so a 404 here throws instead of reporting absence.
            using var req = BuildRequest(route, content: null, actingPlayerJwt);
            using var resp = await _dataHttp!.SendAsync(req, ct);
            await ThrowIfNotSuccess(resp, req.RequestUri!.ToString(), ct);
        }

        private static string WireMode(UpsertMode mode) => mode switch
        {
            UpsertMode.Seed => "seed",
            UpsertMode.Managed => "managed",
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown upsert mode.")
        };

        private static NaturalKeyWrite ReadNaturalKeyWrite(JsonElement? wire, string path)
        {
            if (wire is not { } body)
                throw new InvalidOperationException(
                    $"The upsert at '{path}' returned no body; it must return the record id and whether it was created.");
            // A missing id throws KeyNotFoundException. A missing created flag reads as false, and
            // a non-boolean one throws.
            return new NaturalKeyWrite(
                body.GetProperty("id").GetString()!, body.TryGetProperty("created", out var created) && created.GetBoolean());
        }

        /// <summary>Like Get, but also returns the body of a 404 response as the outcome.</summary>
        internal static async Task<(Record<T>? Record, string? Outcome)> GetReportingNotFound<T>(string entitySlug,
            string recordId, CancellationToken ct = default, string? actingPlayerJwt = null)
        {
            EnsureDataInitialized();
            var route = PlatformRoutes.RecordGet(entitySlug, recordId);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Read, route.Path, ct);
            // The outcome is the raw 404 body, null for any other result.
            var resolved = await DataInvokeElementReportingNotFoundAsync(route, null, ct, actingPlayerJwt);
            return (resolved.Element is { } el ? MapWireRecord<T>(el, entitySlug) : null, resolved.Outcome);
        }

        public static async Task<Record<T>> Create<T>(string entitySlug, T payload, CancellationToken ct = default,
            string? actingPlayerJwt = null) where T : class
        {
            EnsureDataInitialized();
            var route = PlatformRoutes.RecordsCreate(entitySlug);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Write, route.Path, ct);
            return MapWireRecord<T>(
                (await DataInvokeElementAsync(
                    route, JsonContent.Create(payload, options: DataJsonOptions), ct, actingPlayerJwt))!.Value,
                entitySlug);
        }

        public static async Task<Record<T>> Patch<T>(string entitySlug, string recordId, T patch,
            CancellationToken ct = default, string? actingPlayerJwt = null) where T : class
        {
            EnsureDataInitialized();
            var route = PlatformRoutes.RecordPatch(entitySlug, recordId);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Write, route.Path, ct);
            return MapWireRecord<T>(
                (await DataInvokeElementAsync(
                    route, JsonContent.Create(patch, options: DataJsonOptions), ct, actingPlayerJwt))!.Value,
                entitySlug);
        }

        public static async Task Delete(string entitySlug, string recordId, CancellationToken ct = default,
            string? actingPlayerJwt = null)
        {
            EnsureDataInitialized();
            var route = PlatformRoutes.RecordDelete(entitySlug, recordId);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Write, route.Path, ct);
            using var req = BuildRequest(route, null, actingPlayerJwt);
            using var resp = await _dataHttp!.SendAsync(req, ct);
            await ThrowIfNotSuccess(resp, req.RequestUri!.ToString(), ct);
        }

        /// <summary>
        ///     Empty a record-typed table wholesale - delete-by-filter with the match-all sentinel (ADR-156 §4).
        ///     Returns the number of rows deleted.
        /// </summary>
        public static async Task<int> Clear(string entitySlug, CancellationToken ct = default,
            string? actingPlayerJwt = null)
        {
            EnsureDataInitialized();
            var route = PlatformRoutes.RecordsDeleteByFilter(entitySlug);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Write, route.Path, ct);
            // Strict filter grammar: an explicit {} is refused, sentinel true is required.
            using var req = BuildRequest(route, JsonContent.Create(
                new { all = true }, options: DataJsonOptions), actingPlayerJwt);
            // The sentinel { all = true } is required: the strict filter grammar refuses an
            // explicit {}, so an empty filter cannot be sent by accident.
            using var resp = await _dataHttp!.SendAsync(req, ct);
            await ThrowIfNotSuccess(resp, req.RequestUri!.ToString(), ct);
            // An empty body means a count of 0.
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (text.Length == 0) return 0;
            using var doc = JsonDocument.Parse(text);
            // A missing "deleted" or one that does not fit an Int32 also reads as 0.
            return doc.RootElement.TryGetProperty("deleted", out var n) && n.TryGetInt32(out var deleted)
                ? deleted
                : 0;
        }

        /// <summary>
        /// The explicit JsonPropertyName values override the options' null naming policy, so these
        /// keys go out in lower case.
        /// </summary>
        private sealed record UpsertBody(
            [property: JsonPropertyName("field")] string Field,
            [property: JsonPropertyName("value")] string Value,
            [property: JsonPropertyName("mode")] string Mode,
            [property: JsonPropertyName("record")] object? Record);
    }

    /// <summary>Typed data access through the (ADR-068) acting-player handle: every operation carries the player's JWT as the acting player, so it is governed by the player's ACL.</summary>
    public sealed class ActingPlayerTables
    {
        /// <summary>
        /// Sent as the acting player on every call made through this handle. The handle never
        /// changes it.
        /// </summary>
        private readonly string _playerJwt;

        internal ActingPlayerTables(string playerJwt) => _playerJwt = playerJwt;

        /// <summary>Table view as the player (ADR-068).</summary>
        public ITable<T> Table<T>() where T : class =>
            ResolveTable<T>(EntityNaming.Resolve<T>(), _playerJwt);

        /// <summary>String-slug overload (ADR-216).</summary>
        public ITable<T> Table<T>(string entitySlug) where T : class
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(entitySlug);
            return ResolveTable<T>(entitySlug, _playerJwt);
        }

        /// <summary>
        /// As Records.Create, but under the acting player's credential.
        /// </summary>
        public Task<Record<T>> Create<T>(string entitySlug, T payload,
            CancellationToken ct = default) where T : class =>
            Records.Create(entitySlug, payload, ct, _playerJwt);

        /// <summary>
        /// As Records.Patch, but under the acting player's credential.
        /// </summary>
        public Task<Record<T>> Patch<T>(string entitySlug, string recordId, T patch,
            CancellationToken ct = default) where T : class =>
            Records.Patch(entitySlug, recordId, patch, ct, _playerJwt);

        /// <summary>
        /// As Records.Delete, but under the acting player's credential.
        /// </summary>
        public Task Delete(string entitySlug, string recordId, CancellationToken ct = default) =>
            Records.Delete(entitySlug, recordId, ct, _playerJwt);

        /// <summary>
        ///     As Records.Clear, but under the acting player's credential.
        /// </summary>
        public Task<int> Clear(string entitySlug, CancellationToken ct = default) =>
            Records.Clear(entitySlug, ct, _playerJwt);
    }

    /// <summary>Typed access to the singleton (1-1) record table backing the signed-in player (ADR-087).</summary>
    public static class Singleton
    {
        /// <summary>A nested singleton record (ADR-196).</summary>
        public static NestedRecord Nested(string entitySlug) =>
            new(entitySlug, null);

        /// <summary>Nested singleton counterpart keyed by the type's slug.</summary>
        public static NestedRecord Nested<T>() =>
            Nested(EntityNaming.Resolve<T>());

        /// <summary>
        /// Read the singleton record (GET /v1/data/records/{entity}/singleton). Null when the table has no record.
        /// </summary>
        public static async Task<Record<T>?> Get<T>(string entitySlug, CancellationToken ct = default)
        {
            EnsureDataInitialized();
            var route = PlatformRoutes.SingletonGet(entitySlug);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Read, route.Path, ct);
            // Singleton reads pass no acting player, so they run under the function's own bearer.
            var wire = await DataInvokeElementAsync(route, null, ct);
            return wire is null ? null : MapWireRecord<T>(wire.Value, entitySlug);
        }

        /// <summary>
        /// As Get, with the entity slug derived from the type.
        /// </summary>
        public static Task<Record<T>?> Get<T>(CancellationToken ct = default) =>
            Get<T>(EntityNaming.Resolve<T>(), ct);

        /// <summary>
        /// Merge-patch the singleton record (PATCH /v1/data/records/{entity}/singleton); unspecified keys stay unchanged.
        /// </summary>
        public static async Task<Record<T>> Patch<T>(string entitySlug, T patch, CancellationToken ct = default)
            where T : class
        {
            EnsureDataInitialized();
            var route = PlatformRoutes.SingletonPatch(entitySlug);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Write, route.Path, ct);
            return MapWireRecord<T>(
                (await DataInvokeElementAsync(
                    route, JsonContent.Create(patch, options: DataJsonOptions), ct))!.Value,
                entitySlug);
        }

        public static async Task<Record<T>> Patch<T>(object patch, CancellationToken ct = default)
        {
            // The slug comes from T and the payload is an untyped object; the response is mapped
            // back to T.
            var entitySlug = EntityNaming.Resolve<T>();
            EnsureDataInitialized();
            var route = PlatformRoutes.SingletonPatch(entitySlug);
            await EnsureAclPrecheckAsync(entitySlug, AclOp.Write, route.Path, ct);
            return MapWireRecord<T>(
                (await DataInvokeElementAsync(
                    route, JsonContent.Create(patch, options: DataJsonOptions), ct))!.Value,
                entitySlug);
        }
    }

    /// <summary>Authoritative player identity only. Reading another player's data is table access, governed by ACL.</summary>
    public static class Players
    {
        /// <summary>Read a player's identity profile (ADR-103) — server-side only; the id must come from authoritative state, never a game client.</summary>
        public static Task<PlayerProfile?> Get(string playerId, CancellationToken ct = default)
        {
            EnsureDataInitialized();
            // No ACL pre-check. Because this is a GET, a 404 yields null instead of throwing.
            return DataInvokeAsync<PlayerProfile>(PlatformRoutes.PlayerGet(playerId), null, ct);
        }
    }

    #region Matchmaking

    /// <summary>
    /// Queue matchmaking wrappers (ADR-071, ADR-210): find a match, join a game, and list, upsert, close, browse and join function-managed rooms.
    /// </summary>
    public static class Matchmaking
    {
        /// <summary>
        /// LongPollNetworkMarginMs is 5,000 ms and JoinGameWaitMs is 20,000 ms, so each
        /// JoinGameAsync pass gets a client deadline of 25 s. A wait of 0 or less gets no deadline
        /// and runs on the bounded client with its 10 s default.
        /// </summary>
        internal const int LongPollNetworkMarginMs = 5000;

        // On a positive wait the platform answers with the matched/timeout outcome itself (bounded by the wait
        // deadline plus margin).
        internal const int JoinGameWaitMs = 20000;

        /// <summary>The client-side response deadline for one FindMatch request: a positive wait_ms is bounded by the wait plus LongPollNetworkMarginMs; zero means no long wait.</summary>
        internal static TimeSpan? LongPollDeadline(int waitMs) =>
            waitMs > 0 ? TimeSpan.FromMilliseconds(waitMs + LongPollNetworkMarginMs) : null;

        /// <summary>
        /// Join a matchmaker queue through the function. waitMs defaults to 0 for an immediate answer; a positive waitMs asks the queue service to block up to that bound before answering. Returns the status, the reservation when matched, and the retry-after hint.
        /// </summary>
        public static async Task<MatchResult> FindMatch(
            string functionSlug,
            string? playerId = null,
            string? matchmaker = null,
            int waitMs = 0,
            int searchAgeMs = 0,
            CancellationToken ct = default)
        {
            // A positive waitMs sends the request through the no-timeout long-poll client; the
            // deadline is waitMs plus the margin.
            EnsureDataInitialized();
            // The request carries the attempt's search age; the body may still answer
            // searching/retry_after_ms, which FindMatch surfaces rather than treating as an error.
            var wire = await DataInvokeAsync<FindMatchResponseWire>(
                PlatformRoutes.MatchmakingFind(functionSlug),
                JsonContent.Create(
                    new FindMatchRequestWire(
                        playerId,
                        matchmaker,
                        waitMs,
                        searchAgeMs,
                        null),
                    options: DataJsonOptions),
                ct,
                null,
                LongPollDeadline(waitMs));
            // A null body reads as matched. Because it carries no room name, the reservation is
            // still null.
            var matchStatus = wire?.Status ?? "matched";
            // A reservation is built only for matched with a room name. A missing token becomes
            // the empty string and a missing expiry becomes default.
            var reservation = matchStatus == "matched" && wire?.RoomName is { } room
                ? new ReservationResult(
                    room,
                    wire.ReservationToken ?? string.Empty,
                    wire.ExpiresAt ?? default,
                    wire.Connect,
                    wire.Region,
                    wire.Attributes,
                    wire.ExpiresIn)
                : null;
            return new MatchResult(matchStatus, reservation, wire?.RetryAfterMs);
        }

        /// <summary>
        ///     Join a function-managed queue as a loop of long waits (ADR-210): each pass is one
        ///     <c>find_match</c> with a positive wait. Matched runs <c>tryEnter</c> (when given); a
        ///     <c>room_closed</c> refusal from it re-enters the search, at most 3 times. Bot and NotFound end
        ///     the join; searching backs off by the retry-after hint and waits again.
        /// </summary>
        public static async Task<JoinGameResult> JoinGameAsync(
            string functionSlug,
            string? playerId = null,
            string? matchmaker = null,
            Func<ReservationResult, CancellationToken, Task>? tryEnter = null,
            CancellationToken ct = default)
        {
            const int MaxRoomClosedReEntries = 3;
            // Each room_closed refusal from tryEnter adds one here.
            var roomClosedReEntries = 0;
            // Each attempt reports its own search age.
            var searchStartedAt = DateTimeOffset.UtcNow;
            for (;;)
            {
                ct.ThrowIfCancellationRequested();
                // The search age restarts after each room_closed re-entry, so it measures the
                // current search only.
                var searchAgeMs = (int)(DateTimeOffset.UtcNow - searchStartedAt).TotalMilliseconds;
                var result = await FindMatch(
                    functionSlug,
                    playerId,
                    matchmaker,
                    JoinGameWaitMs,
                    searchAgeMs,
                    ct);
                // A status other than matched, bot or searching ends the join as NotFound.
                switch (result.Status)
                {
                    // This guarded case must stay before the unguarded "matched" case, or a null
                    // tryEnter would be called.
                    case "matched" when tryEnter is null:
                        return new JoinGameResult(JoinGameStatus.Matched, result.Reservation);
                    case "matched":
                        try
                        {
                            await tryEnter(result.Reservation!, ct);
                            return new JoinGameResult(JoinGameStatus.Matched, result.Reservation);
                        }
                        catch (RoomEntryRefusedException ex)
                            when (ex.ErrorCode == "room_closed")
                        {
                            // Three re-entries are allowed. The fourth room_closed refusal
                            // rethrows to the caller.
                            roomClosedReEntries++;
                            if (roomClosedReEntries > MaxRoomClosedReEntries)
                                throw;
                            // Moves the search start forward, so the next FindMatch reports a
                            // search age of 0.
                            searchStartedAt = DateTimeOffset.UtcNow; // cursor the search forward, re-enter
                            continue;
                        }

                    case "bot":
                        return new JoinGameResult(JoinGameStatus.Bot, null);
                    case "searching":
                        // A missing, zero or negative hint loops straight into the next long wait,
                        // which the server's wait bound then paces.
                        if (result.RetryAfterMs is { } waitMs and > 0)
                            await Task.Delay(waitMs, ct);
                        break;
                    default:
                        return new JoinGameResult(JoinGameStatus.NotFound, null);
                }
            }
        }

        /// <summary>
        ///     List the open matchable rooms a game function keeps (ADR-178). Not phased — returns
        ///     the body directly; an empty list when the body is empty.
        /// </summary>
        public static async Task<IReadOnlyList<RoomListItem>> ListRooms(string functionSlug,
            CancellationToken ct = default)
        {
            EnsureDataInitialized();
            // A null body, from a 404 or an empty response, becomes an empty list.
            return await DataInvokeAsync<RoomListItem[]>(PlatformRoutes.RoomsList(functionSlug), null, ct) ?? [];
        }

        /// <summary>
        ///     Create or update a platform-managed room's metadata and capacity. instanceId, rosterHash,
        ///     rosterCount and peer carry the host process's identity (ADR-197). createdAt is listing age;
        ///     omitted, the platform stamps its own observation instant.
        /// </summary>
        /// <remarks>ADR-134, ADR-197.</remarks>
        public static async Task<UpsertRoomResponse> UpsertRoom(
            string
                functionSlug, // e.g. "lobbies" or "lobbies-webserve" — owns the platform-managed rooms
            string roomName,
            int players,
            int capacity,
            bool open = true,
            DateTimeOffset? createdAt = null,
            string? state = null,
            object? attributes = null,
            RoomConnect? connect = null,
            string? region = null,
            string? instanceId = null, // ADR-197 singular: the platform host supplies one per process
            string? rosterHash = null,
            long? rosterCount = null, // consensus-count floor (ADR-197): this function's registry count
            RoomPeer? peer = null,
            CancellationToken ct = default)
        {
            EnsureDataInitialized();
            // Room upserts send no acting player and skip the ACL pre-check.
            using var req = BuildRequest(
                PlatformRoutes.RoomsUpsert(functionSlug),
                JsonContent.Create(
                    new UpsertRoomRequestWire(
                        roomName,
                        players,
                        capacity,
                        open,
                        createdAt,
                        state,
                        attributes,
                        connect,
                        region,
                        instanceId,
                        rosterHash,
                        rosterCount,
                        peer),
                    options: DataJsonOptions));
            using var resp = await _dataHttp!.SendAsync(req, ct);
            await ThrowIfNotSuccess(resp, req.RequestUri!.ToString(), ct);
            try
            {
                // A success status already confirmed the write, so a null or unreadable body
                // yields a default response instead of throwing.
                return await resp.Content.ReadFromJsonAsync<UpsertRoomResponse>(DataJsonOptions, ct) ??
                       new UpsertRoomResponse(false, null, null, null);
            }
            catch (JsonException)
            {
                // A 200 with a body this SDK predates: acknowledge the accepted write without the
                // unmodelled reply ack or placement.
                return new UpsertRoomResponse(false, null, null, null);
            }
        }

        /// <summary>Close a platform-managed room. Not phased — returns when the platform has answered.</summary>
        public static async Task CloseRoom(string functionSlug, string roomName, CancellationToken ct = default)
        {
            EnsureDataInitialized();
            using var req = BuildRequest(PlatformRoutes.RoomClose(functionSlug, roomName), null);
            using var resp = await _dataHttp!.SendAsync(req, ct);
            await ThrowIfNotSuccess(resp, req.RequestUri!.ToString(), ct);
        }

        /// <summary>
        /// Seekable room directory (ADR-047) through the function — filter by placement state, region and top-level attributes. limit defaults to 50; cursor is the previous page's next cursor.
        /// </summary>
        public static async Task<RoomBrowsePage> Browse(string functionSlug, RoomBrowseFilter? filter = null,
            string? cursor = null, int limit = 50, CancellationToken ct = default)
        {
            EnsureDataInitialized();
            // limit is passed on unchecked; it is always the first query parameter.
            var parts = new List<string> { $"limit={limit}" };
            if (!string.IsNullOrEmpty(cursor)) parts.Add("cursor=" + Uri.EscapeDataString(cursor));
            if (filter?.PlacementState is { } placementState)
                parts.Add("placement_state=" + Uri.EscapeDataString(placementState));
            if (filter?.Region is { } region)
                parts.Add("region=" + Uri.EscapeDataString(region));
            // Each attribute becomes attributes.<key>=<value>, with key and value escaped
            // separately. Example: mode=ranked is sent as attributes.mode=ranked.
            if (filter?.Attributes is { } attributes)
                foreach (var (key, value) in attributes)
                    parts.Add(
                        "attributes." + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value));
            var route = PlatformRoutes.RoomsBrowse(functionSlug)
                .WithQuery(string.Join('&', parts));
            var wire = await DataInvokeAsync<RoomBrowsePageWire>(route, null, ct);
            // A null body gives an empty page with no cursor and HasMore false.
            return new RoomBrowsePage(wire?.Data ?? [], wire?.Page?.CursorNext, wire?.Page?.HasMore ?? false);
        }

        /// <summary>
        ///     Enter a named room directly, by room name (rooms ADR-162): the lobby-code Join.
        ///     Returns the reservation with the room's connect block; a full, closed or missing room is
        ///     refused with a typed error (room_full / room_closed / room_not_found).
        /// </summary>
        public static async Task<ReservationResult> JoinRoom(string functionSlug, string roomName,
            string? playerId = null, CancellationToken ct = default)
        {
            EnsureDataInitialized();
            var route = PlatformRoutes.RoomJoin(functionSlug, roomName);
            var wire = await DataInvokeAsync<FindMatchResponseWire>(
                route,
                JsonContent.Create(new JoinRoomRequestWire(playerId), options: DataJsonOptions),
                ct);
            // An answer without both a room name and a token is treated as a protocol error, not
            // as a failed join.
            if (wire?.RoomName is null || wire.ReservationToken is null)
                throw new InvalidOperationException(
                    $"{route} returned no reservation — the by-name " +
                    "path always either matches or throws a typed refusal (room_not_found/room_full/room_closed).");
            return new ReservationResult(
                wire.RoomName,
                wire.ReservationToken,
                wire.ExpiresAt ?? default,
                wire.Connect,
                wire.Region,
                wire.Attributes,
                wire.ExpiresIn);
        }
    }

    #endregion

    #region Data update delivery (ADR-210 runtime data channel)

    /// <summary>Register a handler for platform-pushed runtime data updates (ADR-210); install in the PlatformApp configure callback before dispatch begins. Without an uplink-capable host no updates arrive.</summary>
    public static void OnRuntimeDataUpdate(Action<RuntimeDataUpdate> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        using (_dataUpdateGate.EnterScope())
            _dataUpdateHandlers.Add(handler);
        // Installs the fan-out again on an uplink that is already set, so handlers added after
        // SetUplink are reached.
        _uplink?.SetDataUpdateHandler(_dataUpdateFanOut);
    }

    /// <summary>Remove one runtime-data update handler.</summary>
    public static void ClearRuntimeDataUpdate(Action<RuntimeDataUpdate>? owner)
    {
        if (owner is null)
            return;
        using (_dataUpdateGate.EnterScope())
            _dataUpdateHandlers.Remove(owner);
    }

    private static void FanOutRuntimeDataUpdate(UplinkDataUpdate frame)
    {
        Action<RuntimeDataUpdate>[] handlers;
        using (_dataUpdateGate.EnterScope())
        {
            // With no handlers and no observers the frame is dropped before any admission, so the
            // version and revision ledgers do not record it.
            if (_dataUpdateHandlers.Count == 0 && _fieldObservers.Count == 0)
                return;
            handlers = [.. _dataUpdateHandlers];
        }

        // Frames with an authority stamp take the revision path. The version ledger below serves
        // only unstamped frames.
        if (frame.Authority is { } authority)
        {
            FanOutGovernedRuntimeDataUpdate(frame, authority, handlers);
            return;
        }

        // The frame's own disposition wins: a delete reaches the handler when admitted, and an upsert the
        // ledger knows as deleted is delivered as a delete (ADR-210 v6 #8).
        var op = frame.Op;
        switch (frame.Op)
        {
            case "delete_where":
                // The predicate is recorded first. The change is then delivered with an id that
                // may be empty.
                _runtimeDataVersions.RecordDeleteWhere(frame.ClientKey, frame.Entity, frame.Data);
                break;
            case "delete":
                // A delete the ledger does not admit is dropped, and no handler sees it.
                if (!_runtimeDataVersions.AdmitDelete(frame.ClientKey, frame.Entity, frame.Id, frame.Version))
                    return;
                break;
            default:
                switch (_runtimeDataVersions.AdmitUpsert(frame.ClientKey, frame.Entity, frame.Id,
                    frame.Version, frame.Data))
                {
                    case UpsertAdmission.Stale:
                        return;
                    // An upsert for a row the ledger knows as deleted is delivered as a delete,
                    // carrying the frame's data.
                    case UpsertAdmission.Deleted:
                        op = "delete";
                        break;
                }

                break;
        }

        DeliverRuntimeDataUpdate(handlers,
            new RuntimeDataUpdate(frame.ProjectId, frame.ClientKey, frame.Entity, frame.Id, frame.Data, op,
                frame.Version));
    }

    private static void ReportDataUpdateHandlerFailure(Exception ex)
    {
        var now = DateTimeOffset.UtcNow.UtcTicks;
        // Only the thread whose compare-exchange moves the timestamp logs. Example: failures at 0
        // s, 3 s and 11 s log at 0 s and 11 s.
        var last = Interlocked.Read(ref _lastDataUpdateFailureReportTicks);
        // last == 0 flags the first report even when now is anomalously small.
        if (last != 0 && now - last < DataUpdateFailureReportIntervalTicks)
            return;
        if (Interlocked.CompareExchange(ref _lastDataUpdateFailureReportTicks, now, last) != last)
            return;
        try
        { // reporting must never itself fail the dispatch loop
            // Only exceptions thrown synchronously by Log are caught. The returned task is not
            // awaited.
            Log("runtime data update handler failed: " + ex.Message, LogLevel.Error);
        }
        catch
        {
            // intentional swallow per the comment above
        }
    }

    private static void ReportRuntimeDataFailure(string op, string entity, string? id, Exception ex)
    {
        var now = DateTimeOffset.UtcNow.UtcTicks;
        var last = Interlocked.Read(ref _lastRuntimeDataFailureReportTicks);
        if (last != 0 && now - last < DataUpdateFailureReportIntervalTicks)
            return;
        if (Interlocked.CompareExchange(ref _lastRuntimeDataFailureReportTicks, now, last) != last)
            return;
        try
        {
            Log($"runtime data {op} failed for {entity}/{id ?? "-"}: {ex.Message}", LogLevel.Error);
        }
        catch
        {
            // intentional swallow per the comment above — reporting must never fail the call
        }
    }

    private static readonly ConcurrentDictionary<(string clientKey, string entity), string> _runtimeDataRoutes =
        new();

    // The payload of a delete or reset update: the empty row.
    private static readonly JsonElement EmptyRuntimeDataRow =
        JsonSerializer.SerializeToElement(new { });

    // Row ids held per (clientKey, entity), re-read after a reconnect when no revision cursor is known.
    private static readonly ConcurrentDictionary<(string clientKey, string entity), ConcurrentDictionary<string, byte>>
        _runtimeDataKnownIds = new();

    private static readonly ConcurrentDictionary<(string clientKey, string entity), Lock> _runtimeDataDeliveryGates =
        new();

    private static readonly List<RuntimeDataFieldObserver> _fieldObservers = [];

    /// Apply one change: track the held row id, then run the callbacks and the field observers.
    private static void DeliverRuntimeDataUpdate(Action<RuntimeDataUpdate>[] handlers, RuntimeDataUpdate update)
    {
        // Entries with an empty id, which includes reset, and delete_where entries leave the
        // known-id set unchanged.
        if (update.Id.Length > 0 && !update.IsDeleteWhere)
        {
            var ids = _runtimeDataKnownIds.GetOrAdd((update.ClientKey, update.Entity),
                _ => new ConcurrentDictionary<string, byte>(StringComparer.Ordinal));
            // Deletes drop the id; any other change records it for a later re-read.
            if (update.IsDelete) ids.TryRemove(update.Id, out _);
            else ids[update.Id] = 0;
        }

        // A throwing handler is reported and the remaining handlers still run, followed by the
        // field observers.
        foreach (var handler in handlers)
            try
            {
                handler(update);
            }
            catch (Exception ex)
            {
                ReportDataUpdateHandlerFailure(ex);
            }

        NotifyFieldObservers(update);
    }

    /// <summary>Observe one top-level field of the rows on one runtime-data stream: the handler fires once when a row first appears (IsInitial), then whenever the field's value changes, and when the row is removed. Runs on the runtime-data dispatch loop - keep handlers short and never block. Dispose the returned subscription to stop observing.</summary>
    public static IDisposable OnRuntimeDataFieldChanged(
        string clientKey,
        string entity,
        string field,
        Action<RuntimeDataFieldChange> handler)
    {
        ArgumentNullException.ThrowIfNull(clientKey);
        ArgumentException.ThrowIfNullOrEmpty(entity);
        ArgumentNullException.ThrowIfNull(handler);
        RuntimeData.EnsureClientKeyHandle(clientKey);
        // Dot, slash and opening bracket are refused, so only a top-level property name can be
        // watched.
        if (string.IsNullOrWhiteSpace(field) || field.IndexOfAny(['.', '/', '[']) >= 0)
            throw new ArgumentException(
                $"'{field}' is not a top-level field name: a field callback watches one ordinary field of the row, nested paths are not supported.",
                nameof(field));
        var observer = new RuntimeDataFieldObserver(clientKey, entity, field, handler);
        using (_dataUpdateGate.EnterScope())
            _fieldObservers.Add(observer);
        // Make sure an uplink that is already set routes updates here.
        _uplink?.SetDataUpdateHandler(_dataUpdateFanOut);
        return observer;
    }

    private static void NotifyFieldObservers(RuntimeDataUpdate update)
    {
        RuntimeDataFieldObserver[] observers;
        using (_dataUpdateGate.EnterScope())
        {
            if (_fieldObservers.Count == 0)
                return;
            // The matching observers are picked under the gate. Observe then runs outside it.
            observers = _fieldObservers.Where(o => o.Watches(update)).ToArray();
        }

        foreach (var observer in observers)
            observer.Observe(update);
    }

    private static void UnregisterFieldObserver(RuntimeDataFieldObserver observer)
    {
        using (_dataUpdateGate.EnterScope())
            _fieldObservers.Remove(observer);
    }

    private static void ClearFieldObservers()
    {
        RuntimeDataFieldObserver[] observers;
        using (_dataUpdateGate.EnterScope())
        {
            observers = [.. _fieldObservers];
            _fieldObservers.Clear();
        }

        // Each observer is disposed after the list is already cleared, so its own removal finds
        // nothing to remove.
        foreach (var observer in observers)
            observer.Dispose();
    }

    /// <summary>One field observer (ADR-210): keeps the watched field's last value per row and reports appearances, value changes and removals. An older change of the same epoch than the one held is ignored.</summary>
    private sealed class RuntimeDataFieldObserver : IDisposable
    {
        private readonly string _clientKey;
        private readonly string _entity;
        private readonly string _field;
        private readonly Action<RuntimeDataFieldChange> _handler;

        // Per-observer serialization so the handler never sees change N+1 before N.
        private readonly Lock _gate = new();
        /// <summary>
        /// Holds the last field value, the full row, the epoch and the order for each row id.
        /// Access happens only under _gate.
        /// </summary>
        private readonly Dictionary<string, Held> _held = new(StringComparer.Ordinal);
        private volatile bool _disposed;

        public RuntimeDataFieldObserver(string clientKey, string entity, string field,
            Action<RuntimeDataFieldChange> handler) =>
            (_clientKey, _entity, _field, _handler) = (clientKey, entity, field, handler);

        public bool Watches(RuntimeDataUpdate update) =>
            string.Equals(update.ClientKey, _clientKey, StringComparison.Ordinal) &&
            string.Equals(update.Entity, _entity, StringComparison.Ordinal);

        public void Observe(RuntimeDataUpdate update)
        {
            // Resets are ignored and held values are kept. The re-read that follows delivers
            // upserts that are compared against them.
            if (update.IsReset || _disposed)
                return;
            using (_gate.EnterScope())
            {
                if (_disposed)
                    return;
                if (update.IsDeleteWhere)
                {
                    // Iterates over a copy because Remove changes _held during the loop.
                    foreach (var (id, held) in _held.ToList())
                        if (update.Covers(id, held.Row))
                            Remove(id, held, update);
                    return;
                }

                if (update.Id.Length == 0)
                    return;
                _held.TryGetValue(update.Id, out var previous);
                var order = OrderOf(update);
                // The order check runs only when both orders are known and the epochs match; a
                // different epoch always replaces the held row. Example: holding version 5, an
                // incoming 4 in the same epoch is ignored, while an incoming 5 is applied again.
                if (previous is not null && order is { } incoming && previous.Order is { } heldOrder &&
                    previous.Epoch == update.Epoch && incoming < heldOrder)
                    return;
                if (update.IsDelete)
                {
                    if (previous is not null)
                        Remove(update.Id, previous, update);
                    return;
                }

                var value = FieldOf(update.Data);
                // The row is stored even when the field value is unchanged, so later delete_where
                // checks test the latest row.
                _held[update.Id] = new Held(value, update.Data.Clone(), update.Epoch, order);
                // The first sighting always notifies, even when the field is absent and Current is
                // null.
                if (previous is null)
                {
                    Notify(update, update.Id, null, value, update.Data, true, false);
                    return;
                }

                if (!SameValue(previous.Value, value))
                    Notify(update, update.Id, previous.Value, value, update.Data, false, false);
            }
        }

        public void Dispose()
        {
            _disposed = true;
            UnregisterFieldObserver(this);
        }

        private void Remove(string id, Held held, RuntimeDataUpdate update)
        {
            _held.Remove(id);
            // A removal notifies only when the row had the field. A row that never had it
            // disappears silently.
            if (held.Value.HasValue)
                Notify(update, id, held.Value, null, held.Row, false, true);
        }

        private void Notify(RuntimeDataUpdate update, string id, JsonElement? previous, JsonElement? current,
            JsonElement row, bool isInitial, bool isDelete)
        {
            if (_disposed)
                return;
            try
            {
                _handler(new RuntimeDataFieldChange(_clientKey, _entity, id, _field, previous, current, row,
                    isInitial, isDelete, update.Epoch, update.Revision, update.Version));
            }
            catch (Exception ex)
            {
                ReportDataUpdateHandlerFailure(ex);
            }
        }

        private JsonElement? FieldOf(JsonElement row)
        {
            if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(_field, out var value))
                return null;
            // Clone lets the value outlive the frame's document.
            return value.Clone();
        }

        // Row order: delivery versions for plain changes, revisions for governed ones.
        private static long? OrderOf(RuntimeDataUpdate update) =>
            !update.IsGoverned ? update.Version : RuntimeDataRevisionTracker.Parse(update.Revision);

        private static bool SameValue(JsonElement? a, JsonElement? b)
        {
            if (a.HasValue && b.HasValue)
                return JsonElement.DeepEquals(a.Value, b.Value);
            // A field set to JSON null counts as a value, so it differs from a missing field.
            return !a.HasValue && !b.HasValue;
        }

        /// <summary>
        /// Order is the delivery version for plain changes and the parsed revision for governed
        /// ones.
        /// </summary>
        private sealed record Held(JsonElement? Value, JsonElement Row, string? Epoch, long? Order);
    }

    #endregion

    #region Runtime data uplink writes (ADR-210)

    /// <summary>Register a handler invoked once per runtime-data write outcome this instance issued on its uplink. Install in the PlatformApp configure callback before dispatch begins.</summary>
    public static void OnRuntimeDataWriteResult(Action<RuntimeDataWriteResult> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        using (_dataUpdateGate.EnterScope())
            _writeResultHandlers.Add(handler);
    }

    /// <summary>Remove one runtime-data write-result handler.</summary>
    public static void ClearRuntimeDataWriteResult(Action<RuntimeDataWriteResult>? owner)
    {
        if (owner is null)
            return;
        using (_dataUpdateGate.EnterScope())
            _writeResultHandlers.Remove(owner);
    }

    private static readonly List<Action<RuntimeDataWriteResult>> _writeResultHandlers = [];

    private static async Task<RuntimeDataWriteResult> SubmitRuntimeDataWriteAsync(
        string clientKey, string entity, string op, string id, JsonElement json,
        string? actingPlayerId, string? expectedRevision, CancellationToken ct)
    {
        // Without an uplink the write is never sent.
        if (_uplink is not { } uplink)
            return new RuntimeDataWriteResult(clientKey, entity, id, op, RuntimeDataWriteStatus.NotSent,
                Detail: "no uplink: RuntimeData writes need a game server connected to the platform");
        // Without an uplink the NotSent result returns before any write-result handler is called.
        UplinkWriteOutcome outcome;
        try
        {
            outcome = await uplink.WriteDataAsync(clientKey, entity, op, id, json, actingPlayerId,
                expectedRevision, ct);
        }
        // A caller cancellation propagates rather than minting a fabricated outcome.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A caller cancellation propagates. No result is created and no handler is told.
            throw;
        }
        catch (Exception ex)
        {
            ReportRuntimeDataFailure(op, entity, id, ex);
            // Any other failure is reported with rate limiting and becomes a NotSent outcome.
            outcome = UplinkWriteOutcome.NotSent(ex.Message);
        }

        // An accepted write on a subscribed route is fanned out locally with its epoch and
        // revision. The same revision arriving later from the platform is then dropped as a
        // duplicate by the revision admission.
        var result = RuntimeDataWriteResult.From(clientKey, entity, id, op, outcome);
        // An accepted write on a subscribed route is delivered locally as a revision-stamped change.
        if (result.IsAccepted && result.Epoch is { } acceptedEpoch &&
            result.Revision is { } acceptedRevision &&
            _runtimeDataRoutes.TryGetValue((clientKey, entity), out var subscribedKeyPath))
            FanOutRuntimeDataUpdate(new UplinkDataUpdate
            {
                ClientKey = clientKey,
                Entity = entity,
                // The subscription's route key for the written row
                Id = RouteKeyOf(subscribedKeyPath, id, outcome.RecordId!, result.Data),
                Op = result.Deleted || op == "delete"
                    ? "delete"
                    : "upsert",
                Data = result.Data ?? EmptyRuntimeDataRow,
                Authority = new UplinkAuthorityStamp { Epoch = acceptedEpoch, Revision = acceptedRevision }
            });
        // Handlers are copied under the gate and called outside it, one failure not stopping the
        // rest.
        Action<RuntimeDataWriteResult>[] handlers;
        using (_dataUpdateGate.EnterScope())
            handlers = [.. _writeResultHandlers];
        foreach (var handler in handlers)
            try
            {
                handler(result);
            }
            catch (Exception ex)
            {
                ReportDataUpdateHandlerFailure(ex);
            }

        return result;
    }

    /// <summary>Resolve the written record's subscription route key from the subscription's key path: <c>self</c> keys by the record id, <c>field:&lt;name&gt;</c> by that field of the row; anything else by the written id.</summary>
    private static string RouteKeyOf(string keyPath, string writtenId, string recordId, JsonElement? row)
    {
        // self keys by the record id the platform returned, falling back to the written id when
        // that is empty.
        if (string.Equals(keyPath, "self", StringComparison.Ordinal))
            return !string.IsNullOrEmpty(recordId) ? recordId : writtenId;
        if (keyPath.StartsWith("field:", StringComparison.Ordinal) &&
            row is { ValueKind: JsonValueKind.Object } source)
        {
            var fieldName = keyPath["field:".Length..];
            // The field name is matched case-insensitively and the first match wins. An empty
            // string, a non-number, or a non-string value falls back to the written id. A number
            // keeps its raw text, so 4.50 keys as "4.50".
            foreach (var property in source.EnumerateObject())
                if (string.Equals(property.Name, fieldName, StringComparison.OrdinalIgnoreCase))
                    return property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString() is { Length: > 0 } text
                            ? text
                            : writtenId,
                        JsonValueKind.Number => property.Value.GetRawText(),
                        _ => writtenId
                    };
        }

        return writtenId;
    }

    #endregion

    #region Governed delivery (ADR-210)

    /// <summary>
    /// One gate per client key and entity, created on first use. Reset does not clear these gates.
    /// </summary>
    private static Lock RuntimeDataDeliveryGate(string clientKey, string entity) =>
        _runtimeDataDeliveryGates.GetOrAdd((clientKey, entity), _ => new Lock());

    /// <summary>Deliver one revision-stamped change under its stream's delivery gate.</summary>
    private static void FanOutGovernedRuntimeDataUpdate(
        UplinkDataUpdate frame, UplinkAuthorityStamp stamp, Action<RuntimeDataUpdate>[] handlers)
    {
        // Admission and delivery of one stream's changes are serialized.
        using (RuntimeDataDeliveryGate(frame.ClientKey, frame.Entity).EnterScope())
            AdmitAndDeliverGovernedRuntimeDataUpdate(frame, stamp, handlers);
    }

    private static void AdmitAndDeliverGovernedRuntimeDataUpdate(
        UplinkDataUpdate frame, UplinkAuthorityStamp stamp, Action<RuntimeDataUpdate>[] handlers)
    {
        var through = RuntimeDataRevisionTracker.Parse(stamp.Through);
        bool newEpoch;
        IReadOnlyList<string> atEpochEntry;
        // A predicate removal has no per-row revision, so only its epoch is admitted.
        if (frame.Op == "delete_where")
        {
            // A predicate removal is admitted by its epoch only.
            newEpoch = _runtimeDataRevisions.AdmitEpoch(frame.ClientKey, frame.Entity, stamp.Epoch,
                out atEpochEntry, through);
        }
        else
        {
            // A change whose revision does not parse is dropped without delivery.
            if (RuntimeDataRevisionTracker.Parse(stamp.Revision) is not { } admitted)
                return;
            // Reject a stale or duplicate revision BEFORE it reaches the handlers (ADR-210).
            var admission = _runtimeDataRevisions.Admit(frame.ClientKey, frame.Entity, frame.Id,
                stamp.Epoch, admitted, out atEpochEntry, through);
            if (admission == RevisionAdmission.Stale)
                return;
            newEpoch = admission == RevisionAdmission.OverflowGap;
        }

        // The reset is delivered before the change that started the new epoch, so handlers clear
        // old state before applying it.
        if (newEpoch)
        {
            // A new epoch: signal a reset, then re-read every other row held for the old epoch.
            DeliverRuntimeDataUpdate(handlers,
                new RuntimeDataUpdate(frame.ProjectId, frame.ClientKey, frame.Entity, "",
                    EmptyRuntimeDataRow, "reset", Epoch: stamp.Epoch));
            // The triggering row is left out because its own change is delivered just below.
            var reread = atEpochEntry.Where(i => i != frame.Id).ToList();
            // The re-read runs on the thread pool, so network reads do not hold the uplink read
            // loop. It takes this gate again for each row.
            _ = Task.Run(() => RereadAfterResetAsync(
                frame.ProjectId, frame.ClientKey, frame.Entity, stamp.Epoch, reread));
        }

        DeliverRuntimeDataUpdate(handlers,
            new RuntimeDataUpdate(frame.ProjectId, frame.ClientKey, frame.Entity, frame.Id, frame.Data,
                frame.Op, null, stamp.Epoch, stamp.Revision));
    }

    /// <summary>After the uplink reconnects: resume each subscribed route from its revision cursor when one is known, otherwise re-read the rows held.</summary>
    private static void RereadRuntimeDataAfterReconnect()
    {
        foreach (var route in _runtimeDataRoutes.Keys)
        {
            // With a revision cursor the route resumes by paging changes. Without one, the known
            // rows are read again.
            if (_runtimeDataRevisions.Cursor(route.clientKey, route.entity) is { } cursor &&
                _runtimeDataRoutes.TryGetValue(route, out var keyPath))
                _ = Task.Run(() =>
                    SyncRouteAfterReconnectAsync(route.clientKey, route.entity, keyPath, cursor));
            else
                RereadKnownRows(route.clientKey, route.entity);
        }
    }

    private static void RereadKnownRows(string clientKey, string entity)
    {
        var ids = _runtimeDataKnownIds.TryGetValue((clientKey, entity), out var known)
            ? known.Keys.ToList()
            : new List<string>();
        // No held ids means no re-read task is started.
        if (ids.Count > 0)
            _ = Task.Run(() => RereadRowsAsync("", clientKey, entity, ids, null));
    }

    /// <summary>A subscription's establishment ack seeds the revision ledger.</summary>
    private static void OnSubscribeDataAck(UplinkSubscribeDataAck ack)
    {
        // An ack whose through revision does not parse seeds nothing.
        if (RuntimeDataRevisionTracker.Parse(ack.Through) is not { } through)
            return;
        _runtimeDataRevisions.Seed(ack.ClientKey, ack.Entity, ack.Epoch, through);
    }

    /// <summary>Page through the changes since the cursor and deliver them; a full resync also deletes the rows it no longer contains. Falls back to re-reading the held rows when the platform does not answer.</summary>
    private static async Task SyncRouteAfterReconnectAsync(string clientKey, string entity, string keyPath,
        RuntimeDataCursor cursor)
    {
        string? pageCursor = null;
        var full = false;
        HashSet<string>? seenInFull = null;
        IReadOnlyList<string> idsBeforeFull = Array.Empty<string>();
        while (true)
        {
            // Checked on every page, so a Reset ends the sync between pages.
            if (_uplink is not { } uplink)
                return;
            UplinkChangesOutcome? page;
            try
            {
                page = await uplink.ChangesAsync(clientKey ?? "", clientKey, entity, keyPath, cursor.Epoch,
                    cursor.ThroughText, pageCursor, CancellationToken.None);
            }
            catch
            {
                page = null;
            }

            // Any failure, even after some pages were delivered, stops paging and falls back to
            // re-reading the held rows.
            if (page is null || page.Error is not null)
            {
                try
                {
                    _ = Log("runtime data sync of " + entity + " after reconnect was not answered" +
                            (page?.Error is { } error ? " (" + error + ")" : "") +
                            "; the rows held are read again instead", LogLevel.Warning);
                }
                catch
                {
                    // reporting must never fail the resync
                }

                RereadKnownRows(clientKey, entity);
                return;
            }

            Action<RuntimeDataUpdate>[] handlers;
            using (_dataUpdateGate.EnterScope())
                handlers = [.. _dataUpdateHandlers];
            using (RuntimeDataDeliveryGate(clientKey, entity).EnterScope())
            {
                // Only the first full page starts the full resync. The ids held before it are
                // captured, then a reset is delivered.
                if (page.Full && !full)
                {
                    full = true;
                    seenInFull = new HashSet<string>(StringComparer.Ordinal);
                    idsBeforeFull = _runtimeDataRevisions.BeginFull(clientKey, entity, page.Epoch);
                    DeliverRuntimeDataUpdate(handlers,
                        new RuntimeDataUpdate("", clientKey, entity, "", EmptyRuntimeDataRow, "reset",
                            Epoch: page.Epoch));
                }

                foreach (var row in page.Rows)
                {
                    // Rows whose revision does not parse are skipped.
                    if (RuntimeDataRevisionTracker.Parse(row.Authority.Revision) is not { } revision)
                        continue;
                    var admission = _runtimeDataRevisions.Admit(clientKey, entity, row.Id, page.Epoch, revision,
                        out var atEpochEntry, null);
                    if (admission == RevisionAdmission.Stale)
                        continue;
                    if (admission == RevisionAdmission.OverflowGap)
                    {
                        DeliverRuntimeDataUpdate(handlers,
                            new RuntimeDataUpdate("", clientKey, entity, "", EmptyRuntimeDataRow, "reset",
                                Epoch: page.Epoch));
                        var reread = atEpochEntry.Where(i => i != row.Id).ToList();
                        var epoch = page.Epoch;
                        _ = Task.Run(() => RereadAfterResetAsync("", clientKey, entity, epoch, reread));
                    }

                    // Stale rows skip this line and are not marked seen. The Known check further
                    // down keeps them from being deleted.
                    seenInFull?.Add(row.Id);
                    // Any op other than delete is delivered as an upsert, and a delete carries the
                    // empty row.
                    var op = row.Op == "delete" ? "delete" : "upsert";
                    DeliverRuntimeDataUpdate(handlers,
                        new RuntimeDataUpdate("", clientKey, entity, row.Id,
                            op == "delete" ? EmptyRuntimeDataRow : row.Data, op, null, page.Epoch,
                            row.Authority.Revision));
                }

                // The ledger is seeded after each page, so a later reconnect resumes from the last
                // page applied.
                if (RuntimeDataRevisionTracker.Parse(page.Through) is { } through)
                    _runtimeDataRevisions.Seed(clientKey, entity, page.Epoch, through);
            }

            // A null cursor marks the last page.
            if (page.Cursor is null)
                break;
            pageCursor = page.Cursor;
        }

        // The deletion pass below runs only after a full resync.
        if (seenInFull is null)
            return;
        // Rows held before the full resync that it did not contain are gone.
        foreach (var id in idsBeforeFull)
        {
            if (seenInFull.Contains(id))
                continue;
            Action<RuntimeDataUpdate>[] handlers;
            using (_dataUpdateGate.EnterScope())
                handlers = [.. _dataUpdateHandlers];
            using (RuntimeDataDeliveryGate(clientKey, entity).EnterScope())
            {
                // A row still known to the ledger after the full resync started is kept, not
                // deleted.
                if (_runtimeDataRevisions.Known(clientKey, entity, id) is not null)
                    continue;
                DeliverRuntimeDataUpdate(handlers,
                    new RuntimeDataUpdate("", clientKey, entity, id, EmptyRuntimeDataRow, "delete",
                        Epoch: cursor.Epoch));
            }
        }
    }

    private static async Task RereadAfterResetAsync(string projectId, string clientKey, string entity, string epoch,
        List<string> ids)
    {
        await RereadRowsAsync(projectId, clientKey, entity, ids, epoch);
    }

    /// <summary>Re-read the given rows through the uplink and deliver what the platform holds now. With <paramref name="requiredEpoch" /> only rows of that epoch are delivered; rows that cannot be read in order are counted and left as they were.</summary>
    private static async Task RereadRowsAsync(string projectId, string clientKey, string entity, List<string> ids,
        string? requiredEpoch)
    {
        // Counts rows left as they were. One summary warning is logged at the end instead of one
        // per row.
        var unordered = 0;
        foreach (var id in ids)
        {
            if (_uplink is not { } uplink)
                return;
            UplinkQueryOutcome? result;
            try
            {
                // Each row is read on its own. A failed or unanswered read counts as unordered and
                // the loop goes on.
                result = await uplink.QueryDataAsync(clientKey ?? projectId, entity, id, CancellationToken.None);
            }
            catch
            {
                result = null;
            }

            if (result is null)
            {
                unordered++;
                continue;
            }

            Action<RuntimeDataUpdate>[] handlers;
            using (_dataUpdateGate.EnterScope())
                handlers = [.. _dataUpdateHandlers];
            using (RuntimeDataDeliveryGate(clientKey, entity).EnterScope())
            {
                var data = result.Found ? result.Data : EmptyRuntimeDataRow;
                var op = result.Found ? "upsert" : "delete";
                if (result.Authority is not { } authority)
                {
                    // When a specific epoch is required, a row without an authority stamp cannot
                    // be placed in order and is skipped.
                    if (requiredEpoch is not null)
                    {
                        unordered++;
                        continue;
                    }

                    DeliverRuntimeDataUpdate(handlers,
                        new RuntimeDataUpdate(projectId, clientKey, entity, id, data, op));
                    continue;
                }

                // A row whose revision does not parse, or whose epoch is not the required one, is
                // left as it was.
                if (RuntimeDataRevisionTracker.Parse(authority.Revision) is not { } revision ||
                    (requiredEpoch is not null && authority.Epoch != requiredEpoch))
                {
                    unordered++;
                    continue;
                }

                // Without a required epoch, a row from an epoch the ledger had not yet seen first
                // delivers a reset for that epoch.
                if (requiredEpoch is null &&
                    _runtimeDataRevisions.AdmitEpoch(clientKey, entity, authority.Epoch, out _, null))
                    DeliverRuntimeDataUpdate(handlers,
                        new RuntimeDataUpdate(projectId, clientKey, entity, "", EmptyRuntimeDataRow, "reset",
                            Epoch: authority.Epoch));
                // A revision the ledger does not admit is not delivered again.
                if (!_runtimeDataRevisions.AdmitReread(clientKey, entity, id, authority.Epoch, revision))
                    continue;
                DeliverRuntimeDataUpdate(handlers,
                    new RuntimeDataUpdate(projectId, clientKey, entity, id, data, op, null, authority.Epoch,
                        authority.Revision));
            }
        }

        // Logs once per re-read, only when at least one row was skipped.
        if (unordered > 0)
            try
            {
                _ = Log(
                    $"runtime data re-read of {entity}: {unordered} of {ids.Count} rows could not be read again in order and were left as they were",
                    LogLevel.Warning);
            }
            catch
            {
                // reporting must never fail the re-read
            }
    }

    // Data-plane JSON: web defaults with PascalCase members and null omission.
    private static readonly JsonSerializerOptions DataJsonOptions =
        new(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = null,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

    // Runtime-data rows and examples: default options, PascalCase members, null-valued members omitted.
    private static readonly JsonSerializerOptions ExampleDataJsonOptions = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    #endregion
}
