namespace VelbeTec.Sdk.Rpc;

/// <summary>Names the deployment function a typed request or command is sent to (ADR-117).</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class FunctionNameAttribute(string slug, string? version = null) : Attribute
{
    public string Slug { get; } = slug;

    /// <summary>The pinned version line, or null for the current one.</summary>
    public string? Version { get; } = version;
}

/// <summary>A typed function request answered with <typeparamref name="TResponse" />.</summary>
public interface IFunctionRequest<TResponse> where TResponse : class;

/// <summary>A typed function call whose answer carries nothing.</summary>
public interface IFunctionCommand;
