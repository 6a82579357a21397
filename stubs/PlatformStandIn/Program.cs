// A stand-in for the platform server that VelbeTec.Sdk talks to, which is not to be had here. It keeps
// everything in memory and does the work each route names: records, tables ACL, players, secrets,
// matchmaking, scores, logs, publishes, function calls, and the runtime-data uplink (a WebSocket).
// Its settings are in platform.json beside it. It is not the platform, and holds no part of it.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves an in-memory HTTP and WebSocket API on localhost. The port, tables, players, secrets and
// function URLs come from a JSON settings file named by the first argument, or found beside the
// executable when no argument is given. A middleware answers 401 to any /v1 request whose
// Authorization header is not accepted, before any route runs. The routes cover records with their
// links and parts, scores, matchmaking rooms, function calls forwarded to the configured URLs, and
// the uplink socket. One operator route passes a posted frame to ToUplinks, and another aborts
// every socket in Uplinks.
var settings = JsonNode.Parse(File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "platform.json")))!.AsObject();
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{(int)settings["port"]!}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
var p = new StandIn(settings);

app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/v1") && !p.Accepts(ctx.Request.Headers.Authorization.ToString()))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { code = "unauthorized", detail = "bearer not accepted" });
        return;
    }
    await next();
});

// ---------------------------------------------------------- records
const string R = "v1/data/records/{e}";
app.MapPost(R, (string e, HttpRequest r, JsonObject body) => p.Acl(e, true) ?? Results.Json(p.Create(e, body, StandIn.Acting(r))));
app.MapGet(R + "/{id}", (string e, string id) => p.Acl(e, false) ?? p.Found(p.Table(e).GetValueOrDefault(id)));
app.MapPatch(R + "/{id}", (string e, string id, JsonObject body) => p.Acl(e, true) ?? p.Patch(e, id, body, id == "singleton"));
app.MapDelete(R + "/{id}", (string e, string id) => p.Acl(e, true) ?? (p.Table(e).TryRemove(id, out _) ? Results.NoContent() : StandIn.Problem(404, "not_found")));
app.MapPost(R + "/records:query", (string e, HttpRequest r, JsonObject body) => p.Acl(e, false) ?? Results.Json(p.Query(e, body, r.Query["owner"])));
app.MapPost(R + "/records:upsert", (string e, HttpRequest r, JsonObject body) => p.Acl(e, true) ?? Results.Json(p.Upsert(e, body, StandIn.Acting(r))));
app.MapPost(R + "/records:delete", (string e, JsonObject body) => p.Acl(e, true) ?? Results.Json(new { deleted = p.DeleteWhere(e, body) }));
// Route values keep an escaped "/" as %2F, so the key is unescaped before the lookup.
JsonObject? ByRouteKey(string e, string field, string value) => p.ByKey(e, Uri.UnescapeDataString(field), Uri.UnescapeDataString(value));
app.MapGet(R + "/by/{field}/{value}", (string e, string field, string value) => p.Acl(e, false) ?? p.Found(ByRouteKey(e, field, value)));
app.MapPatch(R + "/by/{field}/{value}", (string e, string field, string value, JsonObject body) =>
    p.Acl(e, true) ?? (ByRouteKey(e, field, value) is { } row ? p.Patch(e, (string)row["id"]!, body, false) : StandIn.Problem(404, "not_found")));
app.MapDelete(R + "/by/{field}/{value}", (string e, string field, string value) =>
    p.Acl(e, true) ?? (ByRouteKey(e, field, value) is { } row && p.Table(e).TryRemove((string)row["id"]!, out _) ? Results.NoContent() : StandIn.Problem(404, "not_found")));

