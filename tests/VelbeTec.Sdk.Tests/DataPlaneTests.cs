/*
 * Tests the SDK's data client against a fake platform that is bound when each test's class
 * instance is built. Each test sets `_fake.Answer`, which maps a route string ("VERB path") to a
 * status and body, and sometimes sets `_fake.Tables` as the table catalog. It then drives the
 * static `Platform` API and checks both what comes back and what `_fake.Requests` recorded: route,
 * body, bearer and acting player. `Dispose` calls `Platform.Reset`, and xUnit disposes each test's
 * instance, so static client state does not carry into the next test.
 */
using System.Net;
using VelbeTec.Sdk.Client;
using VelbeTec.Sdk.Data;

namespace VelbeTec.Sdk.Tests;

/// <summary>
/// Row type for most tests. Its property names appear unchanged as JSON field names in the asserted
/// bodies ("Name", "Power"), and an unnamed table of it is routed to the slug hero_card.
/// </summary>
public sealed class HeroCard
{
    public string Name { get; set; } = "";
    public int Power { get; set; }
}

/// <summary>
/// The only row type marked player-owned. The load test's catalog lists player_id as the table's
/// unique field, and the seed upsert keys on it.
/// </summary>
[PlayerOwned]
public sealed class PlayerStats
{
    public string player_id { get; set; } = "";
    public int Wins { get; set; }
}

/// <summary>
/// Part type for the inclusion test; parts come back with their own ids (p0, p1).
/// </summary>
public sealed class Slot
{
    public string Name { get; set; } = "";
}

public sealed class DataPlaneTests : IDisposable
{
    /// <summary>
    /// Canned server row. Its created_at is what the first test expects to read back as `CreatedAt`
    /// in UTC.
    /// </summary>
    private const string Ada = """{"id":"r1","Name":"Ada","Power":1,"created_at":"2026-01-02T03:04:05Z"}""";
    private readonly FakePlatform _fake = FakePlatform.Bind();

    public void Dispose() => Platform.Reset();

