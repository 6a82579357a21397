// The stand-in platform's state and rules (see Program.cs): in memory, one lock for every data change.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

sealed class StandIn(JsonObject settings)
{
    public readonly object Gate = new();
    public readonly ConcurrentDictionary<string, byte> Tokens = new() { [(string)settings["token"]!] = 0 };
    public readonly ConcurrentDictionary<string, List<string>> Links = new();
    public readonly ConcurrentDictionary<string, long> Scores = new();
    public readonly ConcurrentDictionary<(string Function, string Room), JsonObject> Rooms = new();
    public readonly ConcurrentDictionary<string, string> Reservations = new();
    public readonly ConcurrentDictionary<Conn, byte> Uplinks = new();
    public readonly HttpClient Http = new();
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, JsonObject>> _tables = new();
    private readonly ConcurrentDictionary<(string ClientKey, string Entity), Stream> _streams = new();
    private readonly string _epoch = "epoch-" + DateTime.UtcNow.Ticks;

    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    public static IResult Problem(int status, string code) =>
        Results.Json(new { title = code, status, code }, statusCode: status, contentType: "application/problem+json");

    public bool Accepts(string authorization) =>
        authorization.StartsWith("Bearer ") && Tokens.ContainsKey(authorization["Bearer ".Length..].Trim());

