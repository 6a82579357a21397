using System.Text.Json;

namespace VelbeTec.Sdk.Hosting;

/// <summary>A function's code: <see cref="PlatformHost.RunAsync{T}" /> creates it once and hands it every invocation.</summary>
public abstract class PlatformApp
{
    /// <summary>The configure callback: runs once, after Platform is initialized and before dispatch begins.</summary>
    public virtual void Configure()
    {
    }

    /// <summary>Handles one invocation: its JSON input in, the object answered as JSON out.</summary>
    public abstract Task<object?> HandleAsync(JsonElement input, CancellationToken ct);
}