// ---------------------------------------------------------- links, inclusions, part links ({parent} is an id or "singleton")
const string P = R + "/{parent}";
MapLinks(P + "/links/{field}", (e, parent, field, _) => $"{e}/{parent}/{field}");
MapLinks(P + "/parts/{field}/{part}/links/{relation}", (e, parent, field, rv) => $"{e}/{parent}/{field}/{rv["part"]}/{rv["relation"]}");
app.MapGet(P + "/parts/{field}", (string e, string parent, string field) => p.Acl(e, false) ?? p.Parts(e, parent, field, false) switch
{
    null => StandIn.Problem(404, "not_found"),
    var parts => Results.Json(parts)
});
app.MapPost(P + "/parts/{field}", (string e, string parent, string field, JsonObject part) => p.Acl(e, true) ?? p.EditParts(e, parent, field, parts =>
{
    part["id"] = StandIn.NewId();
    parts.Add(part);
    return true;
}));
app.MapPut(P + "/parts/{field}", (string e, string parent, string field, JsonArray body) => p.Acl(e, true) ?? p.EditParts(e, parent, field, parts =>
{
    parts.Clear();
    foreach (var part in body.Select(n => n!.DeepClone().AsObject()))
    {
        part["id"] ??= StandIn.NewId();
        parts.Add(part);
    }
    return false;
}));
app.MapPut(P + "/parts/{field}/order", (string e, string parent, string field, JsonObject body) => p.Acl(e, true) ?? p.EditParts(e, parent, field, parts =>
{
    var order = body["order"]!.AsArray().Select(n => (string)n!).ToList();
    var sorted = parts.Select(n => n!.AsObject()).OrderBy(n => order.IndexOf((string)n["id"]!) is var i and >= 0 ? i : int.MaxValue).ToList();
    parts.Clear();
    sorted.ForEach(n => parts.Add(n.DeepClone()));
    return false;
}));
app.MapDelete(P + "/parts/{field}", (string e, string parent, string field) => p.Acl(e, true) ?? p.EditParts(e, parent, field, parts =>
{
    parts.Clear();
    return false;
}));
app.MapGet(P + "/parts/{field}/{part}", (string e, string parent, string field, string part) =>
    p.Acl(e, false) ?? (p.Parts(e, parent, field, false)?.FirstOrDefault(n => (string?)n!["id"] == part) is { } row ? Results.Json(row) : StandIn.Problem(404, "not_found")));
app.MapPatch(P + "/parts/{field}/{part}", (string e, string parent, string field, string part, JsonObject body) => p.Acl(e, true) ?? p.EditParts(e, parent, field, parts =>
{
    var row = parts.FirstOrDefault(n => (string?)n!["id"] == part)?.AsObject() ?? throw new KeyNotFoundException(part);
    StandIn.Merge(row, body);
    return true;
}));
app.MapDelete(P + "/parts/{field}/{part}", (string e, string parent, string field, string part) => p.Acl(e, true) ?? p.EditParts(e, parent, field, parts =>
{
    parts.Remove(parts.FirstOrDefault(n => (string?)n!["id"] == part) ?? throw new KeyNotFoundException(part));
    return false;
}));

void MapLinks(string route, Func<string, string, string, RouteValueDictionary, string> key)
{
    IResult Answer(HttpContext c, bool write, Action<List<string>>? edit)
    {
        var rv = c.Request.RouteValues;
        var (e, parent, field) = ((string)rv["e"]!, (string)rv["parent"]!, (string)rv["field"]!);
        if (p.Acl(e, write) is { } refused) return refused;
        if (!p.Table(e).ContainsKey(parent) && parent != "singleton") return StandIn.Problem(404, "not_found");
        var links = p.Links.GetOrAdd(key(e, parent, field, rv), _ => []);
        lock (links)
        {
            edit?.Invoke(links);
            return Results.Json(new { child_ids = links.ToArray() });
        }
    }
    static List<string> Ids(JsonObject body, string name) => body[name]!.AsArray().Select(n => (string)n!).ToList();
    static void Place(List<string> links, JsonObject body)
    {
        var ids = Ids(body, "child_ids");
        var positions = body["positions"]?.AsArray().Select(n => (int)n!).ToList();
        for (var i = 0; i < ids.Count; i++)
        {
            links.Remove(ids[i]);
            links.Insert(positions is null ? links.Count : Math.Clamp(positions[i], 0, links.Count), ids[i]);
        }
    }
    app.MapGet(route, (HttpContext c) => Answer(c, false, null));
    app.MapPost(route, (HttpContext c, JsonObject body) => Answer(c, true, links => Place(links, body)));
    app.MapPut(route, (HttpContext c, JsonObject body) => Answer(c, true, links => { links.Clear(); Place(links, body); }));
    app.MapDelete(route, (HttpContext c) => Answer(c, true, links => links.Clear()));
    app.MapDelete(route + "/{child}", (HttpContext c, string child) => Answer(c, true, links => links.Remove(child)));
    app.MapPut(route + "/order", (HttpContext c, JsonObject body) => Answer(c, true, links =>
    {
        var order = Ids(body, "order");
        var sorted = links.OrderBy(id => order.IndexOf(id) is var i and >= 0 ? i : int.MaxValue).ToList();
        links.Clear();
        links.AddRange(sorted);
    }));
}