    /// <summary>The acting player: the sub of the X-Acting-Player JWT, or the header's value when it is not one.</summary>
    public static string? Acting(HttpRequest r)
    {
        var value = r.Headers["X-Acting-Player"].ToString();
        if (value.Length == 0) return null;
        var parts = value.Split('.');
        if (parts.Length != 3) return value;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            return (string?)JsonNode.Parse(Convert.FromBase64String(payload))?["sub"] ?? value;
        }
        catch (Exception)
        {
            return value;
        }
    }

    /// <summary>Refuses what the tables catalog forbids; a table it does not list is open.</summary>
    public IResult? Acl(string entity, bool write)
    {
        var table = settings["tables"]?.AsArray().FirstOrDefault(t => (string?)t!["slug"] == entity);
        if (table is null) return null;
        if (!write && (bool?)table["read"] == false) return Problem(403, "table_read_forbidden");
        if (write && (bool?)table["write"] == false) return Problem(403, "table_write_forbidden");
        return null;
    }

    public ConcurrentDictionary<string, JsonObject> Table(string entity) => _tables.GetOrAdd(entity, _ => new());

    public static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (name, value) in patch.ToList())
            if (value is null) target.Remove(name);
            else target[name] = value.DeepClone();
    }

    public JsonObject Create(string entity, JsonObject fields, string? owner, string? id = null)
    {
        var now = DateTime.UtcNow;
        var row = new JsonObject();
        lock (Gate)
        {
            Merge(row, fields);
            row["id"] = id ?? NewId();
            row["created_at"] = now;
            row["updated_at"] = now;
            if (owner is not null) row["owner"] = owner;
            Table(entity)[(string)row["id"]!] = row;
            return (JsonObject)row.DeepClone();
        }
    }

    public IResult Found(JsonObject? row)
    {
        lock (Gate)
            return row is null
                ? Problem(404, "not_found")
                : Results.Json(row.DeepClone());
    }

    public IResult Patch(string entity, string id, JsonObject patch, bool createIfMissing)
    {
        lock (Gate)
        {
            if (!Table(entity).TryGetValue(id, out var row))
                return createIfMissing ? Results.Json(Create(entity, patch, null, id)) : Problem(404, "not_found");
            Merge(row, patch);
            row["updated_at"] = DateTime.UtcNow;
            return Results.Json(row.DeepClone());
        }
    }

    public JsonObject? ByKey(string entity, string field, string value)
    {
        lock (Gate)
            return Table(entity).Values.FirstOrDefault(r => Text(r[field]) == value);
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToJsonString();

    public object Upsert(string entity, JsonObject body, string? acting)
    {
        var (field, value) = ((string)body["field"]!, (string)body["value"]!);
        var fields = body["record"]?.AsObject() ?? [];
        lock (Gate)
        {
            if (ByKey(entity, field, value) is { } row)
            {
                if ((string?)body["mode"] == "managed")
                {
                    Merge(row, fields);
                    row["updated_at"] = DateTime.UtcNow;
                }
                return new { id = (string)row["id"]!, created = false };
            }
            fields[field] = value;
            return new { id = (string)Create(entity, fields, acting)["id"]!, created = true };
        }
    }

    public int DeleteWhere(string entity, JsonObject body)
    {
        var filters = body["filters"]?.AsArray();
        if ((bool?)body["all"] != true && filters is null) return 0;
        lock (Gate)
        {
            var gone = Table(entity).Values.Where(r => filters is null || filters.All(f => Holds(r, f!.AsObject())))
                .Select(r => (string)r["id"]!).ToList();
            gone.ForEach(id => Table(entity).TryRemove(id, out _));
            return gone.Count;
        }
    }

    /// <summary>records:query: filters (all required), free-text search, owner, sort, then a page from the cursor.</summary>
    public object Query(string entity, JsonObject spec, string? owner)
    {
        var q = (string?)spec["q"];
        var limit = (int?)spec["limit"] ?? 50;
        var from = int.TryParse((string?)spec["cursor"], out var c) ? c : 0;
        lock (Gate)
        {
            IEnumerable<JsonObject> rows = Table(entity).Values.Where(r =>
                (spec["filters"]?.AsArray().All(f => Holds(r, f!.AsObject())) ?? true) &&
                (owner is null || (string?)r["owner"] == owner) &&
                (q is null || r.Any(kv => kv.Value is JsonValue v && v.TryGetValue<string>(out var s) &&
                                          s.Contains(q, StringComparison.OrdinalIgnoreCase))));
            var sort = spec["sort"]?.AsArray() ?? [];
            var ordered = rows.OrderBy(r => r["created_at"]!.ToString(), StringComparer.Ordinal).ToList();
            ordered.Sort((a, b) =>
            {
                foreach (var term in sort)
                {
                    var d = Compare(Field(a, (string)term!["field"]!), Field(b, (string)term["field"]!));
                    if (d != 0) return (string?)term["dir"] == "desc" ? -d : d;
                }
                return 0;
            });
            var page = ordered.Skip(from).Take(limit).Select(r => r.DeepClone()).ToList();
            return new { data = page, page = new { cursor_next = from + limit < ordered.Count ? (from + limit).ToString() : null } };
        }
    }

    private static JsonNode? Field(JsonObject row, string path)
    {
        JsonNode? node = row;
        foreach (var segment in path.Split('.'))
            node = node is JsonObject o ? o[segment] : null;
        return node;
    }

    /// <summary>Numbers by value, strings ordinally, null first; any other pair by its JSON text.</summary>
    private static int Compare(JsonNode? a, JsonNode? b)
    {
        if (a is null || b is null) return (a is null ? 0 : 1) - (b is null ? 0 : 1);
        if (a is JsonValue va && b is JsonValue vb && va.GetValueKind() == JsonValueKind.Number &&
            vb.GetValueKind() == JsonValueKind.Number)
            return va.GetValue<decimal>().CompareTo(vb.GetValue<decimal>());
        return string.CompareOrdinal(Text(a), Text(b));
    }

    private static bool Holds(JsonObject row, JsonObject term)
    {
        var value = Field(row, (string)term["field"]!);
        var arg = term["value"];
        bool Eq(JsonNode? x) => Compare(value, x) == 0 && value is not null;
        return (string?)term["op"] switch
        {
            "eq" => Eq(arg),
            "neq" => !Eq(arg),
            "gt" => value is not null && Compare(value, arg) > 0,
            "gte" => value is not null && Compare(value, arg) >= 0,
            "lt" => value is not null && Compare(value, arg) < 0,
            "lte" => value is not null && Compare(value, arg) <= 0,
            "between" => value is not null && Compare(value, arg) >= 0 && Compare(value, term["value2"]) <= 0,
            "in" => arg is JsonArray a && a.Any(Eq),
            "nin" => arg is not JsonArray a || !a.Any(Eq),
            "contains" => Text(value)?.Contains(Text(arg) ?? "", StringComparison.Ordinal) == true,
            "starts_with" => Text(value)?.StartsWith(Text(arg) ?? "", StringComparison.Ordinal) == true,
            "ends_with" => Text(value)?.EndsWith(Text(arg) ?? "", StringComparison.Ordinal) == true,
            "is_null" => value is null,
            "is_not_null" => value is not null,
            _ => false
        };
    }

    // ---------------------------------------------------------- inclusions

    public JsonArray? Parts(string entity, string parent, string field, bool create)
    {
        lock (Gate)
        {
            if (!Table(entity).TryGetValue(parent, out var row))
            {
                if (!create || parent != "singleton") return null;
                Create(entity, [], null, parent);
                row = Table(entity)[parent];
            }
            if (row[field] is JsonArray parts) return parts;
            if (!create) return [];
            return (JsonArray)(row[field] = new JsonArray());
        }
    }

    /// <summary>Edits an inclusion; the edit answers true to answer the parent record, false for the part list.</summary>
    public IResult EditParts(string entity, string parent, string field, Func<JsonArray, bool> edit)
    {
        lock (Gate)
        {
            if (Parts(entity, parent, field, true) is not { } parts) return Problem(404, "not_found");
            try
            {
                var answerParent = edit(parts);
                Table(entity)[parent]["updated_at"] = DateTime.UtcNow;
                return Results.Json(answerParent ? Table(entity)[parent].DeepClone() : parts.DeepClone());
            }
            catch (KeyNotFoundException)
            {
                return Problem(404, "part_not_found");
            }
        }
    }

    // ---------------------------------------------------------- matchmaking

    public IEnumerable<JsonObject> RoomsOf(string function) =>
        Rooms.Where(kv => kv.Key.Function == function).Select(kv => kv.Value)
            .OrderBy(r => r["created"]!.ToString(), StringComparer.Ordinal);

    public static object ListItem(JsonObject room)
    {
        lock (room)
            return new
            {
                room_name = (string)room["room_name"]!, players = (int?)room["players"] ?? 0,
                capacity = (int?)room["capacity"] ?? 0,
                age_sec = (int)(DateTimeOffset.UtcNow - (DateTimeOffset)room["created"]!).TotalSeconds,
                state = (string?)room["state"], closing = (bool?)room["closing"] ?? false,
                placement_state = (string?)room["placement_state"], open = (bool?)room["open"] ?? true,
                connect = room["connect"]?.DeepClone(), region = (string?)room["region"],
                attributes = room["attributes"]?.DeepClone(), instance_id = (string?)room["instance_id"],
                peer = room["peer"]?.DeepClone()
            };
    }

    /// <summary>A reservation in the room for the player, or the refusal's code.</summary>
    public object Reserve(JsonObject room, string playerId)
    {
        lock (room)
        {
            if ((bool?)room["closing"] == true || (bool?)room["open"] == false) return "room_closed";
            var players = (int?)room["players"] ?? 0;
            if (players >= ((int?)room["capacity"] ?? 0)) return "room_full";
            room["players"] = players + 1;
            var token = "rsv_" + NewId();
            Reservations[token] = playerId;
            return new JsonObject
            {
                ["room_name"] = (string)room["room_name"]!, ["reservation_token"] = token,
                ["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(1), ["expires_in"] = 60,
                ["connect"] = room["connect"]?.DeepClone(), ["region"] = (string?)room["region"],
                ["attributes"] = room["attributes"]?.DeepClone()
            };
        }
    }

    // ---------------------------------------------------------- the uplink

    public sealed class Conn(WebSocket socket)
    {
        public WebSocket Socket => socket;
        public readonly SemaphoreSlim SendGate = new(1, 1);
        public readonly ConcurrentDictionary<(string ClientKey, string Entity), string> Subscriptions = new();
    }

    /// <summary>Runtime rows of one client key and entity, their epoch, revision counter and change log.</summary>
    private sealed class Stream
    {
        public readonly Dictionary<string, (JsonObject Data, long Revision)> Rows = new(StringComparer.Ordinal);
        public readonly List<(long Revision, string Id)> Log = [];
        public long Revision;
    }

    private Stream StreamOf(string clientKey, string entity) => _streams.GetOrAdd((clientKey, entity), _ => new());

    public static async Task Send(Conn conn, object frame)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame);
        await conn.SendGate.WaitAsync();
        try
        {
            await conn.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception)
        {
            // A dropped connection ends in its own read loop.
        }
        finally
        {
            conn.SendGate.Release();
        }
    }

    /// <summary>Sends an operator's frame to every uplink; a delete_where is first applied to the rows held.</summary>
    public async Task<int> ToUplinks(JsonObject frame)
    {
        if ((string?)frame["type"] == "data_update" && (string?)frame["op"] == "delete_where")
            lock (Gate)
            {
                var stream = StreamOf((string)frame["client_key"]!, (string)frame["entity"]!);
                var filters = frame["data"]?["filter"]?.AsArray();
                var gone = stream.Rows.Where(kv => filters?.All(f => Holds(kv.Value.Data, f!.AsObject())) ?? true)
                    .Select(kv => kv.Key).ToList();
                gone.ForEach(id => stream.Rows.Remove(id));
                frame["data"] ??= new JsonObject();
                frame["data"]!["deleted"] = gone.Count;
            }
        foreach (var conn in Uplinks.Keys) await Send(conn, frame);
        return Uplinks.Count;
    }

    public async Task ServeUplinkAsync(WebSocket socket)
    {
        var conn = new Conn(socket);
        var session = "ses_" + NewId();
        Tokens[session] = 0;
        Uplinks[conn] = 0;
        await Send(conn, new { type = "welcome", instance_id = "inst_" + NewId(), session_token = session });
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var read = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (read.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, read.Count);
                if (!read.EndOfMessage) continue;
                var frame = JsonNode.Parse(Encoding.UTF8.GetString(message.ToArray()))!.AsObject();
                message.SetLength(0);
                await OnFrame(conn, frame);
            }
        }
        catch (Exception)
        {
            // The connection dropped.
        }
        finally
        {
            Uplinks.TryRemove(conn, out _);
            Tokens.TryRemove(session, out _);
        }
    }

    private async Task OnFrame(Conn conn, JsonObject f)
    {
        string S(string name) => (string?)f[name] ?? "";
        object Answer(object body)
        {
            var node = JsonSerializer.SerializeToNode(body)!.AsObject();
            node["type"] = "answer";
            node["request_id"] = S("request_id");
            return node;
        }
        switch (S("type"))
        {
            case "subscribe":
            {
                conn.Subscriptions[(S("client_key"), S("entity"))] = S("key_path");
                var stream = StreamOf(S("client_key"), S("entity"));
                long through;
                lock (Gate) through = stream.Revision;
                await Send(conn, new { type = "subscribe_ack", client_key = S("client_key"), entity = S("entity"), epoch = _epoch, through = through.ToString() });
                break;
            }
            case "unsubscribe":
                conn.Subscriptions.TryRemove((S("client_key"), S("entity")), out _);
                break;
            case "write":
                await Write(conn, f, Answer);
                break;
            case "query":
            {
                var stream = StreamOf(S("client_key"), S("entity"));
                lock (Gate)
                    f["answer"] = stream.Rows.TryGetValue(S("id"), out var row)
                        ? JsonSerializer.SerializeToNode(new { found = true, data = row.Data.DeepClone(), authority = new { epoch = _epoch, revision = row.Revision.ToString() } })
                        : JsonSerializer.SerializeToNode(new { found = false, data = new { } });
                await Send(conn, Answer(f["answer"]!));
                break;
            }
            case "changes":
                await Send(conn, Answer(Changes(f)));
                break;
            case "join":
                await Send(conn, Answer(Reservations.ContainsKey(S("reservation_token"))
                    ? new { ok = true, error = (string?)null }
                    : new { ok = false, error = (string?)"unknown_reservation" }));
                break;
            case "state_sample":
                foreach (var other in Uplinks.Keys.Where(c => c != conn))
                    await Send(other, new { type = "state_sample", entity = S("entity"), id = S("id"), data = f["data"]?.DeepClone() });
                break;
            default:
                Console.WriteLine($"[uplink {S("type")}] {f.ToJsonString()}");
                break;
        }
    }

    private static string RouteKey(string keyPath, string id, JsonObject? data) =>
        keyPath.StartsWith("field:") && data?[keyPath["field:".Length..]] is JsonValue v ? v.ToString() : id;

    /// <summary>upsert / increment / delete with an optional expected revision; answered, then pushed to subscribers.</summary>
    private async Task Write(Conn conn, JsonObject f, Func<object, object> answer)
    {
        var (clientKey, entity, id, op) = ((string)f["client_key"]!, (string)f["entity"]!, (string)f["id"]!, (string)f["op"]!);
        var stream = StreamOf(clientKey, entity);
        JsonObject? data;
        long revision;
        lock (Gate)
        {
            var held = stream.Rows.TryGetValue(id, out var row);
            if ((string?)f["expected_revision"] is { } expected && expected != (held ? row.Revision : 0).ToString())
            {
                _ = Send(conn, answer(new { status = "rejected", rejection = "revision_conflict", epoch = _epoch, revision = (held ? row.Revision : 0).ToString() }));
                return;
            }
            data = op == "delete" ? null : f["data"]!.DeepClone().AsObject();
            if (op == "increment" && held)
            {
                var sum = (JsonObject)row.Data.DeepClone();
                foreach (var (name, by) in data!)
                    sum[name] = (sum[name]?.GetValue<decimal>() ?? 0) + by!.GetValue<decimal>();
                data = sum;
            }
            revision = ++stream.Revision;
            stream.Log.Add((revision, id));
            if (data is null) stream.Rows.Remove(id);
            else stream.Rows[id] = (data, revision);
        }
        await Send(conn, answer(new
        {
            status = "accepted", operation_id = "op_" + NewId(), record_id = id, epoch = _epoch,
            revision = revision.ToString(), deleted = data is null, data = data?.DeepClone()
        }));
        foreach (var sub in Uplinks.Keys)
            if (sub.Subscriptions.TryGetValue((clientKey, entity), out var keyPath))
                await Send(sub, new
                {
                    type = "data_update", client_key = clientKey, entity, id = RouteKey(keyPath, id, data),
                    op = data is null ? "delete" : "upsert", data = data?.DeepClone() ?? new JsonObject(),
                    authority = new { epoch = _epoch, revision = revision.ToString(), through = revision.ToString() }
                });
    }

    /// <summary>The changes since a cursor, 100 a page; every row held when the epoch differs (full).</summary>
    private object Changes(JsonObject f)
    {
        var stream = StreamOf((string)f["client_key"]!, (string)f["entity"]!);
        var keyPath = (string?)f["key_path"] ?? "self";
        var from = int.TryParse((string?)f["cursor"], out var c) ? c : 0;
        lock (Gate)
        {
            var full = (string?)f["epoch"] != _epoch;
            var since = full ? 0 : long.Parse((string?)f["through"] ?? "0");
            var ids = full
                ? stream.Rows.Keys.ToList()
                : stream.Log.Where(l => l.Revision > since).Select(l => l.Id).Distinct().ToList();
            var rows = ids.Skip(from).Take(100).Select(id => stream.Rows.TryGetValue(id, out var row)
                ? new { id = RouteKey(keyPath, id, row.Data), op = "upsert", data = (JsonNode)row.Data.DeepClone(), authority = new { epoch = _epoch, revision = row.Revision.ToString() } }
                : new { id, op = "delete", data = (JsonNode)new JsonObject(), authority = new { epoch = _epoch, revision = stream.Log.Last(l => l.Id == id).Revision.ToString() } }).ToList();
            return new
            {
                error = (string?)null, full, epoch = _epoch, through = stream.Revision.ToString(),
                cursor = from + 100 < ids.Count ? (from + 100).ToString() : null, rows
            };
        }
    }
}
