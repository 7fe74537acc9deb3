/*
 * Keeps one WebSocket connection to a signaling endpoint alive in a background loop, parses each
 * received JSON message and raises it to subscribers, and sends enveloped messages under a lock
 * and a rate limit. Start launches RunAsync once. RunAsync connects with a fresh bearer token,
 * publishes the open socket in _socket for SendAsync, reads until the socket closes, then retries
 * after a growing jittered delay. The shared _stop token ends every wait, and DisposeAsync cancels
 * it before closing the socket and awaiting the loop.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Collaboration.P2p;

/// <summary>
/// Signaling over a WebSocket: the connection is kept up with a jittered
/// backoff, outgoing messages are rate-limited, and TURN credentials are
/// cached until shortly before they expire.
/// </summary>
public sealed class WebSocketSignaling : ISignalingChannel, IAsyncDisposable
{
    /// <summary>
    /// Outgoing envelopes longer than this throw before anything is sent; incoming data that
    /// overruns the read buffer throws WebSocketException, which RunAsync treats as a dropped
    /// connection.
    /// </summary>
    public const int MaxMessageBytes = 32 * 1024;

    private readonly Uri _endpoint;
    private readonly Func<CancellationToken, Task<string>> _accessToken;
    private readonly Func<CancellationToken, Task<TurnCredentials?>> _turn;
    private readonly string _siteGate;
    private ClientWebSocket? _socket;
    private TurnCredentials? _cachedTurn;
    private Task? _loop;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Send times for the rate limit; SendAsync keeps at most 25, allowing at most 25 sends in any
    /// one-second window.
    /// </summary>
    private readonly Queue<DateTime> _sent = new();

    public WebSocketSignaling(Uri endpoint, Func<CancellationToken, Task<string>> accessToken,
        Func<CancellationToken, Task<TurnCredentials?>> turn, string siteGate = "")
    { _endpoint = endpoint; _accessToken = accessToken; _turn = turn; _siteGate = siteGate; }

    public event Action<SignalMessage>? MessageReceived;
    public event Action<bool, string?>? ConnectionChanged;
    public bool IsConnected => _socket?.State == WebSocketState.Open;

    /// <summary>
    /// The ??= makes repeated calls reuse the running loop instead of opening a second connection.
    /// </summary>
    public void Start() => _loop ??= Task.Run(RunAsync);

    private async Task RunAsync()
    {
        var attempt = 0;
        while (!_stop.IsCancellationRequested)
        {
            var socket = new ClientWebSocket();
            try
            {
                // The token is fetched anew for every connection attempt, so a reconnect uses a
                // current one.
                socket.Options.SetRequestHeader("Authorization", "Bearer " + await _accessToken(_stop.Token));
                if (_siteGate.Length > 0) socket.Options.SetRequestHeader("Cookie", "gas_gate=" + _siteGate);
                socket.Options.AddSubProtocol("audio-v1");
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                await socket.ConnectAsync(_endpoint, _stop.Token);
                // Published only after the connect succeeds, so SendAsync never writes to a socket
                // that is still connecting; the finally clears it before disposal.
                _socket = socket;
                // Resetting here makes the backoff after a connection that was once up start again
                // from one second.
                attempt = 0;
                ConnectionChanged?.Invoke(true, null);
                await ReadAsync(socket);
                ConnectionChanged?.Invoke(false, socket.CloseStatusDescription);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is WebSocketException or IOException or HttpRequestException or InvalidOperationException or OperationCanceledException)
            { ConnectionChanged?.Invoke(false, ex.Message); }
            finally { _socket = null; socket.Dispose(); }

            // Backoff: attempt 1 gives 1 000 ms, attempt 3 gives 4 000 ms, attempt 6 gives 32 000
            // ms, capped to 30 000. Capping the shift at 5 keeps it small.
            attempt++;
            var delay = Math.Min(30_000, 1_000 * (1 << Math.Min(attempt - 1, 5)));
            // Jitter: the wait lies between half the delay and the whole delay, e.g. 500–1 000 ms
            // on the first retry.
            try { await Task.Delay(delay / 2 + Random.Shared.Next(delay / 2 + 1), _stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReadAsync(ClientWebSocket socket)
    {
        var buffer = new byte[MaxMessageBytes + 1];
        while (socket.State == WebSocketState.Open && !_stop.IsCancellationRequested)
        {
            var length = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                // Checked before each receive, so a message that keeps arriving after the buffer
                // is full ends the connection instead of growing it.
                if (length >= buffer.Length) throw new WebSocketException("Signaling message too large.");
                result = await socket.ReceiveAsync(buffer.AsMemory(length), _stop.Token);
                // A close frame ends the read; RunAsync then reports the disconnect with the close
                // description.
                if (result.MessageType == WebSocketMessageType.Close) return;
                length += result.Count;
            } while (!result.EndOfMessage);
            // Messages that fail to parse are dropped without a sign; handlers run on the read
            // loop before the next message is read.
            if (Parse(buffer.AsSpan(0, length)) is { } message) MessageReceived?.Invoke(message);
        }
    }

    internal static SignalMessage? Parse(ReadOnlySpan<byte> json)
    {
        JsonObject? o;
        try { o = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
        // Any numeric version is accepted; only its kind is checked.
        if (o?["version"] is not { } version || version.GetValueKind() != JsonValueKind.Number)
            return null;
        if (o == null || o["type"] is not JsonValue typeNode || !typeNode.TryGetValue<string>(out var type))
            return null;
        if (type == "peers")
        {
            // Non-strings, empty ids and ids over 128 chars are dropped, then the first 64 kept:
            // ["a", 5, "", "b"] gives ["a", "b"].
            var peers = o["payload"] as JsonArray ?? [];
            var peerIds = peers.Select(p => (p as JsonValue)?.TryGetValue<string>(out var v) == true ? v : null)
                .OfType<string>().Where(s => s is { Length: > 0 and <= 128 }).Take(64).ToList();
            return new SignalMessage(type, null, null, null, peerIds);
        }
        // An invalid from or role becomes null rather than rejecting the message.
        string? peerId(string key) => o[key] is JsonValue value && value.TryGetValue<string>(out var s) && s is { Length: > 0 and <= 128 } ? s : null;
        return new SignalMessage(type, peerId("from"), peerId("role"), o["payload"]?.DeepClone(), null);
    }

    public async Task SendAsync(string type, string? to, JsonObject payload, CancellationToken ct)
    {
        var envelope = new JsonObject { ["version"] = 1, ["type"] = type, ["to"] = to, ["payload"] = payload };
        var bytes = Encoding.UTF8.GetBytes(envelope.ToJsonString());
        if (bytes.Length > MaxMessageBytes) throw new InvalidOperationException("Signaling message too large.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        await _sendLock.WaitAsync(linked.Token);
        try
        {
            // With 25 sends recorded and the oldest under a second old, this waits until it turns
            // one second old; e.g. 25 sends between t=0 and t=0.5 hold the 26th until t=1.0.
            while (_sent.Count >= 25 && DateTime.UtcNow - _sent.Peek() < TimeSpan.FromSeconds(1))
                await Task.Delay(TimeSpan.FromSeconds(1) - (DateTime.UtcNow - _sent.Peek()), linked.Token);
            while (_sent.Count >= 25) _sent.Dequeue();
            var wait = 0;
            // The lock stays held during this wait of about ten seconds at most, so other sends
            // queue behind it.
            while (_socket?.State != WebSocketState.Open)
            {
                if (wait++ > 100) throw new InvalidOperationException("Signaling is not connected.");
                await Task.Delay(100, linked.Token);
            }
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, linked.Token);
            _sent.Enqueue(DateTime.UtcNow);
        }
        finally { _sendLock.Release(); }
    }

    public async Task<TurnCredentials?> TurnCredentialsAsync(CancellationToken ct)
    {
        // Refreshes two minutes before expiry; a CollabServerException returns null and leaves the
        // earlier cache in place.
        if (_cachedTurn is { } cached && cached.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(2))
            return cached;
        try { return _cachedTurn = await _turn(ct); }
        catch (CollabServerException) { return null; }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops reconnects and ends pending reads, delays and sends.
        _stop.Cancel();
        if (_socket is { State: WebSocketState.Open } socket)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        }
        // The loop is awaited before the lock and token source are disposed, so it never touches
        // them afterwards.
        if (_loop != null)
        {
            try { await _loop; }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException) { }
        }
        _sendLock.Dispose();
        _stop.Dispose();
    }
}
