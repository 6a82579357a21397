using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelbeTec.Sdk.Client;
using VelbeTec.Sdk.Hosting.Uplink;
using VelbeTec.Sdk.Matchmaking;
using VelbeTec.Sdk.Wire;

namespace VelbeTec.Sdk;

/// <summary>
///     Static API that function code reads. <see cref="VelbeTec.Sdk.Hosting.PlatformHost.RunAsync{T}" />
///     sets it before the first invocation; until then any use throws an explicit
///     <see cref="System.InvalidOperationException" />.
/// </summary>
public static partial class Platform
{
    /// <summary>
    /// IsInitialized tests _context, but EnsureInitialized tests _client. Initialize and Reset
    /// always set and clear the two together, so the checks agree.
    /// </summary>
    private static IPlatformClient? _client;
    private static Deployment? _context;

    // The data plane has two HttpClients:
    //   - _dataHttp → bounded-timeout data/control client; normal control/data reads stay bounded (10s default).
    //   - _longPollHttp → a no-timeout sibling for the blocking find_match read: HttpClient.Timeout would
    //               throw OperationCanceledException well before the server long-poll answers; the wait is
    //               instead bounded per call by CancelAfter with wait_ms + a network margin so a genuine
    //               hang still faults.
    public static bool IsInitialized => _context is not null;
    /// <summary>
    /// Publish client with the short publish timeout, 2 s by default. A best-effort publish on the
    /// HTTP path cannot hold its caller for longer than that.
    /// </summary>
    private static HttpClient? _publishHttp;

    /// <summary>
    /// Bounded client for every data, ACL-catalog, secrets and room request, 10 s by default.
    /// </summary>
    private static HttpClient? _dataHttp;
    /// <summary>
    /// Created with an infinite timeout. Only SendLongPollAsync uses it, and that method sets a
    /// deadline for each call.
    /// </summary>
    private static HttpClient? _longPollHttp;

    // Deployment-wide default bearer, captured at Initialize from PLATFORM_FUNCTION_TOKEN (or set by the
    // test seams); the last fallback of CallbackBearer.
    private static string? _fallbackBearer;

    // ADR-213 — the per-connection uplink session token. The scripted host delivers it via
    // OnStart (SetUplinkSessionToken); CallbackBearer prefers it over the other tokens when set.
    private static string? _uplinkSessionToken;

    /// <summary>
    /// Read once, in Initialize. A later change to the process environment does not reach an
    /// instance that is already initialized.
    /// </summary>
    private const string PlatformFunctionTokenEnvVar = "PLATFORM_FUNCTION_TOKEN";

    // ADR-209 — the handler the uplink registers for the host's launch-ended notification. Cleared on Reset.
    private static Action<string> _launchEnded = null!;

    // The process's single data-plane uplink (ADR-210), set by the host for an uplink-capable instance.
    private static ISdkUplink? _uplink;

    /// <summary>
    /// UTC ticks of the last logged failure of each kind; 0 means none logged yet. Only a
    /// compare-exchange moves these values, so when many threads fail within one interval, one log
    /// line is written.
    /// </summary>
    private static long _lastDataUpdateFailureReportTicks;
    private static long _lastRuntimeDataFailureReportTicks;

    /// <summary>
    /// Precedence is the uplink session token, then the per-invocation callback token, then the
    /// deployment default. If none of the three is set the result is null. EnsureDataInitialized,
    /// the publish fallback and Secrets.LoadAsync check for that before they send.
    /// </summary>
    private static string CallbackBearer => _uplinkSessionToken ?? InvocationCallbackToken.Current ?? _fallbackBearer!;

    internal static void SetUplinkSessionToken(string? token) => _uplinkSessionToken = token;


    /// <summary>
    /// Replaces any earlier handler, so only one launch-ended handler is active at a time.
    /// </summary>
    internal static void OnLaunchEnded(Action<string> handler) => _launchEnded = handler;

    /// <summary>Invoked by the host's OnLaunchEnded event-loop case. No-op with no handler registered.</summary>
    internal static void ReportLaunchEnded(string reason) => _launchEnded?.Invoke(reason);

