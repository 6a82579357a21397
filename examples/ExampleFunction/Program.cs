using System.Text.Json;
using VelbeTec.Sdk;
using VelbeTec.Sdk.Hosting;

await PlatformHost.RunAsync<ExampleFunction>();

/// <summary>
/// Adds the input's points to the caller's tally row, submits the new total as a score and answers the
/// leaderboard. The edited row is saved by the invocation scope when the handler returns.
/// </summary>
internal sealed class ExampleFunction : PlatformApp
{
    public override async Task<object?> HandleAsync(JsonElement input, CancellationToken ct)
    {
        var player = Platform.Caller.PlayerId ?? "anonymous";
        var points = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("points", out var p) ? p.GetInt64() : 1;
        var tallies = Platform.Table<Tally>();
        var row = await tallies.FindByAsync(t => t.Player, player, ct) ??
                  await tallies.CreateAsync(new Tally { Player = player }, ct);
        row.Fields.Total += points;
        await Platform.SubmitScore(player, row.Fields.Total, ct: ct);
        return new { player, total = row.Fields.Total, leaderboard = await Platform.GetLeaderboard(5, ct: ct) };
    }
}

internal sealed class Tally
{
    public string Player { get; set; } = "";
    public long Total { get; set; }
}
