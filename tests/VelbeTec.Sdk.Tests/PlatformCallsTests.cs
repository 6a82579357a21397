/*
 * Checks the Platform API's HTTP calls against FakePlatform. xUnit builds a new instance for each
 * test, so the field initializer binds a fresh fake every time. Each test sets Answer per route,
 * calls the API, then checks the recorded routes, bodies and the parsed results. Dispose resets
 * Platform and clears LOCAL_ONLY, which the secrets test sets, so the next test starts unbound.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using VelbeTec.Sdk.Client;
using VelbeTec.Sdk.Matchmaking;
using VelbeTec.Sdk.Rpc;

namespace VelbeTec.Sdk.Tests;

/// <summary>
/// CallAsync reads slug and version from here, which gives the route
/// functions/adder/invoke?version=2.
/// </summary>
[FunctionName("adder", "2")]
public sealed record AddRequest(int A, int B) : IFunctionRequest<AddResponse>;

public sealed record AddResponse(int Sum);

/// <summary>
/// It has no FunctionName, so FireAsync refuses it.
/// </summary>
public sealed record Unnamed : IFunctionCommand;

public sealed record ScoreChanged(int Score);

public sealed class PlatformCallsTests : IDisposable
{
    private readonly FakePlatform _fake = FakePlatform.Bind();

    public void Dispose()
    {
        Platform.Reset();
        Environment.SetEnvironmentVariable("LOCAL_ONLY", null);
    }

    [Fact]
    public void Platform_apis_refuse_before_initialization()
    {
        // Undoes the Bind done by the field initializer.
        Platform.Reset();
        Assert.False(Platform.IsInitialized);
        Assert.Throws<InvalidOperationException>(() => Platform.Deployment);
        Assert.Throws<InvalidOperationException>(() => { _ = Platform.SubmitScore("p1", 1); });
        // GetResult lets the exception thrown by the async call surface inside the synchronous
        // Assert.Throws.
        Assert.Throws<InvalidOperationException>(() => Platform.Records.Get<HeroCard>("heroes", "x").GetAwaiter().GetResult());
    }

    [Fact]
    public async Task Leaderboard_submits_a_score_and_reads_the_band_around_a_player()
    {
        // Only the read is answered with rows, and the score POST gets 204.
        _fake.Answer = (route, _) => route switch
        {
            "GET v1/leaderboard?top=3&player=p1" => (HttpStatusCode.OK, """[{"player_id":"p1","score":40,"rank":2}]"""),
            _ => (HttpStatusCode.NoContent, "")
        };

        await Platform.SubmitScore("p1", 40, new { level = 3 });
        var board = await Platform.GetLeaderboard(3, "p1");

        // The body uses snake_case members and carries the metadata object as given.
        Assert.Equal("""{"player_id":"p1","score":40,"metadata":{"level":3}}""", _fake.To("POST v1/leaderboard/scores").Single().Body);
        Assert.Equal(new ScoreEntry("p1", 40, 2), Assert.Single(board));
    }

    [Fact]
    public async Task Log_and_publish_go_over_http_without_an_uplink()
    {
        _fake.Answer = (_, _) => (HttpStatusCode.NoContent, "");

        await Platform.Log("hello", LogLevel.Warning, new { n = 1 });
        await Platform.Publish("room:A", new ScoreChanged(5));

        // LogLevel.Warning goes on the wire as "warn". The event type is the full type name, and
        // the payload members are camelCased.
        Assert.Equal("""{"message":"hello","level":"warn","data":{"n":1}}""", _fake.To("POST v1/logs").Single().Body);
        Assert.Equal("""{"group":"room:A","type":"VelbeTec.Sdk.Tests.ScoreChanged","payload":{"score":5}}""",
            _fake.To("POST v1/events/publish").Single().Body);
    }

    [Fact]
    public async Task Typed_function_calls_resolve_the_slug_and_version_from_the_attribute()
    {
        _fake.Answer = (route, _) => route switch
        {
            "POST v1/functions/adder/invoke?version=2" => (HttpStatusCode.OK, """{"sum":5}"""),
            _ => (HttpStatusCode.NotFound, """{"code":"function_not_found"}""")
        };

        var answer = await Platform.CallAsync(new AddRequest(2, 3));

        Assert.Equal(5, answer.Sum);
        // Single also proves that only one request was made.
        Assert.Equal("""{"a":2,"b":3}""", _fake.Requests.Single().Body);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Platform.FireAsync(new Unnamed()));
        // ApiException.Code is taken from the code member of the error body.
        var missing = await Assert.ThrowsAsync<ApiException>(() => Platform.CallFunction<object>("nope", new { }));
        Assert.Equal("function_not_found", missing.Code);
    }

    [Fact]
    public async Task Secrets_load_once_and_a_403_falls_back_to_the_process_environment()
    {
        // Require throws for N, whose value here is a number rather than a string.
        _fake.Answer = (_, _) => (HttpStatusCode.OK, """{"secrets":{"GREETING":"hi","N":1}}""");
        Assert.Equal("hi", await Platform.Secrets.Get("GREETING"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Platform.Secrets.Require("N"));
        // Two lookups made a single GET, so the secrets are cached after the first load.
        Assert.Single(_fake.To("GET v1/functions/secrets"));

        // Clearing the cache makes the next lookup fetch again, and this time it gets a 403.
        Platform.Secrets.Reset();
        _fake.Answer = (_, _) => (HttpStatusCode.Forbidden, """{"code":"secrets_forbidden"}""");
        Environment.SetEnvironmentVariable("LOCAL_ONLY", "from-env");
        Assert.Equal("from-env", await Platform.Secrets.Require("LOCAL_ONLY"));
    }

    [Fact]
    public async Task JoinGame_reenters_the_search_after_a_room_closed_refusal()
    {
        // Trace: play 1 is searching, and play 2 matches r2, which tryEnter refuses with
        // room_closed. Play 3 then matches r3, which is entered, so entered ends as r2, r3.
        var plays = 0;
        _fake.Answer = (route, _) =>
        {
            if (route != "POST v1/matchmaking/play?function=lobby") return (HttpStatusCode.NotFound, "");
            plays++;
            return plays == 1
                ? (HttpStatusCode.OK, """{"status":"searching","retry_after_ms":1}""")
                : (HttpStatusCode.OK, $$"""{"status":"matched","room_name":"r{{plays}}","reservation_token":"t","expires_in":60}""");
        };
        var entered = new List<string>();

        var joined = await Platform.Matchmaking.JoinGameAsync("lobby", "p1", tryEnter: (reservation, _) =>
        {
            entered.Add(reservation.RoomName);
            return entered.Count == 1 ? throw new RoomEntryRefusedException("room_closed") : Task.CompletedTask;
        });

        Assert.Equal((JoinGameStatus.Matched, "r3"), (joined.Status, joined.Reservation!.RoomName));
        Assert.Equal(["r2", "r3"], entered);
        // The play request carries a wait_ms of 20000.
        Assert.Contains("\"wait_ms\":20000", _fake.Requests.Last().Body);
    }

    [Fact]
    public async Task Rooms_are_upserted_listed_browsed_joined_and_closed_through_the_function()
    {
        // The routes show that function is passed as a query parameter. Browse adds limit=50 when
        // none is given and turns the filter into region and attributes.mode parameters.
        _fake.Answer = (route, _) => route switch
        {
            "POST v1/matchmaking/rooms?function=lobby" => (HttpStatusCode.OK, """{"created":true,"placement":{"state":"open","open":true}}"""),
            "GET v1/matchmaking/rooms?function=lobby" => (HttpStatusCode.OK, """[{"room_name":"A","players":1,"capacity":2,"age_sec":3}]"""),
            "GET v1/matchmaking/rooms?function=shut" => (HttpStatusCode.Unauthorized, """{"code":"unauthorized"}"""),
            "GET v1/matchmaking/rooms/browse?function=lobby&limit=50&region=eu&attributes.mode=ranked" =>
                (HttpStatusCode.OK, """{"data":[],"page":{"cursor_next":null,"has_more":false}}"""),
            "POST v1/matchmaking/rooms/A/join?function=lobby" =>
                (HttpStatusCode.OK, """{"room_name":"A","reservation_token":"t1","expires_in":60}"""),
            "POST v1/matchmaking/rooms/B/join?function=lobby" => (HttpStatusCode.Conflict, """{"code":"room_full"}"""),
            _ => (HttpStatusCode.NoContent, "")
        };

        Assert.True((await Platform.Matchmaking.UpsertRoom("lobby", "A", 1, 2)).Created);
        Assert.Equal("A", Assert.Single(await Platform.Matchmaking.ListRooms("lobby")).RoomName);
        var refused = await Assert.ThrowsAsync<ApiException>(() => Platform.Matchmaking.ListRooms("shut"));
        var page = await Platform.Matchmaking.Browse("lobby", new RoomBrowseFilter(Region: "eu",
            Attributes: new Dictionary<string, string?> { ["mode"] = "ranked" }));
        var reservation = await Platform.Matchmaking.JoinRoom("lobby", "A", "p1");
        var full = await Assert.ThrowsAsync<ApiException>(() => Platform.Matchmaking.JoinRoom("lobby", "B", "p1"));
        await Platform.Matchmaking.CloseRoom("lobby", "A");

        Assert.False(page.HasMore);
        Assert.Equal("t1", reservation.ReservationToken);
        // expires_in is in seconds: 60 s later it is not yet expired, while a tick count 61_000 ms
        // ahead is.
        Assert.False(reservation.IsExpired());
        Assert.True(reservation.IsExpired(Environment.TickCount64 + 61_000));
        Assert.Equal(("room_full", "unauthorized"), (full.Code, refused.Code));
        // CloseRoom goes out as a DELETE on the room.
        Assert.Single(_fake.To("DELETE v1/matchmaking/rooms/A?function=lobby"));
    }
}