    internal static string? __UplinkSessionTokenForTesting => _uplinkSessionToken;

    /// <summary>ADR-211 socket-generation boundary: OnStart may dispatch only when its observed generation is current.</summary>
    internal static int UplinkConnectionGeneration => _uplink?.ConnectionGeneration ?? 0;

    internal static string? UplinkInstanceId => _uplink?.InstanceId;

    internal static void SetInvocationCallbackToken(string token) => InvocationCallbackToken.Current = token;

    /// <summary>ADR-068: the current invocation's data-read scope, or null outside one.</summary>
    internal static InvocationDataScope? CurrentInvocationDataScope => _invocationDataScope.Value;

    /// <summary>ADR-068: testable invocation-boundary hook — starts the invocation's data scope.</summary>
    internal static void BeginInvocationScope() => _invocationDataScope.Value = new InvocationDataScope();

    // --- ADR-216 per-invocation caller scope (AsyncLocal ambient) ---

    private static readonly AsyncLocal<CallerContext?> _invocationCaller = new();

    /// <summary>
    /// AsyncLocal values flow into async work started after they are set. A scope or caller set in
    /// one invocation is not visible to a concurrently running invocation.
    /// </summary>
    private static readonly AsyncLocal<InvocationDataScope?> _invocationDataScope = new();

    /// <summary>
    /// Who originated the CURRENT invocation (ADR-124/216). Anonymous when there is no player context (a schedule or daemon invocation, or no scope).
    /// </summary>
    public static ICallerContext Caller => _invocationCaller.Value ?? CallerContext.Anonymous;

    /// <summary>Stamp the in-process caller context for the current invocation.</summary>
    internal static void SetInvocationCaller(CallerContext? caller) => _invocationCaller.Value = caller;

    #region Room operators and hosts
    /// <summary>ADR-201 — register a room operator that the uplink routes room commands to.</summary>
    internal static void RegisterRoomOperator(IRoomOperator roomOperator)
    {
        // All four room-related lists (creators, operators, hosts, capabilities) are guarded by
        // the same _roomCreatorGate.
        ArgumentNullException.ThrowIfNull(roomOperator);
        // The Contains check makes a second registration of the same instance a no-op, so one
        // Unregister removes it completely.
        using (_roomCreatorGate.EnterScope())
            if (!_roomOperators.Contains(roomOperator))
                _roomOperators.Add(roomOperator);
    }

    internal static void UnregisterRoomOperator(IRoomOperator? roomOperator)
    {
        // Null is accepted so teardown code can pass a field that was never assigned.
        if (roomOperator is null)
            return;
        using (_roomCreatorGate.EnterScope())
            _roomOperators.Remove(roomOperator);
    }

    /// <summary>Disposable room hosts registered for the current process.</summary>
    internal static void RegisterRoomHost(IDisposable roomHost)
    {
        ArgumentNullException.ThrowIfNull(roomHost);
        using (_roomCreatorGate.EnterScope())
            if (!_roomHosts.Contains(roomHost))
                _roomHosts.Add(roomHost);
    }

    internal static void UnregisterRoomHost(IDisposable? roomHost)
    {
        if (roomHost is null)
            return;
        using (_roomCreatorGate.EnterScope())
            _roomHosts.Remove(roomHost);
    }

    internal static IReadOnlyList<IDisposable> RoomHosts
    {
        get
        {
            // Returns a copy. Callers can then iterate and dispose hosts without holding the gate,
            // and a host that unregisters itself during Dispose cannot change the list under the
            // loop.
            using (_roomCreatorGate.EnterScope())
                return _roomHosts.ToArray();
        }
    }

    #endregion

    #region Room creators, capabilities and operator commands

    /// <summary>ADR-204 — register a room creator so the uplink can create rooms on a platform <c>CreateRoomOn</c> / <c>LaunchAndReserve</c> push.</summary>
    internal static void RegisterRoomCreator(IRoomCreator creator)
    {
        ArgumentNullException.ThrowIfNull(creator);
        using (_roomCreatorGate.EnterScope())
            if (!_roomCreators.Contains(creator))
                _roomCreators.Add(creator);
    }

