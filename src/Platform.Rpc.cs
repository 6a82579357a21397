using System.Collections.Concurrent;
using System.Reflection;
using VelbeTec.Sdk.Rpc;

namespace VelbeTec.Sdk;

public static partial class Platform
{
    // ---------------------------------------------------------- typed function invocation (ADR-117)

    private static readonly ConcurrentDictionary<Type, (string Slug, string? Version)> _functionNameCache = new();

    /// <summary>
    ///     Invoke a typed deployment function (ADR-117): resolves the <see cref="FunctionNameAttribute" />
    ///     off the request type and calls that function. <paramref name="version" /> pins a different
    ///     version; without it the attribute's version (or the current one) is used (ADR-074).
    /// </summary>
    public static Task<TResponse> CallAsync<TResponse>(IFunctionRequest<TResponse> request, string? version = null,
        CancellationToken ct = default) where TResponse : class
    {
        ArgumentNullException.ThrowIfNull(request);
        // Resolved per runtime type, not per TResponse, and cached after the first lookup.
        var (slug, attributeVersion) = ResolveFunctionName(request.GetType());
        // A pinned-line request CLASS routes to its own line (ADR-136); explicit version still wins.
        return CallFunction<TResponse>(slug, request, version ?? attributeVersion, ct);
    }

    /// <summary>
    ///     Fire a typed deployment function (ADR-117) and discard its response: <see cref="IFunctionCommand" />
    ///     is the contract for a function whose output carries nothing. The call still awaits the function's
    ///     answer, so it costs the same as <see cref="CallAsync{TResponse}" />.
    /// </summary>
    public static async Task FireAsync(IFunctionCommand command, string? version = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        var (slug, attributeVersion) = ResolveFunctionName(command.GetType());
        // The response is read as object and discarded once the function has answered.
        await CallFunction<object>(slug, command, version ?? attributeVersion, ct);
    }

    private static (string Slug, string? Version) ResolveFunctionName(Type type) =>
        _functionNameCache.GetOrAdd(type, t =>
        {
            // A missing attribute throws inside the factory, so nothing is cached and every later
            // call throws again.
            var attr = t.GetCustomAttribute<FunctionNameAttribute>() ??
                       throw new InvalidOperationException(
                           $"{t.FullName} has no [FunctionName] attribute — typed function calls require one to resolve the target slug.");
            return (attr.Slug, attr.Version);
        });
}