// ---------------------------------------------------------- tables, players, secrets, logs, events
app.MapGet("v1/data/tables", () => Results.Json(new { tables = settings["tables"] }));
app.MapGet("v1/players/{id}", (string id) =>
    settings["players"]!.AsArray().FirstOrDefault(n => (string?)n!["id"] == id) is { } player ? Results.Json(player) : StandIn.Problem(404, "player_not_found"));
app.MapGet("v1/functions/secrets", () =>
    settings["secrets"] is JsonObject secrets ? Results.Json(new { secrets }) : StandIn.Problem(403, "secrets_forbidden"));
app.MapPost("v1/logs", (JsonObject body) =>
{
    Console.WriteLine($"[log {body["level"]}] {body["message"]} {body["data"]?.ToJsonString()}");
    return Results.NoContent();
});
app.MapPost("v1/events/publish", (JsonObject body) =>
{
    Console.WriteLine($"[publish {body["group"]}] {body["type"]}: {body["payload"]?.ToJsonString()}");
    return Results.Accepted();
});

// ---------------------------------------------------------- scores and leaderboard
app.MapPost("v1/leaderboard/scores", (JsonObject body) =>
{
    var (player, score) = ((string)body["player_id"]!, (long)body["score"]!);
    p.Scores.AddOrUpdate(player, score, (_, best) => Math.Max(best, score));
    return Results.NoContent();
});
app.MapGet("v1/leaderboard", (int top, string? player) =>
{
    var ranked = p.Scores.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
        .Select((kv, i) => new { player_id = kv.Key, score = kv.Value, rank = i + 1 }).ToList();
    var at = player is null ? 0 : Math.Max(0, ranked.FindIndex(r => r.player_id == player) - top / 2);
    return Results.Json(ranked.Skip(at).Take(top));
});