    internal static void UnregisterRoomCreator(IRoomCreator? creator)
    {
        if (creator is null)
            return;
        using (_roomCreatorGate.EnterScope())
            _roomCreators.Remove(creator);
    }

    /// <summary>
    ///     Declare a cloud (process-management) capability this host reports on the uplink
    ///     handshake (e.g. <see cref="CloudCapability.LaunchProcess" /> for a component that runs a game
    ///     server). Idempotent.
    /// </summary>
    internal static void DeclareUplinkCapability(string capability)
    {
        // Null, empty and whitespace names throw. Duplicates are ignored, using ordinal string
        // equality.
        ArgumentException.ThrowIfNullOrWhiteSpace(capability);
        using (_roomCreatorGate.EnterScope())
            if (!_extraUplinkCapabilities.Contains(capability))
                _extraUplinkCapabilities.Add(capability);
    }

    internal static IReadOnlyList<string> ExtraUplinkCapabilities
    {
        get
        {
            using (_roomCreatorGate.EnterScope())
                return _extraUplinkCapabilities.ToArray();
        }
    }

    /// <summary>True iff a room creator is registered — the uplink drops a pushed create when absent.</summary>
    internal static bool HasRoomCreator
    {
        get
        {
            using (_roomCreatorGate.EnterScope())
                return _roomCreators.Count > 0;
        }
    }

    /// <summary>True iff a registered creator can launch a server process — the uplink declares <see cref="CloudCapability.LaunchProcess" /> only then.</summary>
    internal static bool HasProcessLauncher
    {
        get
        {
            // One process-launching creator anywhere in the list is enough.
            using (_roomCreatorGate.EnterScope())
                return _roomCreators.Any(c => c is IProcessLaunchingRoomCreator);
        }
    }

    /// <summary>True iff a room operator is registered — the uplink drops a command that needs one when absent.</summary>
    internal static bool HasRoomOperator
    {
        get
        {
            using (_roomCreatorGate.EnterScope())
                return _roomOperators.Count > 0;
        }
    }

    /// <summary>ADR-202 runtime evict off the uplink — every registered operator tears the player off its room; true iff every one confirmed it.</summary>
    internal static bool RemoveParticipantFromRoom(string roomName, string playerId)
    {
        // The snapshot is taken under the gate and the operators are called outside it. An
        // operator may register or unregister during the call without touching the list being
        // iterated.
        IRoomOperator[] instances;
        using (_roomCreatorGate.EnterScope())
            instances = [.. _roomOperators];
        var ok = true;
        // Every operator is asked even after one has failed. Example: operators answering true,
        // false, true give false, and all three have still torn the player off their rooms.
        foreach (var o in instances)
            if (!o.RemoveParticipant(roomName, playerId))
                ok = false;
        return ok;
    }

    /// <summary>Close a room off the operator. Every registered operator is asked; true iff each confirmed it.</summary>
    internal static bool CloseRoomByOperator(string roomName)
    {
        IRoomOperator[] instances;
        using (_roomCreatorGate.EnterScope())
            instances = [.. _roomOperators];
        var ok = true;
        // Same rule as the evict: no short-circuit, and one false answer makes the result false.
        foreach (var o in instances)
            if (!o.CloseRoom(roomName))
                ok = false;
        return ok;
    }

    #endregion

    #region Pushed room creates
    /// <summary>
    ///     ADR-204 — dispatch a platform-pushed create to the registered room creators. Returns
    ///     <see cref="RoomCreateOutcome.Refused" /> with <c>instance_draining</c> when no creator is registered,
    ///     so the uplink host always acks instead of silently dropping.
    /// </summary>
    internal static Task<RoomCreateOutcome> TryCreateRoomAsync(
        string roomName, JsonElement? attributes, CancellationToken ct)
        => TryCreateRoomAsync(roomName, attributes, null, ct);

