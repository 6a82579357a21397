/*
 * Tests the WebSocket uplink against UplinkPeer. FakePlatform stays bound to record any call that
 * falls back to HTTP. Connect opens the uplink, hands it to Platform and waits for the SDK's hello
 * frame. Each test then reads the SDK's frames with Next and pushes frames with Send or Answer.
 * Pushes are delivered on the uplink's read loop, so Until polls for their effects. Dispose closes
 * the uplink first, then the peer, then resets Platform.
 */
using System.Text.Json;
using VelbeTec.Sdk.Hosting.Uplink;
using VelbeTec.Sdk.Wire;

namespace VelbeTec.Sdk.Tests;

public sealed class UplinkTests : IDisposable
{
    private readonly FakePlatform _fake = FakePlatform.Bind();
    private readonly UplinkPeer _peer = new();
    /// <summary>
    /// Set by Connect, and stays null in any test that never connects.
    /// </summary>
    private WebSocketUplink? _uplink;

    public void Dispose()
    {
        _uplink?.Dispose();
        _peer.Dispose();
        Platform.Reset();
    }

    private async Task Connect()
    {
        // This is the same token that Bind uses.
        _uplink = await WebSocketUplink.ConnectAsync(_peer.Url, "fn-token", default);
        Platform.SetUplink(_uplink);
        await _peer.Next("hello");
    }

    /// <summary>
    /// The given revision is also sent as the authority's through value.
    /// </summary>
    private static object Update(string id, string revision, object data, string op = "upsert") => new
    {
        type = "data_update", client_key = "pk_1", entity = "score", id, op, data,
        authority = new { epoch = "e1", revision, through = revision }
    };

