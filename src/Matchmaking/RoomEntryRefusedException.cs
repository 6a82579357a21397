namespace VelbeTec.Sdk.Matchmaking;

/// <summary>
/// Thrown when a room join completes with a typed <c>room_entry_refused</c>
/// failure.
/// </summary>
public sealed class RoomEntryRefusedException : Exception
{
    /// <summary>A refusal carrying the server's machine code.</summary>
    public RoomEntryRefusedException(string errorCode, string? message = null)
        : base(message ?? $"Room entry refused: {errorCode}") => ErrorCode = errorCode;

    /// <summary>
    /// Machine identifier from the server.
    /// </summary>
    public string ErrorCode { get; }
}