    /// <summary>ADR-204 — dispatch a platform-pushed create that bundles an optional game-process launch on the resident host.</summary>
    internal static async Task<RoomCreateOutcome> TryCreateRoomAsync(
        string roomName, JsonElement? attributes, RoomLaunch? launch, CancellationToken ct)
    {
        // The snapshot is taken under the gate and the creators are awaited outside it. A lock
        // must not be held across an await.
        IRoomCreator[] instances;
        using (_roomCreatorGate.EnterScope())
            instances = [.. _roomCreators];
        // With no creator the result is a refusal, not an exception, so the uplink host can always
        // answer the push.
        if (instances.Length == 0)
            return RoomCreateOutcome.Refused("instance_draining", "no room host is running in this process");
        // Every creator is checked for the name before any creator is asked to create. A room held
        // by a later creator is therefore not created again on an earlier one.
        foreach (var c in instances)
            if (c.Holds(roomName))
                return RoomCreateOutcome.Refused("room_name_conflict", null);
        // Initial value only. With at least one creator the loop always overwrites it.
        var last = RoomCreateOutcome.Refused("instance_draining", "no room host accepted the request");
        foreach (var creator in instances)
        {
            last = await creator.CreateAsync(roomName, attributes, launch, ct);
            if (last.Ok)
                return last;
            // instance_draining and room_quota_exceeded move on to the next creator; any other
            // refusal is final. If every creator refuses with one of those two codes, the last
            // creator's refusal is returned.
            switch (last.Reason)
            {
                case "instance_draining":
                case "room_quota_exceeded":
                    break;
                default:
                    return last;
            }
        }

        return last;
    }

    #endregion

    #region Room config update (ADR-213)

    /// <summary>
    ///     Subscribe to room configuration updates pushed by the platform over the runtime uplink
    ///     (ADR-213).
    /// </summary>
    internal static void OnRoomConfigUpdate(Action<RoomConfigAck> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // There is no duplicate check. A handler added twice is called twice per push, and each
        // ClearRoomConfigUpdate removes one copy.
        using (_roomConfigGate.EnterScope())
            _roomConfigHandlers.Add(handler);
    }

    /// <summary>Remove a config-update subscriber registered by <see cref="OnRoomConfigUpdate" />.</summary>
    internal static void ClearRoomConfigUpdate(Action<RoomConfigAck>? owner)
    {
        if (owner is null)
            return;
        using (_roomConfigGate.EnterScope())
            _roomConfigHandlers.Remove(owner);
    }

    /// <summary>Deliver one platform config-update push to every subscriber; no-op with none registered.</summary>
    internal static void PublishRoomConfigUpdate(RoomConfigAck config)
    {
        ArgumentNullException.ThrowIfNull(config);
        Action<RoomConfigAck>[] handlers;
        using (_roomConfigGate.EnterScope())
        {
            // With no subscribers the push returns before anything is copied.
            if (_roomConfigHandlers.Count == 0)
                return;
            handlers = [.. _roomConfigHandlers];
        }

        // Handlers run outside the gate. A handler may subscribe or unsubscribe without deadlock,
        // and the change applies from the next push.
        foreach (var handler in handlers)
            try
            {
                handler(config);
            }
            // A misbehaving handler must not stall the delivery loop for the remaining subscribers.
            catch
            {
                // Intentional swallow, given that a throwing app handler must not stop the delivery loop.
            }
    }

    #endregion

    /// <summary>The active deployment. Throws if not initialized.</summary>
    public static Deployment Deployment =>
        _context ?? throw new InvalidOperationException(
            "Platform is not initialized. Call PlatformHost.RunAsync<T> before using Platform APIs.");

    internal static void Initialize(IPlatformClient client, Deployment context, int publishTimeoutSeconds = 2,
        int dataTimeoutSeconds = 10)
    {
        _client = client;
        // Calling Initialize again replaces the client, the context and all three transports.
        _context = context;
        // Deployment-wide default bearer from PLATFORM_FUNCTION_TOKEN; blank means none.
        var tokenEnv = System.Environment.GetEnvironmentVariable(PlatformFunctionTokenEnvVar)?.Trim();
        // An unset or whitespace-only variable means no default bearer. Otherwise the trimmed
        // value is used.
        _fallbackBearer = string.IsNullOrWhiteSpace(tokenEnv) ? null : tokenEnv;
        BuildTransports(context, handler: null, publishTimeoutSeconds, dataTimeoutSeconds);
    }

