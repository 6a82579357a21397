using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Matchmaking;

/// <summary>
/// Represents a room reservation acquired after successful quick play.
/// </summary>
public sealed record ReservationResult(
    [property: JsonPropertyName("room_name")] string RoomName,
    [property: JsonPropertyName("reservation_token")] string ReservationToken,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("connect")] RoomConnect? Connect = null,
    [property: JsonPropertyName("region")] string? Region = null,
    [property: JsonPropertyName("attributes")] object? Attributes = null,
    [property: JsonPropertyName("expires_in")] int? ExpiresIn = null)
{
    /// <summary>
    /// Local monotonic timestamp captured when this result was created.
    /// Used by <see cref="IsExpired"/> together with <see cref="ExpiresIn"/>.
    /// </summary>
    private long ReceivedAtMonotonicTicks { get; init; } = Environment.TickCount64;

    /// <summary>
    /// Returns <c>true</c> when the reservation has expired.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When the server populates <see cref="ExpiresIn"/>, compares
    /// <c>Environment.TickCount64</c> against the monotonic timestamp
    /// captured at <see cref="ReceivedAtMonotonicTicks"/>, which is immune to
    /// host wall-clock jumps. Without <see cref="ExpiresIn"/> the reservation
    /// is reported as not expired.
    /// </para>
    /// <para>
    /// The optional <paramref name="simulatedNowMonotonicTicksForTesting"/>
    /// parameter pins a deterministic clock. Production callers should leave
    /// it unset.
    /// </para>
    /// </remarks>
    public bool IsExpired(long? simulatedNowMonotonicTicksForTesting = null)
    {
        if (ExpiresIn is not int relativeSeconds)
        {
            // ExpiresAt is never consulted here, so a missing ExpiresIn means never expired.
            return false;
        }

        // A simulated value must be in the same TickCount64 millisecond scale as the captured
        // timestamp.
        long now = simulatedNowMonotonicTicksForTesting ?? Environment.TickCount64;
        // TickCount64 counts milliseconds, so seconds are scaled with a long multiply that cannot
        // overflow int. With ExpiresIn 30, the reservation is expired once 30000 ms have elapsed
        // since this record was built; exactly 30000 already counts, and zero or negative values
        // expire immediately.
        return (now - ReceivedAtMonotonicTicks) >= relativeSeconds * 1000L;
    }
}
