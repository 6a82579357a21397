namespace VelbeTec.Sdk.Matchmaking;

/// <summary>
/// Result of matchmaking `/play` plus optional retry delay.
/// </summary>
public sealed record MatchResult(
    string Status,
    ReservationResult? Reservation,
    int? RetryAfterMs = null)
{
    /// <summary>
    /// Returns <c>true</c> when the status is <c>matched</c>.
    /// </summary>
    public bool IsMatched => Status == "matched";
}

/// <summary>
/// Result of a direct room join.
/// </summary>
public sealed record JoinGameResult(
    JoinGameStatus Status,
    ReservationResult? Reservation);