    /// <summary>
    /// Test-only seam: bind Platform to transports built around a caller-owned message handler,
    /// plus an explicit API key as the fallback bearer.
    /// </summary>
    internal static void __InitializeWithTransportForTesting(IPlatformClient client, Deployment context,
        HttpMessageHandler handler, string? apiKey, int publishTimeoutSeconds = 2, int dataTimeoutSeconds = 10)
    {
        _client = client;
        _context = context;
        // Bind the fallback bearer so the data-transport request path under test inherits the
        // same bearer-precedence semantics as the production Initialize overload.
        _fallbackBearer = apiKey;
        BuildTransports(context, handler, publishTimeoutSeconds, dataTimeoutSeconds);
    }

    /// <summary>
    /// Builds the publish/data/long-poll transports around one deployment. The production seam (<see cref="Initialize(IPlatformClient, Deployment, int, int)" />) passes a null <paramref name="handler" />, so each client owns a default handler; <see cref="__InitializeWithTransportForTesting" /> passes a test handler shared by all three clients.
    /// </summary>
    private static void BuildTransports(Deployment context, HttpMessageHandler? handler,
        int publishTimeoutSeconds, int dataTimeoutSeconds)
    {
        // Normalizes to exactly one trailing slash. Relative route paths then resolve under the
        // API path instead of replacing its last segment, whether or not the configured URL ended
        // in a slash.
        var baseUri = new Uri(context.ApiUrl.TrimEnd('/') + "/");
        _publishHttp = CreateHttp(baseUri, TimeSpan.FromSeconds(publishTimeoutSeconds), handler);
        _dataHttp = CreateHttp(baseUri, TimeSpan.FromSeconds(dataTimeoutSeconds), handler);
        // The infinite timeout is intentional; SendLongPollAsync bounds each long-poll read on its
        // own.
        _longPollHttp = CreateHttp(baseUri, Timeout.InfiniteTimeSpan, handler);
    }

    /// <summary>
    /// Creates one platform HTTP client around <paramref name="handler" /> without taking ownership of it; a null handler yields HttpClient's default handler.
    /// </summary>
    private static HttpClient CreateHttp(Uri baseAddress, TimeSpan timeout, HttpMessageHandler? handler)
    {
        // disposeHandler false means a test handler shared by all three clients stays usable when
        // any one of them is disposed.
        var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.BaseAddress = baseAddress;
        http.Timeout = timeout;
        return http;
    }

    internal static void Reset()
    {
        _client = null;
        // _context is cleared first, so IsInitialized is false before the transports are torn
        // down.
        _context = null;
        // HttpClient.Dispose may throw while a request is still in flight; Reset is a teardown/test path
        // where a clean swallow beats cascading one test's failure into the next.
        try
        {
            _publishHttp?.Dispose();
        }
        catch
        {
            // Swallow: this is the teardown/test reset path, where sequential disposal beats cascading one test's failure into the next.
        }

        // Disposes the data and long-poll clients and sets both to null.
        DisposeDataTransports();
        _publishHttp = null;
        _fallbackBearer = null;
        _uplinkSessionToken = null;
        _launchEnded = null!;
        InvocationCallbackToken.Current = null;
        // An AsyncLocal assignment only affects the flow that runs Reset. Flows that captured a
        // caller or data scope earlier keep their own copies.
        _invocationCaller.Value = null;
        _invocationDataScope.Value = null;

        // ADR-210 uplink reset.
        _uplink = null!;

        // ADR-210 runtime data update handler.
        Interlocked.Exchange(ref _lastDataUpdateFailureReportTicks, 0);
        // Zeroing the report ticks lets the first failure after a reset be logged at once.
        Interlocked.Exchange(ref _lastRuntimeDataFailureReportTicks, 0);
        using (_dataUpdateGate.EnterScope())
            _dataUpdateHandlers.Clear();
        ClearFieldObservers();
        _runtimeDataVersions.Reset();
        _runtimeDataRevisions.Reset();
        _runtimeDataRoutes.Clear();
        _runtimeDataKnownIds.Clear();
        using (_dataUpdateGate.EnterScope())
            _writeResultHandlers.Clear();

        // Drop config-update subscribers.
        using (_roomConfigGate.EnterScope())
            _roomConfigHandlers.Clear();
        // One scope for all four lists, so a concurrent registration sees them all either before
        // or after the clear.
        using (_roomCreatorGate.EnterScope())
        {
            _roomCreators.Clear();
            _roomOperators.Clear();
            _roomHosts.Clear();
            _extraUplinkCapabilities.Clear();
        }

        // The ACL catalog and the secrets map are process caches. Resetting them makes the next
        // deployment fetch fresh copies.
        _aclCatalog.Reset();
        Secrets.Reset();
    }