    [Fact]
    public async Task Typed_table_tracks_a_created_row_and_saves_only_its_changed_field()
    {
        Record<HeroCard>? row = null;
        // The handler renames the row during the first PATCH while answering Name "Ada". The
        // expected outcome is that this answer neither overwrites nor loses the rename: one change
        // is still pending, and the second save sends only Name.
        _fake.Answer = (route, _) =>
        {
            // The caller renames the row while its first patch is awaited.
            if (route.StartsWith("PATCH") && row!.Fields.Name == "Ada") row.Fields.Name = "Bea";
            return route switch
            {
                "POST v1/data/records/hero_card" => (HttpStatusCode.OK, Ada),
                "PATCH v1/data/records/hero_card/r1" => (HttpStatusCode.OK, """{"id":"r1","Name":"Ada","Power":7}"""),
                _ => (HttpStatusCode.NotFound, "")
            };
        };
        // With no slug given, the table is addressed as hero_card.
        var table = Platform.Table<HeroCard>();
        row = await table.CreateAsync(new HeroCard { Name = "Ada", Power = 1 });
        row.Fields.Power = 7;

        Assert.True(table.HasPendingChanges);
        await Platform.SaveAllAsync(table);

        // Only the changed field is sent: Power went 1 to 7, and Name was still "Ada" when the
        // body was built.
        Assert.Equal("""{"Power":7}""", Assert.Single(_fake.To("PATCH v1/data/records/hero_card/r1")).Body);
        // Requests are authorized with the fake's function token, not a player token.
        Assert.Equal("fn-token", _fake.Requests.Last().Bearer);
        Assert.True(table.HasPendingChanges);
        await Platform.SaveAllAsync(table);
        Assert.Equal("""{"Name":"Bea"}""", _fake.Requests.Last().Body);
        Assert.False(table.HasPendingChanges);
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), row.CreatedAt);
    }

    [Fact]
    public async Task A_missing_record_is_absence_on_find_and_RecordNotFoundException_on_get()
    {
        // Every route answers 404 with code not_found.
        _fake.Answer = (_, _) => (HttpStatusCode.NotFound, """{"code":"not_found"}""");
        var table = Platform.Table<HeroCard>("heroes");

        Assert.Null(await table.FindAsync("gone"));
        var ex = await Assert.ThrowsAsync<RecordNotFoundException>(() => table.GetAsync("gone"));
        // The exception carries the slug given to `Table`, the requested id and the server's code.
        Assert.Equal(("heroes", "gone", "not_found"), (ex.EntitySlug, ex.RecordId, ex.Code));
        // Only a GET reads 404 as absence.
        await Assert.ThrowsAsync<ApiException>(() => Platform.Records.Delete("heroes", "gone"));
    }

    [Fact]
    public async Task Record_query_sends_its_filters_sort_and_limit_and_reads_the_page()
    {
        // One-row page whose next cursor is "c2".
        _fake.Answer = (_, _) => (HttpStatusCode.OK, "{\"data\":[" + Ada + "],\"page\":{\"cursor_next\":\"c2\"}}");

        // Expected translation: `>=` becomes gte, `StartsWith` becomes starts_with,
        // `OrderByDescending` becomes a desc sort term, `Search` becomes q and `Take` becomes
        // limit. `OwnedBy` is sent in the query string rather than the body.
        var page = await Platform.Table<HeroCard>()
            .Where(h => h.Power >= 5 && h.Name.StartsWith("A"))
            .OrderByDescending(h => h.Power).Search("ad").OwnedBy("p1").Take(2).ToPageAsync();

        var sent = Assert.Single(_fake.To("POST v1/data/records/hero_card/records:query?owner=p1"));
        Assert.Contains("""
            "filters":[{"field":"Power","op":"gte","value":5},{"field":"Name","op":"starts_with","value":"A"}]
            """.Trim(), sent.Body);
        Assert.Contains("""
            "sort":[{"field":"Power","dir":"desc"}]
            """.Trim(), sent.Body);
        Assert.Contains("\"limit\":2", sent.Body);
        Assert.Contains("\"q\":\"ad\"", sent.Body);
        Assert.Equal(("r1", "Ada", "c2"), (page.Items[0].Id, page.Items[0].Fields.Name, page.NextCursor));
    }

    [Fact]
    public void The_translator_refuses_what_the_filter_grammar_cannot_say()
    {
        var table = Platform.Table<HeroCard>();
        // Each lambda uses something the filter terms cannot express: an OR, a negation,
        // arithmetic on a field, or `StartsWith` with a comparison argument. Each is refused at
        // `Where` itself.
        Assert.Throws<NotSupportedException>(() => table.Where(h => h.Power > 1 || h.Power < 0));
        Assert.Throws<NotSupportedException>(() => table.Where(h => !h.Name.Contains("x")));
        Assert.Throws<NotSupportedException>(() => table.Where(h => h.Power + 1 > 2));
        Assert.Throws<NotSupportedException>(() => table.Where(h => h.Name.StartsWith("a", StringComparison.OrdinalIgnoreCase)));
        // The refusals happen before anything is sent.
        Assert.Empty(_fake.Requests);
    }

    [Fact]
    public async Task Records_by_slug_upsert_by_natural_key_as_the_acting_player()
    {
        // Only the upsert route answers, so the natural-key GET gets 404 and yields null.
        _fake.Answer = (route, _) => route switch
        {
            "POST v1/data/records/heroes/records:upsert" => (HttpStatusCode.OK, """{"id":"r5","created":true}"""),
            _ => (HttpStatusCode.NotFound, "")
        };

        Assert.Null(await Platform.Records.GetByNaturalKey<HeroCard>("heroes", "Name", "Ada Lovelace"));
        var write = await Platform.Records.AsPlayer("player-jwt").Table<HeroCard>("heroes")
            .UpsertByAsync(h => h.Name, "Ada", UpsertMode.Managed, new HeroCard { Name = "Ada", Power = 3 });

        // The lookup is expected as the second recorded request, with the space in the key
        // percent-encoded.
        Assert.Equal("GET v1/data/records/heroes/by/Name/Ada%20Lovelace", _fake.Requests[1].Route);
        var sent = _fake.Requests.Last();
        // Managed mode sends the whole record alongside the key field and value.
        Assert.Equal("""{"field":"Name","value":"Ada","mode":"managed","record":{"Name":"Ada","Power":3}}""", sent.Body);
        // `AsPlayer` puts the JWT in the acting-player header while the bearer stays the function
        // token.
        Assert.Equal(("player-jwt", "fn-token"), (sent.ActingPlayer, sent.Bearer));
        Assert.Equal(new NaturalKeyWrite("r5", true), write);
    }

    [Fact]
    public async Task Nested_links_and_inclusions_use_the_record_and_singleton_routes()
    {
        // The three routes are links under record d1, parts under the config singleton, and links
        // under part p1 of that singleton.
        _fake.Answer = (route, _) => route switch
        {
            "POST v1/data/records/deck/d1/links/cards" => (HttpStatusCode.OK, """{"child_ids":["c1","c2"]}"""),
            "POST v1/data/records/config/singleton/parts/slots" =>
                (HttpStatusCode.OK, """{"id":"singleton","slots":[{"id":"p0","Name":"a"},{"id":"p1","Name":"b"}]}"""),
            "PUT v1/data/records/config/singleton/parts/slots/p1/links/items" => (HttpStatusCode.OK, """{"child_ids":["i1"]}"""),
            _ => (HttpStatusCode.NotFound, "")
        };

        var links = await Platform.Records.Nested("deck", "d1").Links("cards").AddAsync(["c1", "c2"]);
        var slots = Platform.Singleton.Nested("config").Inclusion<Slot>("slots");
        var part = await slots.AddAsync(new Slot { Name = "b" });
        var partLinks = await slots.Links("p1", "items").ReplaceAsync(["i1"]);

        Assert.Equal(["c1", "c2"], links.ChildIds);
        Assert.Equal("""{"child_ids":["c1","c2"]}""", _fake.To("POST v1/data/records/deck/d1/links/cards").Single().Body);
        // `AddAsync` returns the added part, read as the last item of the answered parts list.
        Assert.Equal(("p1", "b"), (part.Id, part.Fields.Name));
        Assert.Equal(["i1"], partLinks.ChildIds);
        // Two ids with one position are refused with `ArgumentException`. The helper blocks on the
        // task so that the synchronous `Assert.Throws` sees it.
        Assert.Throws<ArgumentException>(() => RelationLinksBodyOfMismatchedPositions());
    }

    private static void RelationLinksBodyOfMismatchedPositions() =>
        Platform.Records.Nested("deck", "d1").Links("cards").AddAsync(["c1", "c2"], [0]).GetAwaiter().GetResult();

    [Fact]
    public async Task Singleton_and_player_profile_read_and_patch()
    {
        // The singleton GET is not routed, so it answers 404 and `Get` gives null; `Players.Get`
        // gives null for "nobody" the same way.
        _fake.Answer = (route, _) => route switch
        {
            "PATCH v1/data/records/config/singleton" => (HttpStatusCode.OK, """{"id":"singleton","Name":"cfg","Power":2}"""),
            "GET v1/players/player-1" => (HttpStatusCode.OK, """{"id":"player-1","name":"Ada","country":"GB"}"""),
            _ => (HttpStatusCode.NotFound, "")
        };

        Assert.Null(await Platform.Singleton.Get<HeroCard>("config"));
        var patched = await Platform.Singleton.Patch("config", new HeroCard { Name = "cfg", Power = 2 });
        var profile = await Platform.Players.Get("player-1");

        Assert.Equal(2, patched.Fields.Power);
        Assert.Equal(("Ada", "GB"), (profile!.Name, profile.Country));
        Assert.Null(await Platform.Players.Get("nobody"));
    }

    [Fact]
    public async Task Player_owned_row_is_seeded_by_natural_key_on_first_load()
    {
        // The catalog marks player_stats as player-owned with player_id unique, which lets the
        // load seed a row by that key.
        _fake.Tables = """{"tables":[{"slug":"player_stats","owned_by":"player","unique_fields":["player_id"],"read":true,"write":true}]}""";
        _fake.Answer = (route, _) => route switch
        {
            "POST v1/data/records/player_stats/records:upsert" => (HttpStatusCode.OK, """{"id":"s1","created":true}"""),
            "GET v1/data/records/player_stats/s1" => (HttpStatusCode.OK, """{"id":"s1","player_id":"p1","Wins":0,"owner":"p1"}"""),
            _ => (HttpStatusCode.NotFound, "")
        };

        // The load is expected to upsert in seed mode, answered created as s1, and then GET s1 for
        // the row's fields.
        var row = await Platform.LoadPlayerOwnedAsync<PlayerStats>("p1");

        Assert.True(row.Created);
        Assert.Equal("p1", row.Record.Fields.player_id);
        Assert.Contains("\"mode\":\"seed\"", _fake.To("POST v1/data/records/player_stats/records:upsert").Single().Body);
        // Creating through a player-owned table is refused, and so is loading a type without
        // `[PlayerOwned]`.
        await Assert.ThrowsAsync<InvalidOperationException>(() => row.Table.CreateAsync(new PlayerStats()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Platform.LoadPlayerOwnedAsync<HeroCard>("p1"));
    }

    [Fact]
    public async Task Acl_precheck_refuses_locally_and_a_server_refusal_invalidates_the_catalog()
    {
        // audit allows reads but not writes, and every request answers 403 table_read_forbidden.
        _fake.Tables = """{"tables":[{"slug":"audit","read":true,"write":false}]}""";
        _fake.Answer = (_, _) => (HttpStatusCode.Forbidden, """{"code":"table_read_forbidden"}""");

        // The catalog forbids writing to audit, so the client throws before sending any POST.
        var local = await Assert.ThrowsAsync<TableWriteForbiddenException>(() => Platform.Records.Create("audit", new HeroCard()));
        Assert.True(local.RefusedLocally);
        Assert.DoesNotContain(_fake.Requests, r => r.Route.StartsWith("POST"));

        // "other" is not in the catalog, so the request goes out, and the server's 403 maps to the
        // read-forbidden exception marked as not refused locally.
        var server = await Assert.ThrowsAsync<TableReadForbiddenException>(() => Platform.Records.Get<HeroCard>("other", "x"));
        Assert.False(server.RefusedLocally);
        await Assert.ThrowsAsync<TableReadForbiddenException>(() => Platform.Records.Get<HeroCard>("other", "x"));
        // Traced: the first catalog fetch is for audit; the first refusal from "other" drops the
        // catalog, so the second `Get` fetches it again, making two fetches.
        Assert.Equal(2, _fake.To("GET v1/data/tables").Count());
    }
}
