/*
 * Holds one WebSocket to the platform and turns SDK calls into JSON frames on it, and routes
 * inbound frames to the set handlers or to the room hooks reached through Platform. ConnectAsync
 * opens the first socket and then starts RunAsync, which serves one connection at a time. For each
 * connection, a background task drains that connection's outbox channel onto the socket while the
 * read loop assembles whole messages and passes them to Dispatch. A request parks a waiter in
 * _pending, and Dispatch completes it when the matching answer arrives. Each reopen makes a fresh
 * outbox and sends hello and then every kept subscription again.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using VelbeTec.Sdk.Matchmaking;
using VelbeTec.Sdk.Wire;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// The uplink over a WebSocket (ADR-210): JSON text frames, each with a <c>type</c>, the function token as
/// bearer. Sends are queued and written by one loop; a request carries a <c>request_id</c> that its
/// <c>answer</c> echoes. When the socket drops it reconnects, counts <see cref="ConnectionGeneration" /> up and
/// calls the reconnected handler.
/// </summary>
internal sealed class WebSocketUplink : ISdkUplink, IDisposable
{
    /// <summary>
    /// This is the default wait for an answer frame, and SendJoinAndAwaitAckAsync passes its own
    /// timeout instead. On expiry RequestAsync reports (true, null), which WriteDataAsync turns
    /// into an Unconfirmed outcome.
    /// </summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The records carry explicit snake_case names, so the Web defaults matter mainly for reading.
    /// Enums travel as snake_case strings (UplinkWriteStatus.NotSent is "not_sent"). Null members
    /// are left out of outgoing object frames, so an unset detail or data is absent rather than
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly Uri _url;
    private readonly string? _token;
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Maps a request id to the waiter for its answer. An entry lives only while RequestAsync
    /// awaits it, and RunAsync completes every entry with null when a connection drops.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement?>> _pending = new();
    /// <summary>
    /// Holds the kept subscribe frames keyed by (client key, entity). A second subscribe for the
    /// same pair replaces the first, and OpenAsync resends whatever is here on each new connection.
    /// </summary>
    private readonly ConcurrentDictionary<(string ClientKey, string Entity), object> _subscriptions = new();
    /// <summary>
    /// OpenAsync replaces this on every connect, and ServeConnectionAsync completes the old one, so
    /// frames still queued for a dropped connection are discarded rather than carried over.
    /// </summary>
    private Channel<string> _outbox = Channel.CreateUnbounded<string>();
    private ClientWebSocket? _socket;
    private long _nextRequest;
    private Action<UplinkDataUpdate>? _onDataUpdate;
    private Action<UplinkSubscribeDataAck>? _onSubscribeAck;
    private Action<WorldStateSample>? _onStateSample;
    private Action? _onReconnected;
    /// <summary>
    /// This flag gates every send: while it is false, TrySend and RequestAsync refuse at once
    /// instead of queueing.
    /// </summary>
    private volatile bool _connected;
    /// <summary>
    /// OpenAsync increments this once per successful connect, so the first connection reads 1.
    /// </summary>
    private int _generation;
    /// <summary>
    /// The first inbound frame that is not an answer sets this, and nothing clears it.
    /// </summary>
    private volatile bool _admissionPush;

    private WebSocketUplink(Uri url, string? token) => (_url, _token) = (url, token);

    public int ConnectionGeneration => Volatile.Read(ref _generation);
    public string? InstanceId { get; private set; }
    public bool IsAdmissionPush => _admissionPush;

    /// <summary>Connects, then keeps the connection up until disposed.</summary>
    public static async Task<WebSocketUplink> ConnectAsync(Uri url, string? token, CancellationToken ct)
    {
        // OpenAsync must finish before RunAsync starts, because RunAsync begins by serving the
        // _socket and _outbox that OpenAsync sets. A failed first connect throws out of
        // ConnectAsync with no retry; retries happen only after a connection has been up.
        var uplink = new WebSocketUplink(url, token);
        await uplink.OpenAsync(ct);
        _ = uplink.RunAsync();
        return uplink;
    }

    /// <summary>
    /// Handlers are plain fields read on the receive loop at dispatch time. While a handler is
    /// unset, frames of its kind are dropped silently.
    /// </summary>
    public void SetDataUpdateHandler(Action<UplinkDataUpdate> handler) => _onDataUpdate = handler;
    public void SetSubscribeAckHandler(Action<UplinkSubscribeDataAck> handler) => _onSubscribeAck = handler;
    public void SetStateSampleHandler(Action<WorldStateSample> handler) => _onStateSample = handler;
    public void SetReconnectedHandler(Action handler) => _onReconnected = handler;

    /// <summary>
    /// These one-way frames return false when disconnected; true means only that the frame was
    /// queued, not that it was delivered.
    /// </summary>
    public bool TryLog(string message, string level, JsonElement? data) =>
        TrySend(new { type = "log", message, level, data });

    public bool TryPublish(string group, string type, JsonElement payload, bool reliable) =>
        TrySend(new { type = "publish", group, event_type = type, payload, reliable });

    public bool TrySendStateSample(string entity, string id, JsonElement data) =>
        TrySend(new { type = "state_sample", entity, id, data });

    public bool TrySendRoomPresence(string routeKey, UplinkRoomPresence frame) =>
        TrySend(new { type = "room_presence", route_key = routeKey, room_name = frame.RoomName, players = frame.Players });

    public bool TrySendTicketRelease(string reservationToken, string reason, string? detail) =>
        TrySend(new { type = "ticket_release", reservation_token = reservationToken, reason, detail });

    public bool TryReportProcessEnded(UplinkProcessEnded frame) =>
        TrySend(new { type = "process_ended", process = frame });

    /// <summary>The subscription is kept and sent again on every new connection.</summary>
    public void TrySubscribe(string projectId, string clientKey, string entity, string keyPath,
        bool excludeDeleteWhere)
    {
        // The frame is stored before it is sent, so a reconnect resends it even when this send is
        // refused while disconnected.
        object frame = new
        {
            type = "subscribe", project_id = projectId, client_key = clientKey, entity, key_path = keyPath,
            exclude_delete_where = excludeDeleteWhere
        };
        _subscriptions[(clientKey, entity)] = frame;
        TrySend(frame);
    }

    public void TryUnsubscribe(string projectId, string clientKey, string entity)
    {
        // The entry leaves the kept set even when the unsubscribe frame cannot go out now, so a
        // reconnect does not revive the subscription.
        _subscriptions.TryRemove((clientKey, entity), out _);
        TrySend(new { type = "unsubscribe", project_id = projectId, client_key = clientKey, entity });
    }

    public async Task<UplinkWriteOutcome> WriteDataAsync(string clientKey, string entity, string op, string id,
        JsonElement data, string? actingPlayerId, string? expectedRevision, CancellationToken ct)
    {
        // data goes in as a node parsed from its raw text, so the request frame holds its own copy
        // of the row.
        var (sent, answer) = await RequestAsync("write", new()
        {
            ["client_key"] = clientKey, ["entity"] = entity, ["op"] = op, ["id"] = id,
            ["data"] = JsonNode.Parse(data.GetRawText()), ["acting_player_id"] = actingPlayerId,
            ["expected_revision"] = expectedRevision
        }, ct);
        // There are three results: NotSent when nothing was queued, the decoded answer, or
        // Unconfirmed when the wait timed out or the drop released the waiter with null. In the
        // last case the write's fate is not known here.
        if (!sent)
            return UplinkWriteOutcome.NotSent("the uplink is not connected");
        return answer?.Deserialize<UplinkWriteOutcome>(Json) ?? new UplinkWriteOutcome
        {
            Status = UplinkWriteStatus.Unconfirmed, Detail = "no answer came for the write in time"
        };
    }

    /// <summary>
    /// A miss, a timeout and a disconnect all collapse to null, and only a found row yields its
    /// data. A caller that needs the authority stamp uses QueryDataAsync.
    /// </summary>
    public async Task<JsonElement?> TryQueryDataAsync(string clientKey, string entity, string id,
        CancellationToken ct) =>
        await QueryDataAsync(clientKey, entity, id, ct) is { Found: true } row ? row.Data : null;

    public async Task<UplinkQueryOutcome?> QueryDataAsync(string clientKey, string entity, string id,
        CancellationToken ct)
    {
        // Unlike a write, a query that could not be sent and one that was never answered both
        // return null.
        var (_, answer) = await RequestAsync("query",
            new() { ["client_key"] = clientKey, ["entity"] = entity, ["id"] = id }, ct);
        return answer?.Deserialize<UplinkQueryOutcome>(Json);
    }

    public async Task<UplinkChangesOutcome?> ChangesAsync(string projectId, string clientKey, string entity,
        string keyPath, string epoch, string through, string? pageCursor, CancellationToken ct)
    {
        var (_, answer) = await RequestAsync("changes", new()
        {
            ["project_id"] = projectId, ["client_key"] = clientKey, ["entity"] = entity, ["key_path"] = keyPath,
            ["epoch"] = epoch, ["through"] = through, ["cursor"] = pageCursor
        }, ct);
        return answer?.Deserialize<UplinkChangesOutcome>(Json);
    }

    public async Task<UplinkJoinAck?> SendJoinAndAwaitAckAsync(string routeKey, string roomName, long seq,
        string playerId, string reservationToken, TimeSpan timeout, CancellationToken ct)
    {
        // The caller's timeout replaces the 10-second default, and seq is forwarded unchanged.
        var (_, answer) = await RequestAsync("join", new()
        {
            ["route_key"] = routeKey, ["room_name"] = roomName, ["seq"] = seq, ["player_id"] = playerId,
            ["reservation_token"] = reservationToken
        }, ct, timeout);
        return answer?.Deserialize<UplinkJoinAck>(Json);
    }

    /// <summary>
    /// _connected goes false first so no new frames are queued. Cancelling _life stops the receive
    /// and RunAsync's reconnect loop, and Abort breaks the socket so the sending task ends.
    /// </summary>
    public void Dispose()
    {
        _connected = false;
        _life.Cancel();
        _socket?.Abort();
        _socket?.Dispose();
    }

    /// <summary>
    /// TryWrite on an unbounded channel fails only once the channel is completed, which happens
    /// after its connection ended.
    /// </summary>
    private bool TrySend(object frame) =>
        _connected && _outbox.Writer.TryWrite(JsonSerializer.Serialize(frame, Json));

    /// <summary>Sends one request and awaits its answer: (false, null) when it could not be sent, (true, null) when no answer came in time.</summary>
    private async Task<(bool Sent, JsonElement? Answer)> RequestAsync(string type, JsonObject frame,
        CancellationToken ct, TimeSpan? timeout = null)
    {
        // The counter spans all connections, so ids never repeat within the process, and a late
        // answer can match only the request that sent it.
        var requestId = Interlocked.Increment(ref _nextRequest).ToString();
        // This option keeps the caller's continuation off the receive loop that calls
        // TrySetResult, so a slow caller cannot stall dispatch.
        var answer = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the frame is queued, so an answer that arrives at once
        // still finds it.
        _pending[requestId] = answer;
        try
        {
            frame["type"] = type;
            frame["request_id"] = requestId;
            if (!_connected || !_outbox.Writer.TryWrite(frame.ToJsonString(Json)))
                return (false, null);
            try
            {
                // Cancellation through ct is not caught and propagates as
                // OperationCanceledException; the finally still removes the entry.
                return (true, await answer.Task.WaitAsync(timeout ?? AnswerTimeout, ct));
            }
            catch (TimeoutException)
            {
                return (true, null);
            }
        }
        finally
        {
            _pending.TryRemove(requestId, out _);
        }
    }

    private async Task OpenAsync(CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        // With no token, the connect goes out without an Authorization header.
        if (!string.IsNullOrWhiteSpace(_token))
            socket.Options.SetRequestHeader("Authorization", "Bearer " + _token);
        await socket.ConnectAsync(_url, ct);
        // The order matters here. The socket, the fresh outbox and the generation are in place
        // before _connected opens sends, and hello is queued ahead of the resubscriptions.
        _socket = socket;
        _outbox = Channel.CreateUnbounded<string>();
        Interlocked.Increment(ref _generation);
        _connected = true;
        // The capabilities are Platform's extra list, plus launch_process when
        // Platform.HasProcessLauncher is true.
        var capabilities = Platform.ExtraUplinkCapabilities.ToList();
        if (Platform.HasProcessLauncher)
            capabilities.Add(CloudCapability.LaunchProcess);
        TrySend(new { type = "hello", capabilities });
        foreach (var subscription in _subscriptions.Values)
            TrySend(subscription);
    }

    /// <summary>Serves the connection; when it drops, reconnects with a growing pause and reports the reconnect.</summary>
    private async Task RunAsync()
    {
        // The pause doubles after each failed attempt, from 200 ms up to a 5 s cap (200, 400, 800,
        // 1600, 3200, 5000), and resets after a success.
        var pause = TimeSpan.FromMilliseconds(200);
        while (!_life.IsCancellationRequested)
        {
            // This returns when the connection ends; it serves the _socket and _outbox that
            // OpenAsync last set.
            await ServeConnectionAsync(_socket!, _outbox);
            // Sends stop before the waiters are released, so a request made now fails as not sent
            // instead of waiting on a dead socket.
            _connected = false;
            // The session token belonged to that connection; calls fall back to the callback token until the next welcome.
            Platform.SetUplinkSessionToken(null);
            // Requests in flight on the dropped socket are not answered there.
            foreach (var pending in _pending.Values)
                pending.TrySetResult(null);
            while (!_life.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(pause, _life.Token);
                    await OpenAsync(_life.Token);
                    pause = TimeSpan.FromMilliseconds(200);
                    // This runs only after a reconnect, never after the first connect done in
                    // ConnectAsync.
                    _onReconnected?.Invoke();
                    break;
                }
                catch (Exception)
                {
                    pause = TimeSpan.FromTicks(Math.Min(pause.Ticks * 2, TimeSpan.FromSeconds(5).Ticks));
                }
            }
        }
    }

    private async Task ServeConnectionAsync(ClientWebSocket socket, Channel<string> outbox)
    {
        // dropped is cancelled when this connection ends or when _life is cancelled, and that
        // stops the sending task.
        using var dropped = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        // Sending runs on its own task so writes never block reads. It is the only sender on this
        // socket, since ClientWebSocket allows one send at a time.
        var sending = Task.Run(async () =>
        {
            try
            {
                await foreach (var text in outbox.Reader.ReadAllAsync(dropped.Token))
                    await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true,
                        dropped.Token);
            }
            catch
            {
                // A failed send ends this connection; the read below sees it closed.
                socket.Abort();
            }
        });
        try
        {
            // A message larger than 64 KB arrives over several reads, and its fragments gather in
            // message until EndOfMessage.
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                // The receive listens only to _life; a failed send aborts the socket instead, and
                // that ends this read.
                var read = await socket.ReceiveAsync(buffer, _life.Token);
                if (read.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, read.Count);
                if (!read.EndOfMessage)
                    continue;
                // GetBuffer avoids a copy, and only its first Length bytes are valid. SetLength(0)
                // then reuses the stream for the next message.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    // Clone lets the element outlive doc, which is disposed at the end of this
                    // block while CreateRoomAsync may still hold the frame.
                    Dispatch(doc.RootElement.Clone());
                }
                catch (Exception)
                {
                    // An undecodable or failing frame is dropped; the connection goes on.
                }
            }
        }
        catch (Exception)
        {
            // A dropped socket ends this connection.
        }
        finally
        {
            // Completing the outbox first makes later writes to it fail. The sender is then
            // cancelled and awaited before the socket is disposed, so no send races the disposal.
            outbox.Writer.TryComplete();
            await dropped.CancelAsync();
            await sending;
            socket.Dispose();
        }
    }

    private void Dispatch(JsonElement frame)
    {
        // A frame without a type property throws here, and the catch in the read loop drops it.
        var type = frame.GetProperty("type").GetString();
        if (type == "answer")
        {
            // An answer for an id that is no longer pending, because it timed out or was released,
            // is ignored.
            if (_pending.TryGetValue(Text(frame, "request_id"), out var pending))
                pending.TrySetResult(frame);
            return;
        }

        // Every frame that is not an answer sets this flag, whether its type is known or not.
        _admissionPush = true;
        switch (type)
        {
            case "welcome":
                // A welcome missing instance_id or session_token throws here and is dropped whole.
                // The session token set here is cleared when the connection drops.
                InstanceId = frame.GetProperty("instance_id").GetString();
                Platform.SetUplinkSessionToken(frame.GetProperty("session_token").GetString()!);
                break;
            case "data_update":
                _onDataUpdate?.Invoke(frame.Deserialize<UplinkDataUpdate>(Json)!);
                break;
            case "subscribe_ack":
                _onSubscribeAck?.Invoke(frame.Deserialize<UplinkSubscribeDataAck>(Json)!);
                break;
            case "state_sample":
                _onStateSample?.Invoke(frame.Deserialize<WorldStateSample>(Json)!);
                break;
            case "create_room":
            case "launch_and_reserve":
                // The create is not awaited, so a slow create does not hold up the receive loop;
                // its answer goes out later, matched by request_id.
                _ = CreateRoomAsync(frame, type == "launch_and_reserve");
                break;
            // Without a room operator these two commands are dropped unanswered.
            case "remove_participant" when Platform.HasRoomOperator:
                // The answer echoes the push's request_id with the operator's result as ok. reason
                // and detail stay null and are left out of the frame.
                Answer(frame, Platform.RemoveParticipantFromRoom(Text(frame, "room_name"), Text(frame, "player_id")));
                break;
            case "close_room" when Platform.HasRoomOperator:
                Answer(frame, Platform.CloseRoomByOperator(Text(frame, "room_name")));
                break;
            case "room_config":
                Platform.PublishRoomConfigUpdate(frame.GetProperty("config").Deserialize<RoomConfigAck>(Json)!);
                break;
            case "launch_ended":
                Platform.ReportLaunchEnded(Text(frame, "reason"));
                break;
        }
    }

    private async Task CreateRoomAsync(JsonElement frame, bool launch)
    {
        // A launch spec is read only for launch_and_reserve, so a create_room frame that carries
        // launch still passes null.
        JsonElement? attributes = frame.TryGetProperty("attributes", out var a) ? a : null;
        var roomLaunch = launch && frame.TryGetProperty("launch", out var spec) ? new RoomLaunch(spec) : null;
        RoomCreateOutcome outcome;
        try
        {
            outcome = await Platform.TryCreateRoomAsync(Text(frame, "room_name"), attributes, roomLaunch,
                _life.Token);
        }
        catch (Exception ex)
        {
            // Any failure, including a missing room_name, is answered as refused with reason
            // create_failed rather than left unanswered.
            outcome = RoomCreateOutcome.Refused("create_failed", ex.Message);
        }

        // If the connection dropped while the create ran, TrySend refuses and this answer is lost.
        Answer(frame, outcome.Ok, outcome.Reason, outcome.Detail);
    }

    private void Answer(JsonElement push, bool ok, string? reason = null, string? detail = null) =>
        TrySend(new { type = "answer", request_id = Text(push, "request_id"), ok, reason, detail });

    /// <summary>
    /// A missing property or a non-string value throws here, while a JSON null becomes an empty
    /// string.
    /// </summary>
    private static string Text(JsonElement frame, string name) => frame.GetProperty(name).GetString() ?? "";
}