    /// <summary>The process's single data-plane uplink (ADR-210), set by <see cref="Hosting.PlatformHost" /> for an uplink-capable instance; cleared on Reset.</summary>
    internal static void SetUplink(ISdkUplink uplink)
    {
        // Runtime data handlers are wired onto the uplink here. OnRuntimeDataUpdate and
        // OnRuntimeDataFieldChanged install the same fan-out again for an uplink that was set
        // before they ran.
        _uplink = uplink;
        // ADR-210 runtime data update transport: register inbound handler + subscribe-ack sink.
        uplink.SetDataUpdateHandler(_dataUpdateFanOut);
        // Subscribe acks seed the revision ledger that the governed delivery path admits changes
        // against.
        uplink.SetSubscribeAckHandler(OnSubscribeDataAck);
        // ADR-212: inbound state samples → the StateSampleReceived event.
        uplink.SetStateSampleHandler(sample => StateSampleReceived?.Invoke(sample));
        // Re-read the held rows through the re-established connection.
        uplink.SetReconnectedHandler(RereadRuntimeDataAfterReconnect);
    }

    /// <summary>ADR-210 runtime data channel: send a room-presence fact on the uplink. False with no uplink.</summary>
    internal static bool SendRoomPresence(string routeKey, UplinkRoomPresence frame)
        => _uplink?.TrySendRoomPresence(routeKey, frame) ?? false;

    /// <summary>True once an inbound uplink push has been decoded — the platform service's admission proof (ADR-213).</summary>
    internal static bool IsAdmissionPush => _uplink?.IsAdmissionPush ?? false;

    /// <summary>ADR-213 — deliver a signed reservation for platform receipt verification over the uplink; null means not deliverable.</summary>
    internal static Task<UplinkJoinAck?> SendJoinAndAwaitAckAsync(string routeKey, string roomName, long seq,
        string playerId, string reservationToken, TimeSpan timeout, CancellationToken ct)
        => _uplink?.SendJoinAndAwaitAckAsync(routeKey, roomName, seq, playerId, reservationToken, timeout, ct) ??
           Task.FromResult<UplinkJoinAck?>(null);

    /// <summary>ADR-213 — the post-verify uplink reject that lets the platform revoke consumption with a reason; true when delivered.</summary>
    internal static bool SendTicketRelease(string reservationToken, string reason, string? detail = null)
        => _uplink?.TrySendTicketRelease(reservationToken, reason, detail) ?? false;

    /// <summary>
    /// Test-only seam: override the publish HttpClient and the fallback bearer.
    /// </summary>
    internal static void __SetPublishTransportForTesting(HttpClient publishHttp, string apiKey)
    {
        try
        {
            // The old publish client is disposed before being replaced. A client handed in by the
            // caller is disposed on the next replacement or Reset.
            _publishHttp?.Dispose();
        }
        catch
        {
            // Swallow: this is the teardown/test reset path, where sequential disposal beats cascading one test's failure into the next.
        }

        _publishHttp = publishHttp;
        _fallbackBearer = apiKey;
    }

    /// <summary>
    /// Test-only seam for the data and long-poll clients plus the fallback bearer.
    /// </summary>
    internal static void __SetDataTransportForTesting(HttpClient dataHttp, string apiKey)
    {
        __SetDataTransportForTesting(dataHttp);
        _fallbackBearer = apiKey;
    }

