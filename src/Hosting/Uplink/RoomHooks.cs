using System.Text.Json;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>Creates rooms on a platform-pushed create_room / launch_and_reserve (ADR-204).</summary>
internal interface IRoomCreator
{
    bool Holds(string roomName);

    Task<RoomCreateOutcome> CreateAsync(string roomName, JsonElement? attributes, RoomLaunch? launch,
        CancellationToken ct);
}

/// <summary>A room creator that can launch a game-server process.</summary>
internal interface IProcessLaunchingRoomCreator : IRoomCreator;

/// <summary>Carries out the platform's room commands (ADR-201).</summary>
internal interface IRoomOperator
{
    bool RemoveParticipant(string roomName, string playerId);

    bool CloseRoom(string roomName);
}

/// <summary>A creator's answer to a pushed create.</summary>
internal sealed record RoomCreateOutcome(bool Ok, string? Reason, string? Detail)
{
    public static RoomCreateOutcome Refused(string reason, string? detail) => new(false, reason, detail);
}

/// <summary>The game-process launch a launch_and_reserve push bundles with the create.</summary>
internal sealed record RoomLaunch(JsonElement Spec);

/// <summary>Cloud (process-management) capabilities reported on the uplink handshake.</summary>
internal static class CloudCapability
{
    public const string LaunchProcess = "launch_process";
}