// ---------------------------------------------------------- matchmaking
app.MapPost("v1/matchmaking/rooms", (string function, JsonObject body) =>
{
    var name = (string)body["room_name"]!;
    var created = !p.Rooms.ContainsKey((function, name));
    var room = p.Rooms.GetOrAdd((function, name), _ => new JsonObject { ["created"] = DateTimeOffset.UtcNow, ["state"] = "open" });
    lock (room)
    {
        StandIn.Merge(room, body);
        room["closing"] = false;
    }
    return Results.Json(new
    {
        created,
        placement = new { state = (string?)room["state"] ?? "open", open = (bool?)room["open"] ?? true, draining = false, drain_cause = (string?)null, drain_until = (string?)null, open_refused = false }
    });
});
app.MapGet("v1/matchmaking/rooms", (string function) => Results.Json(p.RoomsOf(function).Select(StandIn.ListItem)));
app.MapGet("v1/matchmaking/rooms/browse", (string function, HttpRequest r, int limit, string? cursor, string? placement_state, string? region) =>
{
    var rooms = p.RoomsOf(function).Where(room =>
        (placement_state is null || (string?)room["placement_state"] == placement_state) &&
        (region is null || (string?)room["region"] == region) &&
        r.Query.Where(q => q.Key.StartsWith("attributes.")).All(q => room["attributes"]?[q.Key["attributes.".Length..]]?.ToString() == q.Value)).ToList();
    var from = int.TryParse(cursor, out var c) ? c : 0;
    var more = from + limit < rooms.Count;
    return Results.Json(new
    {
        data = rooms.Skip(from).Take(limit).Select(room => new { room_name = room["room_name"]!.ToString(), players = (int?)room["players"] ?? 0, capacity = (int?)room["capacity"] ?? 0, state = (string?)room["state"] ?? "open", placement_state = room["placement_state"]?.ToString(), region = room["region"]?.ToString(), attributes = room["attributes"]?.DeepClone(), connect = room["connect"]?.DeepClone() }),
        page = new { cursor_next = more ? (from + limit).ToString() : null, has_more = more }
    });
});
app.MapDelete("v1/matchmaking/rooms/{room}", (string function, string room) =>
{
    if (!p.Rooms.TryGetValue((function, room), out var row)) return StandIn.Problem(404, "room_not_found");
    lock (row)
    {
        row["closing"] = true;
        row["open"] = false;
    }
    return Results.NoContent();
});
app.MapPost("v1/matchmaking/rooms/{room}/join", (string function, string room, JsonObject body, HttpRequest r) =>
{
    if (!p.Rooms.TryGetValue((function, room), out var row)) return StandIn.Problem(404, "room_not_found");
    return p.Reserve(row, (string?)body["player_id"] ?? StandIn.Acting(r) ?? "anonymous") switch
    {
        string refusal => StandIn.Problem(409, refusal),
        var reservation => Results.Json(reservation)
    };
});
app.MapPost("v1/matchmaking/play", async (string function, JsonObject body) =>
{
    var deadline = DateTime.UtcNow.AddMilliseconds((int?)body["wait_ms"] ?? 0);
    do
    {
        foreach (var room in p.RoomsOf(function))
            if (p.Reserve(room, (string)body["player_id"]!) is JsonObject reservation)
            {
                reservation["status"] = "matched";
                return Results.Json(reservation);
            }
        await Task.Delay(100);
    } while (DateTime.UtcNow < deadline);
    return Results.Json(new { status = "searching", retry_after_ms = 500 });
});

// ---------------------------------------------------------- function calls
app.MapPost("v1/functions/{slug}/invoke", async (string slug, HttpRequest r) =>
{
    if (settings["functions"]?[slug] is not { } url) return StandIn.Problem(404, "function_not_found");
    var callbackToken = "cb_" + StandIn.NewId();
    p.Tokens[callbackToken] = 0;
    using var call = new HttpRequestMessage(HttpMethod.Post, (string)url!) { Content = new StreamContent(r.Body) };
    call.Content.Headers.ContentType = new("application/json");
    call.Headers.Add("X-Callback-Token", callbackToken);
    if (StandIn.Acting(r) is { } caller) call.Headers.Add("X-Caller-Player", caller);
    using var answer = await p.Http.SendAsync(call);
    return Results.Content(await answer.Content.ReadAsStringAsync(), answer.Content.Headers.ContentType?.ToString(), statusCode: (int)answer.StatusCode);
});

// ---------------------------------------------------------- the uplink, and its operator routes
app.Map("v1/uplink", async ctx =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    await p.ServeUplinkAsync(await ctx.WebSockets.AcceptWebSocketAsync());
});
app.MapPost("operator/uplink/send", async (JsonObject frame) => Results.Json(new { sent = await p.ToUplinks(frame) }));
app.MapPost("operator/uplink/drop", () =>
{
    foreach (var conn in p.Uplinks.Keys) conn.Socket.Abort();
    return Results.Json(new { dropped = p.Uplinks.Count });
});

Console.WriteLine($"Platform stand-in on http://127.0.0.1:{settings["port"]}");
app.Run();