    /// <summary>Waits until the condition holds: pushes are delivered on the uplink's read loop.</summary>
    private static async Task Until(Func<bool> condition)
    {
        // Polls for up to 100 × 50 ms, about 5 s, then asserts so a timeout fails the test.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task A_write_is_answered_and_delivered_once_and_a_read_returns_the_row()
    {
        await Connect();
        var updates = new List<Platform.RuntimeDataUpdate>();
        var results = new List<Platform.RuntimeDataWriteResult>();
        Platform.OnRuntimeDataUpdate(updates.Add);
        Platform.OnRuntimeDataWriteResult(results.Add);
        // Subscribe returns at once, so the test awaits its frame before going on.
        Platform.RuntimeData.Subscribe("pk_1", "score", "self");
        await _peer.Next("subscribe");

        // The write stays pending until the peer answers the frame's request_id.
        var writing = Platform.RuntimeData.WriteAsync("pk_1", "score", "a", new { v = 1 });
        var write = await _peer.Next("write");
        await _peer.Answer(write, new { status = "accepted", record_id = "a", epoch = "e1", revision = "1", data = new { v = 1 } });
        var result = await writing;
        // The accepted write's own update is pushed once, and the single entry in updates checks
        // that it is not delivered twice.
        await _peer.Send(Update("a", "1", new { v = 1 }));
        var reading = Platform.RuntimeData.ReadAsync("pk_1", "score", "a");
        await _peer.Answer(await _peer.Next("query"), new { found = true, data = new { v = 1 }, authority = new { epoch = "e1", revision = "1" } });
        var row = await reading;

        Assert.Equal(("upsert", "a", 1), ((string)write["op"]!, (string)write["id"]!, (int)write["data"]!["v"]!));
        Assert.True(result.IsAccepted);
        // The hook receives the same result object that the write returned.
        Assert.Same(result, Assert.Single(results));
        Assert.Equal("1", Assert.Single(updates).Revision);
        Assert.Equal(1, row!.Value.GetProperty("v").GetInt32());
    }

    [Fact]
    public async Task Subscription_updates_reach_field_observers_and_a_delete_where_covers_a_held_row()
    {
        await Connect();
        var updates = new List<Platform.RuntimeDataUpdate>();
        var changes = new List<Platform.RuntimeDataFieldChange>();
        Platform.OnRuntimeDataUpdate(updates.Add);
        using var observer = Platform.OnRuntimeDataFieldChanged("pk_1", "score", "v", changes.Add);
        // handlesDeleteWhere: true is sent as exclude_delete_where false.
        Platform.RuntimeData.Subscribe("pk_1", "score", "self", handlesDeleteWhere: true);
        Assert.False((bool)(await _peer.Next("subscribe"))["exclude_delete_where"]!);
        await _peer.Send(new { type = "subscribe_ack", client_key = "pk_1", entity = "score", epoch = "e1", through = "0" });

        // Trace for field v: rev 1 (v=1) is the initial change, and rev 2 leaves v at 1, so it
        // gives no change. The late rev 1 is dropped as stale. Rev 3 sets v to 2, and the
        // delete_where on v eq 2 then covers row a, which shows as a delete with no current value.
        await _peer.Send(Update("a", "1", new { v = 1 }));
        await _peer.Send(Update("a", "2", new { v = 1, w = 9 }));
        await _peer.Send(Update("a", "1", new { v = 7 }));
        await _peer.Send(Update("a", "3", new { v = 2 }));
        await _peer.Send(new
        {
            type = "data_update", client_key = "pk_1", entity = "score", id = "", op = "delete_where",
            data = new { filter = new[] { new { field = "v", op = "eq", value = 2 } }, deleted = 1 },
            authority = new { epoch = "e1", revision = "", through = "4" }
        });
        await Until(() => updates.Count == 4);

        Assert.Equal(["1", "2", "3", ""], updates.Select(u => u.Revision));
        var deleteWhere = updates[3];
        Assert.Equal(1, deleteWhere.DeletedCount);
        // Covers tests the given row against the update's filter: v=2 matches eq 2, and v=3 does
        // not.
        Assert.True(deleteWhere.Covers("a", JsonSerializer.SerializeToElement(new { v = 2 })));
        Assert.False(deleteWhere.Covers("a", JsonSerializer.SerializeToElement(new { v = 3 })));
        Assert.Equal([(true, false, "1"), (false, false, "2"), (false, true, null)],
            changes.Select(c => (c.IsInitial, c.IsDelete, c.Current?.GetRawText())));
    }

    [Fact]
    public async Task After_a_reconnect_the_subscription_is_renewed_and_its_changes_are_paged()
    {
        await Connect();
        var updates = new List<Platform.RuntimeDataUpdate>();
        Platform.OnRuntimeDataUpdate(updates.Add);
        Platform.RuntimeData.Subscribe("pk_1", "score", "self");
        await _peer.Next("subscribe");
        await _peer.Send(new { type = "subscribe_ack", client_key = "pk_1", entity = "score", epoch = "e1", through = "0" });
        await _peer.Send(Update("a", "1", new { v = 1 }));
        await Until(() => updates.Count == 1);

        // Aborting without a close handshake makes the SDK reconnect. It sends a new hello, renews
        // the subscription and asks for changes since the last revision it saw.
        _peer.Drop();
        await _peer.Next("hello");
        await _peer.Next("subscribe");
        var changes = await _peer.Next("changes");
        await _peer.Answer(changes, new
        {
            full = false, epoch = "e1", through = "2", cursor = (string?)null,
            rows = new[] { new { id = "b", op = "upsert", data = new { v = 5 }, authority = new { epoch = "e1", revision = "2" } } }
        });
        await Until(() => updates.Count == 2);

        // The changes request resumes from epoch e1 through 1, the last revision delivered before
        // the drop.
        Assert.Equal(("e1", "1"), ((string)changes["epoch"]!, (string)changes["through"]!));
        Assert.Equal(("b", "2"), (updates[1].Id, updates[1].Revision));
        // The generation is 2 after the one reconnect.
        Assert.Equal(2, _uplink!.ConnectionGeneration);
    }

    [Fact]
    public async Task Platform_pushes_reach_their_hooks_and_are_answered()
    {
        await Connect();
        WorldStateSample? sample = null;
        Platform.StateSampleReceived += s => sample = s;

        // The welcome supplies the instance id and the session token that are checked below.
        await _peer.Send(new { type = "welcome", instance_id = "inst-1", session_token = "ses-1" });
        // With no room operator the close is dropped unanswered, so the first answer is the create's.
        await _peer.Send(new { type = "close_room", request_id = "p0", room_name = "r1" });
        await _peer.Send(new { type = "create_room", request_id = "p1", room_name = "r1" });
        var created = await _peer.Next("answer");
        await _peer.Send(new { type = "state_sample", entity = "ship", id = "s1", data = new { x = 3 } });
        await Until(() => sample is not null);

        // The create is answered refused, with reason instance_draining.
        Assert.Equal(("p1", false, "instance_draining"), ((string)created["request_id"]!, (bool)created["ok"]!, (string)created["reason"]!));
        Assert.Equal(("inst-1", "ses-1", true), (_uplink!.InstanceId, Platform.__UplinkSessionTokenForTesting, Platform.IsAdmissionPush));
        Assert.Equal(("ship", "s1", 3), (sample!.Entity, sample.Id, sample.Data.GetProperty("x").GetInt32()));
        _peer.Drop();
        // The session token is cleared once the connection drops.
        await Until(() => Platform.__UplinkSessionTokenForTesting is null);
    }

    [Fact]
    public async Task Log_publish_and_state_samples_ride_the_uplink_and_a_publish_it_cannot_take_goes_over_http()
    {
        await Connect();

        await Platform.Log("hello");
        await Platform.PublishGroupEvent("room:A", new { n = 1 });
        Assert.True(Platform.SendStateSample("ship", "s1", new { x = 1 }));

        var log = await _peer.Next("log");
        Assert.Equal(("hello", "info"), ((string)log["message"]!, (string)log["level"]!));
        var publish = await _peer.Next("publish");
        Assert.Equal(("room:A", "snapshot"), ((string)publish["group"]!, (string)publish["event_type"]!));
        Assert.Equal(1, (int)(await _peer.Next("state_sample"))["data"]!["x"]!);
        // Nothing went over HTTP while the uplink was up.
        Assert.Empty(_fake.Requests);
        // With the uplink disposed, the next publish has to go over HTTP.
        _uplink!.Dispose();
        await Platform.PublishGroupEvent("room:A", new { n = 2 });
        Assert.Single(_fake.To("POST v1/events/publish"));
    }
}
