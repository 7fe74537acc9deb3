using System.Collections.Concurrent;
using System.Net;

namespace AlsaFen.Core.Collaboration.P2p;

/// <summary>One UDP socket shared by STUN and TURN. The 96-bit transaction id
/// tells the answers apart, which is what lets a single socket serve both.</summary>
public sealed class StunTransactions
{
    /// <summary>Delivers an outgoing datagram. The host owns the socket.
    /// Callers compute the bytes once and repeat them on every retransmit,
    /// so this must not mutate the array.</summary>
    private readonly Action<byte[], IPEndPoint> _send;
    /// <summary>
    /// Keyed by the hex form of the transaction id, because byte arrays compare by reference and
    /// could not be matched as dictionary keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<(StunMessage, byte[])>> _open = new();

    public StunTransactions(Action<byte[], IPEndPoint> send) => this._send = send;

    /// <summary>Send and wait, retransmitting on a doubling timeout. The
    /// caller's <paramref name="packet"/> is transmitted unchanged on every
    /// attempt — build it once, not per retry.</summary>
    public async Task<(StunMessage Message, byte[] Raw)> RequestAsync(
        StunMessage request, byte[] packet, IPEndPoint server, CancellationToken ct)
    {
        var key = Convert.ToHexString(request.TransactionId);
        // Continuations run asynchronously so that Dispatch, called from the receive path, never
        // runs the waiter's code inline on the socket's thread.
        var completion = new TaskCompletionSource<(StunMessage, byte[])>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the first send, so an answer that arrives quickly still finds its
        // waiter.
        _open[key] = completion;
        try
        {
            var delay = 250;
            // Six attempts with delays of 250, 500, 1000, 1600, 1600 and 1600 ms, which gives up
            // after about 6.5 seconds.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                _send(packet, server);
                // Both a timeout and cancellation end the delay; cancellation is told apart on the
                // next line by checking the token.
                if (await Task.WhenAny(completion.Task, Task.Delay(delay, ct)) == completion.Task)
                    return await completion.Task;
                ct.ThrowIfCancellationRequested();
                // The doubling is capped at 1600 ms, so later retries stay spaced evenly.
                delay = Math.Min(delay * 2, 1600);
            }
            throw new TimeoutException($"No answer from {server}.");
        }
        finally { _open.TryRemove(key, out _); }
    }

    /// <summary>Routes an answer to its waiter. False for anything unmatched
    /// — an unmatched "Response" may have been forged, so it goes nowhere.</summary>
    public bool Dispatch(StunMessage message, byte[] raw)
    {
        // The entry is removed on the first match, so a duplicate answer to a retransmit is
        // reported as unmatched.
        if (!_open.TryRemove(Convert.ToHexString(message.TransactionId), out var completion)) return false;
        completion.TrySetResult((message, raw));
        return true;
    }

    /// <summary>Binding request: the public address as the provider sees it.</summary>
    public async Task<IPEndPoint> BindingAsync(IPEndPoint server, CancellationToken ct)
    {
        var request = new StunMessage { Type = StunMessage.BindingRequest };
        var (answer, _) = await RequestAsync(request, request.Encode(), server, ct);
        if (answer.Type != StunMessage.BindingSuccess)
            throw new IOException("STUN binding failed.");
        // The XOR form is tried first and the plain mapped address is the fallback.
        return answer.GetAddress(StunMessage.XorMappedAddress)
            ?? answer.GetAddress(StunMessage.MappedAddress)
            ?? throw new IOException("STUN answer has no address.");
    }
}

/// <summary>A TURN allocation over one shared socket: authenticate once, keep
/// the relay alive with refreshes, permit peers by address, and wrap or
/// unwrap their traffic in indications.</summary>
public sealed class TurnAllocation
{
    /// <summary>Everything TURN does rides the one shared socket.</summary>
    private readonly StunTransactions _transactions;
    private readonly string _username;
    private readonly string _password;
    private string _realm = "";
    private string _nonce = "";
    private byte[] _key = Array.Empty<byte>();
    private readonly HashSet<IPAddress> _permitted = new();
    private readonly object _lock = new();

    /// <summary>The address peers send to.</summary>
    public IPEndPoint Relayed { get; private set; } = new(IPAddress.Any, 0);

    private TurnAllocation(StunTransactions transactions, IPEndPoint server, string username, string password)
    {
        _transactions = transactions;
        Server = server;
        _username = username;
        _password = password;
    }

    public IPEndPoint Server { get; }
    public IPEndPoint? Mapped { get; private set; }
    public DateTime RefreshedAt { get; private set; }

    /// <summary>Allocates over the shared socket.</summary>
    public static async Task<TurnAllocation> AllocateAsync(
        StunTransactions transactions, IPEndPoint server,
        string username, string password, CancellationToken ct)
    {
        var allocation = new TurnAllocation(transactions, server, username, password);
        // The first request is always answered with a 401 challenge; it
        // exists only to hand over the realm and nonce.
        var probe = new StunMessage { Type = StunMessage.AllocateRequest }
            .Add(StunMessage.RequestedTransport, [17, 0, 0, 0]);
        // An actual success here would mean the relay never asked for credentials, so it is
        // refused rather than used.
        var (challenge, _) = await transactions.RequestAsync(probe, probe.Encode(), server, ct);
        if (challenge.Type == StunMessage.AllocateSuccess)
            throw new IOException("The TURN server allocated without authentication.");
        allocation.TakeChallenge(challenge);

        var answer = await allocation.AuthenticatedAsync(
            () => new StunMessage { Type = StunMessage.AllocateRequest }
                .Add(StunMessage.RequestedTransport, [17, 0, 0, 0])
                .Add(StunMessage.Lifetime, StunMessage.Lifetime32(600)),
            StunMessage.AllocateSuccess, ct);
        allocation.Relayed = answer.GetAddress(StunMessage.XorRelayedAddress)
            ?? throw new IOException("TURN answer has no relayed address.");
        allocation.Mapped = answer.GetAddress(StunMessage.XorMappedAddress);
        allocation.RefreshedAt = DateTime.UtcNow;
        return allocation;
    }

