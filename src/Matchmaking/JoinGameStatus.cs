/*
 * Lists the three statuses a game join reports: Matched, NotFound, Bot.
 */
#pragma warning disable CS1591

namespace VelbeTec.Sdk.Matchmaking;

public enum JoinGameStatus
{
    Matched,
    NotFound,
    Bot,
}
