using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace VelbeTec.Sdk.Tests;

/// <summary>The platform's side of the uplink in the tests: accepts the SDK's WebSocket, hands over its frames and sends frames back.</summary>
public sealed class UplinkPeer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Channel<JsonObject> _frames = Channel.CreateUnbounded<JsonObject>();
    private WebSocket? _socket;
    private HttpListenerContext? _context;

    public UplinkPeer()
    {
        var port = HostTests.FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Url = new Uri($"ws://127.0.0.1:{port}/");
        _ = AcceptAsync();
    }

    public Uri Url { get; }

    /// <summary>The next frame of the given type; frames of other types are skipped.</summary>
    public async Task<JsonObject> Next(string type)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
            if (await _frames.Reader.ReadAsync(timeout.Token) is var frame && (string?)frame["type"] == type)
                return frame;
    }

    public Task Send(object frame) =>
        _socket!.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, default);

    /// <summary>An answer to the request frame, with the given members.</summary>
    public Task Answer(JsonObject request, object body)
    {
        var answer = JsonSerializer.SerializeToNode(body)!.AsObject();
        answer["type"] = "answer";
        answer["request_id"] = (string?)request["request_id"];
        return Send(answer);
    }

    /// <summary>Drops the connection without a close handshake.</summary>
    public void Drop() => _context!.Response.Abort();

    public void Dispose() => _listener.Close();

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            var context = _context = await _listener.GetContextAsync();
            _socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            _ = ReadAsync(_socket);
        }
    }

    private async Task ReadAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var read = await socket.ReceiveAsync(buffer, default);
                if (read.MessageType == WebSocketMessageType.Close) return;
                _frames.Writer.TryWrite(JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, read.Count))!.AsObject());
            }
        }
        catch (Exception)
        {
            // The socket was dropped.
        }
    }
}
