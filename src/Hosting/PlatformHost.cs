using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using VelbeTec.Sdk.Client;
using VelbeTec.Sdk.Hosting.Uplink;

namespace VelbeTec.Sdk.Hosting;

/// <summary>
/// The start of a function: initializes <see cref="Platform" /> from the environment, runs the app's configure
/// callback, then serves invocations over HTTP until cancelled or asked to stop.
/// </summary>
public static class PlatformHost
{
    /// <summary>The invocation's callback token, as the platform sends it.</summary>
    public const string CallbackTokenHeader = "X-Callback-Token";

    /// <summary>The calling player's id, as the platform sends it; absent for an anonymous invocation.</summary>
    public const string CallerHeader = "X-Caller-Player";

    /// <summary>
    /// Settings: PLATFORM_API_URL (required), PLATFORM_FUNCTION_TOKEN, PLATFORM_LISTEN_URL (where invocations
    /// arrive, http://127.0.0.1:8080/ by default) and PLATFORM_UPLINK_URL (optional: the runtime-data uplink).
    /// </summary>
    public static async Task RunAsync<T>(CancellationToken ct = default) where T : PlatformApp, new()
    {
        var apiUrl = Setting("PLATFORM_API_URL") ??
                     throw new InvalidOperationException("PLATFORM_API_URL is not set: it names the platform API.");
        var listenUrl = (Setting("PLATFORM_LISTEN_URL") ?? "http://127.0.0.1:8080/").TrimEnd('/') + "/";
        var uplinkUrl = Setting("PLATFORM_UPLINK_URL");
        var token = Setting("PLATFORM_FUNCTION_TOKEN");

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };
        Console.CancelKeyPress += onCancel;
        using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c =>
        {
            c.Cancel = true;
            stop.Cancel();
        });
        WebSocketUplink? uplink = null;
        try
        {
            Platform.Initialize(new HttpPlatformClient(apiUrl, token), new Deployment(apiUrl));
            if (uplinkUrl is not null)
            {
                uplink = await WebSocketUplink.ConnectAsync(new Uri(uplinkUrl), token, stop.Token);
                Platform.SetUplink(uplink);
            }

            var app = new T();
            app.Configure();
            using var listener = new HttpListener();
            listener.Prefixes.Add(listenUrl);
            listener.Start();
            using var stopListening = stop.Token.Register(listener.Stop);
            Console.WriteLine($"Serving invocations on {listenUrl}");
            while (!stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (stop.IsCancellationRequested)
                {
                    break;
                }

                // Each invocation runs in its own async flow, so its caller, callback token and data
                // scope are its own.
                _ = Task.Run(() => ServeAsync(app, context, stop.Token));
            }
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
            foreach (var roomHost in Platform.RoomHosts)
                try
                {
                    roomHost.Dispose();
                }
                catch
                {
                    // One failing host must not keep the others running.
                }

            uplink?.Dispose();
            Platform.Reset();
        }
    }

    private static string? Setting(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value.Trim() : null;

    private static async Task ServeAsync(PlatformApp app, HttpListenerContext context, CancellationToken ct)
    {
        var request = context.Request;
        Platform.SetInvocationCallbackToken(request.Headers[CallbackTokenHeader]!);
        Platform.SetInvocationCaller(request.Headers[CallerHeader] is { Length: > 0 } playerId
            ? new CallerContext(playerId)
            : CallerContext.Anonymous);
        Platform.BeginInvocationScope();
        int status;
        object? answer;
        try
        {
            using var reader = new StreamReader(request.InputStream);
            var text = await reader.ReadToEndAsync(ct);
            using var input = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "null" : text);
            answer = await app.HandleAsync(input.RootElement.Clone(), ct);
            await Platform.SaveAllAsync(ct);
            status = 200;
        }
        catch (Exception ex)
        {
            status = 500;
            answer = new
            {
                title = "The invocation failed", status, detail = ex.Message,
                code = (ex as ApiException)?.Code ?? "invocation_failed"
            };
        }

        try
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json" : "application/problem+json";
            await JsonSerializer.SerializeAsync(context.Response.OutputStream, answer, Platform.DataJson, ct);
            context.Response.Close();
        }
        catch
        {
            // The caller went away; nothing is left to answer.
        }
    }
}