    /// <summary>
    /// ADR-210 transport seam for tests: install BOTH the bounded data/control client and the long-poll
    /// client as the SAME <see cref="HttpClient" />, so data-plane suites route through one capture point.
    /// </summary>
    internal static void __SetDataTransportForTesting(HttpClient dataHttp)
    {
        // Disposes whatever was installed before, including a client shared by both fields from an
        // earlier call.
        DisposeDataTransports();
        _dataHttp = dataHttp;
        // Both fields point to the same client, so long-poll reads go through the same capture
        // point as ordinary data reads.
        _longPollHttp = dataHttp;
    }

    /// <summary>Disposes the data and long-poll transports under one disposal discipline, tolerating disposal failures so teardown never cascades into the next test.</summary>
    private static void DisposeDataTransports()
    {
        try
        {
            _dataHttp?.Dispose();
        }
        catch
        {
            // Swallow: this is the teardown/test reset path, where sequential disposal beats cascading one test's failure into the next.
        }

        try
        {
            // When both fields hold the same client, it is disposed only once.
            if (!ReferenceEquals(_longPollHttp, _dataHttp))
                _longPollHttp?.Dispose();
        }
        catch
        {
            // Swallow: this is the teardown/test reset path, where sequential disposal beats cascading one test's failure into the next.
        }

        _dataHttp = null;
        _longPollHttp = null;
    }

    /// <summary>Submit a score through the platform client.</summary>
    public static Task SubmitScore(string playerId, long score, object? metadata = null,
        CancellationToken ct = default)
    {
        EnsureInitialized();
        return _client!.SubmitScoreAsync(playerId, score, metadata, ct);
    }

    /// <summary>Read a leaderboard top-N (or a band around a player) through the platform client.</summary>
    public static Task<IReadOnlyList<ScoreEntry>> GetLeaderboard(int top = 10, string? forPlayer = null,
        CancellationToken ct = default)
    {
        EnsureInitialized();
        return _client!.GetLeaderboardAsync(top, forPlayer, ct);
    }

    #region Logs
    /// <summary>Emit a deployment log.</summary>
    public static Task Log(string message, LogLevel level = LogLevel.Information, object? data = null,
        CancellationToken ct = default)
    {
        EnsureInitialized();
        // ADR-210 runtime logs: with an uplink connected, logs ride the uplink; when it does not take the
        // log (or there is no uplink) the platform client sends it.
        if (_uplink is { } uplink)
        {
            // A JsonElement passes through unchanged. Any other object is serialized with the
            // default serializer options, not the data-plane options.
            JsonElement? wireData = data is null
                ? null
                : data is JsonElement je
                    ? je
                    : JsonSerializer.SerializeToElement(data);
            // False means the uplink did not take the log, and the HTTP client below sends it
            // instead.
            if (uplink.TryLog(message, HttpPlatformClient.WireLevel(level), wireData))
                return Task.CompletedTask;
        }

        // ct only affects this HTTP path; the uplink path returns a completed task and ignores it.
        return _client!.LogAsync(message, level, data, ct);
    }

    #endregion

    /// <summary>
    ///     ADR-210 runtime process registry: report this process's death to the platform on the uplink.
    ///     False with no uplink or when the report could not be sent.
    /// </summary>
    internal static bool ReportProcessEnded(string roomName, string deploymentId, string reason, string? detail,
        int? exitCode = null, string? signal = null, bool oomKilled = false)
        => _uplink?.TryReportProcessEnded(new UplinkProcessEnded
        {
            RoomName = roomName, DeploymentId = deploymentId, Reason = reason, Detail = detail,
            ExitCode = exitCode, Signal = signal, OomKilled = oomKilled
        }) ?? false;

    /// <summary>Invoke another deployment function, returning the typed response.</summary>
    public static Task<T> CallFunction<T>(string slug, object body, string? version = null,
        CancellationToken ct = default)
    {
        EnsureInitialized();
        return _client!.CallFunctionAsync<T>(slug, body, version, ct);
    }

