/*
 * Every call goes through SendAsync, which builds the request from a PlatformRoute, writes any
 * body as JSON, adds the token as bearer, and either returns the response or throws the exception
 * ApiErrors.FromResponse picks. On success the caller owns the response, so each public method
 * disposes it with using, and the typed ones read their JSON from it first.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace VelbeTec.Sdk.Client;

/// <summary>One leaderboard row.</summary>
public sealed record ScoreEntry(
    [property: JsonPropertyName("player_id")] string PlayerId,
    [property: JsonPropertyName("score")] long Score,
    [property: JsonPropertyName("rank")] int Rank);

/// <summary><see cref="IPlatformClient" /> over HTTP, with the function's token as bearer.</summary>
public sealed class HttpPlatformClient : IPlatformClient
{
    private readonly HttpClient _http;
    private readonly string? _token;

    public HttpPlatformClient(string apiUrl, string? token, HttpMessageHandler? handler = null)
    {
        // With a caller's handler, disposeHandler false leaves that handler to its owner; it can
        // be shared across clients.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = new Uri(apiUrl.TrimEnd('/') + "/");
        _token = token;
    }

    /// <summary>The wire name of a log level.</summary>
    public static string WireLevel(LogLevel level) => level switch
    {
        LogLevel.Trace => "trace",
        LogLevel.Debug => "debug",
        LogLevel.Information => "info",
        LogLevel.Warning => "warn",
        LogLevel.Error => "error",
        LogLevel.Critical => "critical",
        _ => "none"
    };

    public async Task SubmitScoreAsync(string playerId, long score, object? metadata, CancellationToken ct)
    {
        // A blank player id throws here, before any request is sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(playerId);
        // Only success matters here; a failure status has already thrown inside SendAsync.
        using var resp = await SendAsync(PlatformRoutes.ScoresSubmit(),
            new { player_id = playerId, score, metadata }, ct);
    }

    public async Task<IReadOnlyList<ScoreEntry>> GetLeaderboardAsync(int top, string? forPlayer, CancellationToken ct)
    {
        var route = PlatformRoutes.Leaderboard(top);
        if (!string.IsNullOrEmpty(forPlayer))
            route = route.WithQuery("player=" + Uri.EscapeDataString(forPlayer));
        using var resp = await SendAsync(route, null, ct);
        // A literal JSON null body reads as null and is answered with an empty list.
        return await resp.Content.ReadFromJsonAsync<ScoreEntry[]>(ct) ?? [];
    }

    public async Task LogAsync(string message, LogLevel level, object? data, CancellationToken ct)
    {
        using var resp = await SendAsync(PlatformRoutes.Logs(), new { message, level = WireLevel(level), data }, ct);
    }

    public async Task<T> CallFunctionAsync<T>(string slug, object body, string? version, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(slug);
        var route = PlatformRoutes.FunctionCall(slug);
        if (!string.IsNullOrEmpty(version))
            route = route.WithQuery("version=" + Uri.EscapeDataString(version));
        using var resp = await SendAsync(route, body, ct);
        // A JSON null body yields default(T) through the null-forgiving operator rather than an
        // exception.
        return (await resp.Content.ReadFromJsonAsync<T>(ct))!;
    }

    private async Task<HttpResponseMessage> SendAsync(PlatformRoute route, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(route.Method, route.Path);
        // Serializing by the runtime type keeps every property of an anonymous object; a null body
        // sends no content at all.
        if (body is not null)
            req.Content = JsonContent.Create(body, body.GetType());
        // A blank or missing token sends the request without an Authorization header.
        if (!string.IsNullOrWhiteSpace(_token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        var resp = await _http.SendAsync(req, ct);
        if (resp.IsSuccessStatusCode)
            return resp;
        // The failure body is read into the exception before the response is disposed by the using
        // block.
        using (resp)
            throw ApiErrors.FromResponse(resp.StatusCode, route.Path, await resp.Content.ReadAsStringAsync(ct));
    }
}
