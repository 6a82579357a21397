namespace VelbeTec.Sdk;

/// <summary>The deployment a function runs in; <see cref="ApiUrl" /> is the platform API's base address.</summary>
public sealed record Deployment(string ApiUrl);

/// <summary>Who originated the current invocation.</summary>
public interface ICallerContext
{
    /// <summary>The calling player's id; null when no player is behind the invocation.</summary>
    string? PlayerId { get; }
}

/// <summary>The caller of one invocation.</summary>
public sealed record CallerContext(string? PlayerId) : ICallerContext
{
    public static CallerContext Anonymous { get; } = new((string?)null);
}