    /// <summary>ADR-212: fires on the uplink read loop for each inbound state sample the platform pushes. Keep the handler thin: marshal to the game thread, do no heavy work inline.</summary>
    public static event Action<WorldStateSample>? StateSampleReceived;

    /// <summary>ADR-212: send a state fact (<c>state_sample</c>) on the uplink. False with no uplink.</summary>
    public static bool SendStateSample(string entity, string id, object data)
    {
        // The field is read once, so a Reset between the null check and the send cannot leave a
        // null uplink in use.
        var uplink = _uplink;
        if (uplink is null)
            return false;
        // Unlike PublishGroupEvent, a serialization exception here reaches the caller.
        JsonElement wireData = data is JsonElement je ? je : JsonSerializer.SerializeToElement(data);
        return uplink.TrySendStateSample(entity, id, wireData);
    }

    /// <summary>
    ///     ADR-210 runtime messages: publish an event onto a platform group —
    ///     <c>Platform.PublishGroupEvent("room:ABC123", state)</c>. With an uplink connected the publish
    ///     rides the uplink as a fire-and-forget <c>publish</c> frame; without one it falls
    ///     back to the HTTP publish route. Best-effort either way.
    /// </summary>
    public static Task PublishGroupEvent(string group, object payload, string? eventType = null,
        bool reliable = false, CancellationToken ct = default)
    {
        // Without an explicit type the event is published as "snapshot".
        var type = eventType ?? "snapshot";
        var uplink = _uplink;
        if (uplink is not null)
        {
            try
            {
                // A frame the uplink did not take goes on to the HTTP fallback below.
                if (uplink.TryPublish(
                    group,
                    type,
                    JsonSerializer.SerializeToElement(payload),
                    reliable))
                    return Task.CompletedTask;
            }
            // Intentional swallow, given that group publish is best-effort - same contract as the HTTP path below.
            catch
            {
                // Publishes stay best-effort regardless.
                return Task.CompletedTask;
            }
        }

        // With no publish client or no bearer at all, the publish is dropped without a request.
        if (_publishHttp is null || string.IsNullOrWhiteSpace(CallbackBearer))
            return Task.CompletedTask;
        return PublishInternalAsync(group, type, payload, ct);
    }

    #region Typed publish
    /// <summary>
    ///     Publish a typed event to a group. The published event <c>type</c> is the namespace-qualified CLR
    ///     type name (<see cref="Type.FullName" />), so two same-named events from different namespaces stay
    ///     distinct. Best-effort, like <see cref="PublishGroupEvent" />.
    /// </summary>
    public static Task Publish<T>(string group, T payload, CancellationToken ct = default) where T : class
    {
        // Qualified type name as the event type: stable and unique across namespaces (ADR-080)
        var type = typeof(T).FullName ?? typeof(T).Name;
        return PublishGroupEvent(group, payload, type, ct: ct);
    }

    #endregion

    #region HTTP publish and the initialization check
    private static async Task PublishInternalAsync(string group, string eventType, object payload, CancellationToken ct)
    {
        try
        {
            PlatformRoute route = PlatformRoutes.EventsPublish();
            using HttpRequestMessage req = new(route.Method, route.Path)
            {
                Content = JsonContent.Create(new { group, type = eventType, payload })
            };
            // The bearer is read when the request is built, so a session token that arrived after
            // the caller started is used.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", CallbackBearer);
            // The status is not checked, so a non-success answer returns the same way as a
            // success.
            using var resp = await _publishHttp!.SendAsync(req, ct);
        }
        // Swallow: publishing is best-effort, so a transport/serialize failure
        // returns like a success instead of faulting its fire-and-forget callers.
        catch
        {
            // Publish is documented best-effort throughout, so any transport failure swallows.
        }
    }

    private static void EnsureInitialized()
    {
        // Checks only the platform client. The data-plane APIs use EnsureDataInitialized, which
        // also requires the transports and a bearer.
        if (_client == null)
            throw new InvalidOperationException(
                "Platform is not initialized. Call PlatformHost.RunAsync<T> before using Platform APIs.");
    }

    #endregion
}
