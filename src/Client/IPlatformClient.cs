using Microsoft.Extensions.Logging;

namespace VelbeTec.Sdk.Client;

/// <summary>The platform calls that are not data-plane: scores, leaderboard, logs and function calls.</summary>
public interface IPlatformClient
{
    Task SubmitScoreAsync(string playerId, long score, object? metadata, CancellationToken ct);

    Task<IReadOnlyList<ScoreEntry>> GetLeaderboardAsync(int top, string? forPlayer, CancellationToken ct);

    Task LogAsync(string message, LogLevel level, object? data, CancellationToken ct);

    Task<T> CallFunctionAsync<T>(string slug, object body, string? version, CancellationToken ct);
}
