// Stand-in for the WebView2 runtime's private channel to its browser: one Chrome DevTools protocol (CDP)
// WebSocket to Chromium, with its own reader and writer threads so no thread-pool thread ever blocks.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

internal sealed class CdpConnection : IDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly BlockingCollection<byte[]> _outbox = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private int _nextId, _closed;

    // method, sessionId (null for the browser), params; raised on the reader thread.
    public event Action<string, string?, JsonElement>? EventReceived;

    public static async Task<CdpConnection> ConnectAsync(Uri uri)
    {
        var connection = new CdpConnection();
        await connection._socket.ConnectAsync(uri, CancellationToken.None).ConfigureAwait(false);
        StartThread(connection.ReadLoop, "cdp-read");
        StartThread(connection.WriteLoop, "cdp-write");
        return connection;
    }

    internal static void StartThread(ThreadStart body, string name) =>
        new Thread(body) { IsBackground = true, Name = name }.Start();

    public Task<JsonElement> SendAsync(string method, object parameters, string? sessionId = null) =>
        SendAsync(method, JsonSerializer.Serialize(parameters), sessionId);

    // parametersJson is inserted as it is; it must be a JSON object.
    public Task<JsonElement> SendAsync(string method, string parametersJson = "{}", string? sessionId = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = reply;
        var text = "{\"id\":" + id + ",\"method\":" + JsonSerializer.Serialize(method) +
            (sessionId is null ? "" : ",\"sessionId\":" + JsonSerializer.Serialize(sessionId)) +
            ",\"params\":" + parametersJson + "}";
        try { _outbox.Add(Encoding.UTF8.GetBytes(text)); }
        catch (InvalidOperationException) { }
        if (Volatile.Read(ref _closed) != 0 && _pending.TryRemove(id, out _)) reply.TrySetException(Closed());
        return reply.Task;
    }

    private void ReadLoop()
    {
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var read = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None)
                    .GetAwaiter().GetResult();
                if (read.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, read.Count);
                if (!read.EndOfMessage) continue;
                Dispatch(message.ToArray());
                message.SetLength(0);
            }
        }
        catch (Exception) { }
        Dispose();
    }

    private void Dispatch(byte[] data)
    {
        try
        {
            var root = JsonDocument.Parse(data).RootElement;
            if (root.TryGetProperty("id", out var id))
            {
                if (!_pending.TryRemove(id.GetInt32(), out var reply)) return;
                if (root.TryGetProperty("error", out var error))
                    reply.TrySetException(new COMException(error.GetProperty("message").GetString(), unchecked((int)0x80004005)));
                else reply.TrySetResult(root.GetProperty("result"));
            }
            else if (root.TryGetProperty("method", out var method))
            {
                EventReceived?.Invoke(method.GetString()!,
                    root.TryGetProperty("sessionId", out var session) ? session.GetString() : null,
                    root.TryGetProperty("params", out var parameters) ? parameters : default);
            }
        }
        catch (Exception) { }
    }

    private void WriteLoop()
    {
        try
        {
            foreach (var bytes in _outbox.GetConsumingEnumerable())
                _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)
                    .GetAwaiter().GetResult();
        }
        catch (Exception) { Dispose(); }
    }

    private static Exception Closed() => new InvalidOperationException("The browser connection is closed.");

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _outbox.CompleteAdding();
        foreach (var id in _pending.Keys)
            if (_pending.TryRemove(id, out var reply)) reply.TrySetException(Closed());
        _socket.Abort();
        _socket.Dispose();
    }
}