    private void TakeChallenge(StunMessage challenge)
    {
        // Only 401 (unauthorized) and 438 (stale nonce) carry a usable challenge; any other answer
        // ends the handshake.
        if (challenge.Error?.Code is not (401 or 438))
            throw new IOException(
                $"TURN refused: {challenge.Error?.Reason ?? "unexpected answer"}.");
        // A 438 may omit the realm, so the earlier realm is kept in that case.
        _realm = challenge.GetString(StunMessage.Realm) ?? _realm;
        _nonce = challenge.GetString(StunMessage.Nonce)
            ?? throw new IOException("TURN challenge without nonce.");
        // The key depends on the realm, so it is rebuilt on every challenge.
        _key = StunMessage.LongTermKey(_username, _realm, _password);
    }

    /// <summary>Sends a request with long-term integrity, answering a nonce
    /// gone stale with one fresh nonce.</summary>
    private async Task<StunMessage> AuthenticatedAsync(
        Func<StunMessage> build, ushort success, CancellationToken ct)
    {
        // Two attempts: the first with the current nonce and one more after a 438 hands over a
        // fresh nonce.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The request is rebuilt on each attempt because the nonce may have changed, and the
            // packet is signed with the current key.
            var request = build()
                .AddString(StunMessage.Username, _username)
                .AddString(StunMessage.Realm, _realm)
                .AddString(StunMessage.Nonce, _nonce);
            var (answer, raw) = await _transactions.RequestAsync(request, request.Encode(_key), Server, ct);
            if (answer.Type == success)
            {
                // Only success answers are checked for integrity; error answers are inspected
                // unverified just to read the nonce.
                if (!StunMessage.VerifyIntegrity(raw, _key))
                    throw new IOException("TURN answer failed integrity check.");
                return answer;
            }
            if (answer.Error?.Code == 438) { TakeChallenge(answer); continue; }
            throw new IOException($"TURN error {answer.Error?.Code}: {answer.Error?.Reason}.");
        }
        throw new IOException("TURN nonce kept expiring.");
    }

    /// <summary>Permit peer addresses. An allocation accepts data from nobody
    /// until its address is permitted, so this is what opens the relay path.</summary>
    public async Task PermitAsync(IEnumerable<IPAddress> peers, CancellationToken ct)
    {
        List<IPAddress> missing;
        lock (_lock)
            missing = peers.Select(p => p.IsIPv4MappedToIPv6 ? p.MapToIPv4() : p)
                .Where(p => p.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && !_permitted.Contains(p)).Distinct().ToList();
        // With nothing new there is no request to send.
        if (missing.Count == 0) return;
        await AuthenticatedAsync(() =>
        {
            var permission = new StunMessage { Type = StunMessage.CreatePermissionRequest };
            foreach (var peer in missing)
                permission.AddAddress(StunMessage.XorPeerAddress, new IPEndPoint(peer, 0));
            return permission;
        }, StunMessage.CreatePermissionSuccess, ct);
        // Addresses are recorded only after the server confirmed, so a failed request leaves them
        // to be retried.
        lock (_lock) foreach (var peer in missing) _permitted.Add(peer);
    }

    /// <summary>Refresh the allocation and renew its permissions.</summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        await AuthenticatedAsync(() => new StunMessage { Type = StunMessage.RefreshRequest }
            .Add(StunMessage.Lifetime, StunMessage.Lifetime32(600)),
            StunMessage.RefreshSuccess, ct);
        List<IPAddress> permitted;
        // The set is cleared so that PermitAsync, which skips addresses already known, sends every
        // peer again and renews them all.
        lock (_lock) { permitted = [.. _permitted]; _permitted.Clear(); }
        await PermitAsync(permitted, ct);
        // The timestamp is taken only after both the refresh and the permission renewal succeed.
        RefreshedAt = DateTime.UtcNow;
    }

    /// <summary>Release the allocation. Best effort.</summary>
    public async Task ReleaseAsync(CancellationToken ct)
    {
        try
        {
            // A refresh with a lifetime of zero deletes the allocation.
            await AuthenticatedAsync(() => new StunMessage { Type = StunMessage.RefreshRequest }
                .Add(StunMessage.Lifetime, StunMessage.Lifetime32(0)),
                StunMessage.RefreshSuccess, ct);
        }
        // A release that cannot be confirmed is not an error worth failing
        // the whole client over.
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException) { }
    }

    /// <summary>A Send indication carrying opaque data to a peer.</summary>
    public byte[] SendIndication(IPEndPoint peer, byte[] data) =>
        new StunMessage { Type = StunMessage.SendIndication }
            .AddAddress(StunMessage.XorPeerAddress, peer)
            .Add(StunMessage.Data, data).Encode(null, false);

    /// <summary>Unwraps a Data indication, or null if the message is not one.</summary>
    public static (IPEndPoint Peer, byte[] Data)? ReadDataIndication(StunMessage message) =>
        message.Type == StunMessage.DataIndication
            && message.GetAddress(StunMessage.XorPeerAddress) is { } peer
            && message.Get(StunMessage.Data) is { } data
        ? (peer, data) : null;
}
