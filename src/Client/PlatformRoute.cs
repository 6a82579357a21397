namespace VelbeTec.Sdk.Client;

/// <summary>
/// One platform API route: a method and a path RELATIVE to the deployment's API base address (no
/// leading '/', which would drop the base address's own path).
/// </summary>
public sealed record PlatformRoute(HttpMethod Method, string Path)
{
    /// <summary>The same route with a query appended after '?', or after '&amp;' when one is there.</summary>
    public PlatformRoute WithQuery(string query) =>
        this with { Path = Path + (Path.Contains('?') ? "&" : "?") + query };

    /// <summary>"METHOD path", as messages print it.</summary>
    public override string ToString() => $"{Method} {Path}";
}
