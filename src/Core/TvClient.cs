/*
 * Keeps one WebSocket session to a chosen TV alive in the background and passes each complete JSON
 * object it receives to subscribers, along with the time it arrived. Connect stops any earlier
 * session and starts a loop that dials, sends a hello carrying this PC's identity and media
 * details, and then reads until the link drops. After a drop it waits and dials again, until
 * Disconnect cancels the token. The current socket field is shared by that loop and by senders,
 * and a semaphore lets only one send run at a time.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PC2TV.Core;

/// <summary>
/// WebSocket client to the TV. Connects to <c>ws://tv:port/</c>, sends hello,
/// receives JSON messages, and auto-reconnects while alive.
/// </summary>
public sealed class TvClient : IDisposable
{
    /// <summary>
    /// Holds the open socket only while a session is live; the run loop sets it after connecting
    /// and clears it on exit, and Disconnect clears it too.
    /// </summary>
    private ClientWebSocket? socket;
    /// <summary>
    /// Cancels the run loop of the current session; each Connect gets a fresh source.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// A ClientWebSocket allows only one send at a time, so concurrent SendAsync calls queue here.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);

    public TvDevice? Device { get; private set; }

    /// <summary>Messages arrive in the order the TV sent them and carry
    /// their receipt time.</summary>
    public event Action<JsonObject, long>? Message;
    public event Action<bool>? ConnectionChanged;

    public bool IsConnected => socket?.State == WebSocketState.Open;

    public void Connect(TvDevice device)
    {
        // Stops the previous loop first, so two loops never race over the socket field.
        Disconnect();
        Device = device;
        cts = new CancellationTokenSource();
        // Fire-and-forget: the loop runs until the token is cancelled, and its own try blocks
        // absorb every failure.
        _ = RunAsync(device, cts.Token);
    }

    public void Disconnect()
    {
        cts?.Cancel();
        cts = null;
        var s = socket;
        socket = null;
        try { s?.Abort(); } catch { }  // Abort, not close: closing from here while a receive is in
        Device = null;                  // flight throws close-while-receive, and a socket may drop
    }                                    // without a graceful close

    public void Send(JsonObject message) => _ = SendAsync(message);

    public async Task SendAsync(JsonObject message)
    {
        // Reads the socket once, so a concurrent Disconnect nulling the field cannot change it
        // mid-send; messages sent while disconnected are silently dropped.
        var s = socket;
        if (s is null || s.State != WebSocketState.Open) return;

        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await sendLock.WaitAsync();
        try
        {
            await s.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch
        {
            // the receive loop notices the dead socket and schedules a reconnect
        }
        finally
        {
            sendLock.Release();
        }
    }

    private async Task RunAsync(TvDevice device, CancellationToken ct)
    {
        var uri = new Uri($"ws://{device.Address}:{device.Port}/");
        // Each pass uses a new ClientWebSocket, because a closed or aborted one cannot be
        // reconnected.
        while (!ct.IsCancellationRequested)
        {
            using var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
            var connected = false;
            try
            {
                using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The 5-second limit applies only to the handshake, and it is linked to ct, so
                    // Disconnect also aborts a pending connect.
                    connectTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                    await ws.ConnectAsync(uri, connectTimeout.Token);
                }
                socket = ws;
                connected = true;

                // Hello is awaited before ConnectionChanged(true) fires, so anything a listener
                // sends in response reaches the TV after the hello.
                await SendAsync(new JsonObject
                {
                    ["type"] = "hello",
                    ["v"] = Protocol.Version,
                    ["pcName"] = Environment.MachineName,
                    ["pcId"] = PcIdentity.Id,
                    ["token"] = PcIdentity.TokenFor(device.Id),
                    ["media"] = new JsonObject
                    {
                        ["port"] = PcIdentity.MediaPort,
                        ["key"] = PcIdentity.MediaKey
                    }
                });
                ConnectionChanged?.Invoke(true);

                await ReceiveLoop(ws, ct);
            }
            catch
            {
                // swallow; reconnect below
            }
            finally
            {
                // Clears the field only if it still points at this socket, so an old loop ending
                // late cannot wipe out the socket of a newer session.
                if (ReferenceEquals(socket, ws)) socket = null;
                ws.Dispose();
                // ConnectionChanged(false) fires only after a true was raised, so failed connect
                // attempts stay silent.
                if (connected)
                {
                    ConnectionChanged?.Invoke(false);
                }
            }

            // Fixed delay, no backoff.
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2.5), ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends the loop; otherwise it dials again after 2.5
                // seconds.
                break;
            }
        }
    }

    private async Task ReceiveLoop(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // A 150 KB message arrives in at least three reads of up to 64 KB, which accumulate in
            // the stream, and the stamp kept is that of the final read.
            var result = await ws.ReceiveAsync(buffer, ct);
            // Stamp on arrival, before parsing delays it.
            var receivedAt = Protocol.NowMs;
            if (result.MessageType == WebSocketMessageType.Close) break;

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;

            // GetBuffer can be longer than the data, so Length bounds the decode; SetLength(0)
            // reuses the stream for the next message.
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);

            try
            {
                // Valid JSON that is not an object, such as an array, is dropped as well.
                if (JsonNode.Parse(text) is JsonObject json)
                    Message?.Invoke(json, receivedAt);
            }
            catch
            {
                // ignore malformed JSON
            }
        }
    }

    public void Dispose() => Disconnect();
}
