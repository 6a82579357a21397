/*
 * Runs the real host against a fake platform. CountingApp reads row r1, adds one to its Power and
 * returns the caller and callback token. Fake is static because RunAsync is given only the app's
 * type, so this field is how the app reaches the fake. The test starts the host on a free loopback
 * port and sends two concurrent invocations and one failing invocation. It then cancels and awaits
 * the host, and checks the answers, the failure detail, one PATCH per invocation carrying that
 * invocation's token, and that Platform ends uninitialized.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using VelbeTec.Sdk.Client;
using VelbeTec.Sdk.Hosting;

namespace VelbeTec.Sdk.Tests;

/// <summary>Reads row r1, counts its Power up and answers who called; the edit is left to the host's flush.</summary>
public sealed class CountingApp : PlatformApp
{
    public static FakePlatform Fake = null!;

    /// <summary>
    /// Passing false keeps the shared fake handler alive when this client is disposed. The trailing
    /// slash on the base address makes relative routes resolve under /api/, which FakePlatform
    /// strips off again.
    /// </summary>
    public override void Configure() =>
        Platform.__SetDataTransportForTesting(new HttpClient(Fake, false) { BaseAddress = new Uri(FakePlatform.ApiUrl + "/") }, "fn-token");

    public override async Task<object?> HandleAsync(JsonElement input, CancellationToken ct)
    {
        // The test expects a 500 whose problem detail is this message.
        if (input.TryGetProperty("fail", out _))
            throw new InvalidOperationException("asked to fail");
        var row = await Platform.Table<HeroCard>().GetAsync("r1", ct);
        // Power goes from 1 to 2 only in memory. The test expects the host to send it afterwards
        // as a PATCH with body {"Power":2}.
        row.Fields.Power++;
        // With no caller header, the answer has no caller member at all, as the second assertion
        // shows.
        return new { caller = Platform.Caller.PlayerId, token = InvocationCallbackToken.Current };
    }
}

public sealed class HostTests
{
    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read and then released for the host or
        // peer to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task Host_serves_each_invocation_with_its_own_caller_and_token_then_flushes_its_edits()
    {
        // Reads get row r1 with Power 1, and any other route, such as the flush PATCH, gets the id
        // echoed back.
        var fake = CountingApp.Fake = new FakePlatform
        {
            Answer = (route, _) => route.StartsWith("GET")
                ? (HttpStatusCode.OK, """{"id":"r1","Name":"Ada","Power":1}""")
                : (HttpStatusCode.OK, """{"id":"r1"}""")
        };
        var listen = $"http://127.0.0.1:{FreePort()}/";
        Environment.SetEnvironmentVariable("PLATFORM_API_URL", FakePlatform.ApiUrl);
        Environment.SetEnvironmentVariable("PLATFORM_LISTEN_URL", listen);
        using var stop = new CancellationTokenSource();
        var host = PlatformHost.RunAsync<CountingApp>(stop.Token);
        using var http = new HttpClient { BaseAddress = new Uri(listen) };

        async Task<(HttpStatusCode, JsonElement)> Invoke(string body, string token, string? caller)
        {
            // The host may not be listening yet, so a refused connection is retried every 100 ms.
            // After 50 retries the exception propagates.
            for (var attempt = 0;; attempt++)
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, "") { Content = new StringContent(body) };
                    request.Headers.Add(PlatformHost.CallbackTokenHeader, token);
                    if (caller is not null) request.Headers.Add(PlatformHost.CallerHeader, caller);
                    using var response = await http.SendAsync(request);
                    // Clone gives an element that no longer depends on the parsed document.
                    return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone());
                }
                catch (HttpRequestException) when (attempt < 50)
                {
                    await Task.Delay(100);
                }
        }

        // These two run concurrently to show that the caller and token stay with their own
        // invocation.
        var answers = await Task.WhenAll(Invoke("{}", "cb-1", "p1"), Invoke("{}", "cb-2", null));
        var (failed, problem) = await Invoke("""{"fail":true}""", "cb-3", "p3");
        // Awaiting the host after cancelling lets it finish its flushes before the PATCHes are
        // counted.
        stop.Cancel();
        await host;

        Assert.Equal("""{"caller":"p1","token":"cb-1"}""", answers[0].Item2.GetRawText());
        Assert.Equal("""{"token":"cb-2"}""", answers[1].Item2.GetRawText());
        Assert.Equal((HttpStatusCode.InternalServerError, "asked to fail"), (failed, problem.GetProperty("detail").GetString()));
        var flushed = fake.To("PATCH v1/data/records/hero_card/r1").ToList();
        // The order is sorted because the two invocations can flush in either order.
        Assert.Equal(["cb-1", "cb-2"], flushed.Select(s => s.Bearer).Order());
        Assert.All(flushed, s => Assert.Equal("""{"Power":2}""", s.Body));
        Assert.False(Platform.IsInitialized);
    }
}
