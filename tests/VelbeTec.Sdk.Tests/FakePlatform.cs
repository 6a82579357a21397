using System.Net;
using System.Text;
using VelbeTec.Sdk.Client;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelbeTec.Sdk.Tests;

/// <summary>One request the fake platform saw: "METHOD path" relative to the API base, its body, bearer and acting player.</summary>
public sealed record Seen(string Route, string Body, string? Bearer, string? ActingPlayer);

/// <summary>Answers as the platform would, from each test's own answer function; Platform is bound to it with the test seam.</summary>
public sealed class FakePlatform : HttpMessageHandler
{
    public const string ApiUrl = "http://platform.test/api";
    public readonly List<Seen> Requests = [];
    public string Tables = """{"tables":[]}""";
    public Func<string, string, (HttpStatusCode, string)> Answer = (_, _) => (HttpStatusCode.NotFound, "");

    public static FakePlatform Bind()
    {
        Platform.Reset();
        var fake = new FakePlatform();
        Platform.__InitializeWithTransportForTesting(new HttpPlatformClient(ApiUrl, "fn-token", fake),
            new Deployment(ApiUrl), fake, "fn-token");
        return fake;
    }

    public IEnumerable<Seen> To(string route) => Requests.Where(r => r.Route == route);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        var path = request.RequestUri!.PathAndQuery;
        // Only a relative route keeps the API's own path in front of it.
        var route = $"{request.Method} {(path.StartsWith("/api/") ? path["/api/".Length..] : path)}";
        lock (Requests)
            Requests.Add(new Seen(route, body, request.Headers.Authorization?.Parameter,
                request.Headers.TryGetValues("X-Acting-Player", out var acting) ? acting.Single() : null));
        var (status, text) = route == "GET v1/data/tables" ? (HttpStatusCode.OK, Tables) : Answer(route, body);
        return new HttpResponseMessage(status) { Content = new StringContent(text, Encoding.UTF8, "application/json") };
    }
}
