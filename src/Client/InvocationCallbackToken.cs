namespace VelbeTec.Sdk.Client;

/// <summary>The current invocation's callback token; flows with the invocation's async work.</summary>
internal static class InvocationCallbackToken
{
    private static readonly AsyncLocal<string?> _current = new();

    public static string? Current
    {
        get => _current.Value;
        set => _current.Value = value;
    }
}
