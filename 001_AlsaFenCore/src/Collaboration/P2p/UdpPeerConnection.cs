/*
 * Runs one UDP association with a single remote peer. It binds an ephemeral IPv4 socket and
 * collects host candidates, plus optional STUN and TURN candidates. Once SetRemote supplies the
 * peer's connection id, key and candidates, it builds a PeerCrypto and probes each remote endpoint
 * directly and, when a TURN allocation exists, through the relay. A ProbeAck whose nonce matches a
 * probe sent on the same path selects that path, and a direct path can replace a relayed one but
 * not the reverse. Two background tasks started in the constructor drive everything: ReceiveLoop
 * routes datagrams, and a 10 ms TimerLoop handles probes, keepalives, retransmissions, TURN
 * refreshes and timeouts. Shared state is guarded by _gate, and events are raised only after the
 * lock is released.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace AlsaFen.Core.Collaboration.P2p;

/// <summary>One browser's UDP association: STUN checks, direct or TURN paths, encryption and reliability.</summary>
public sealed class UdpPeerConnection : IDisposable
{
    private readonly Socket _socket;
    private readonly ECDiffieHellman _ecdh;
    private readonly StunTransactions _transactions;
    private readonly P2pOptions _options;
    private readonly string _sessionId;
    private readonly string _localUser;
    private readonly string _remoteUser;
    private readonly bool _offerer;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly CancellationTokenSource _stop = new();
    private readonly List<P2pCandidate> _local = [];
    private readonly List<P2pCandidate> _remote = [];
    /// <summary>
    /// Maps each outstanding probe nonce to the path it was sent on; an acknowledgement counts only
    /// if it returns on that same path.
    /// </summary>
    private readonly Dictionary<ulong, PeerPath> _probes = [];
    private readonly object _gate = new();
    /// <summary>
    /// Stays null until SetRemote; while it is null nothing is sealed, and Tick only checks the
    /// connect timeout.
    /// </summary>
    private PeerCrypto? _crypto;
    private ReliableChannel? _reliable;
    /// <summary>
    /// Filled by the reliable channel while OnSecure holds _gate, then copied and cleared so
    /// MessageReceived can be raised outside the lock.
    /// </summary>
    private readonly List<byte[]> _received = [];
    private TurnAllocation? _turn;
    /// <summary>
    /// The path every sealed packet uses; null means no path has been confirmed yet.
    /// </summary>
    private PeerPath? _selected;
    private long _selectedAt;
    private long _probeStart;
    /// <summary>
    /// Half of long.MinValue keeps now minus this value from overflowing, and makes it larger than
    /// any ProbeInterval, so the first eligible Tick probes at once.
    /// </summary>
    private long _lastProbe = long.MinValue / 2;
    private long _lastSent;
    private long _lastReceived;
    private bool _closed;
    private const byte Probe = 1;
    private const byte ProbeAck = 2;
    private const byte DataType = 3;
    private const byte AckType = 4;
    private const byte KeepaliveType = 5;
    private const byte CloseType = 6;
    private const byte SecureTag = 86;
    /// <summary>
    /// Candidates beyond this count are dropped silently in AddRemoteCandidate.
    /// </summary>
    private const int MaxRemoteCandidates = 16;
    /// <summary>
    /// Tick disconnects once the reliable channel's OldestRetries exceeds this value.
    /// </summary>
    private const int MaxRetries = 15;
    private const int ReceiveBufferSize = 65536;
    /// <summary>
    /// Per-packet estimate used by QueuedBytes to count in-flight data.
    /// </summary>
    private const int InFlightPacketSize = 1100;
    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    public UdpPeerConnection(string sessionId, string localUser, string remoteUser, bool offerer, P2pOptions options)
    {
        _sessionId = sessionId;
        _localUser = localUser;
        _remoteUser = remoteUser;
        _offerer = offerer;
        _options = options;
        ConnectionId = RandomNumberGenerator.GetBytes(8);
        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        PublicKey = _ecdh.ExportSubjectPublicKeyInfo();
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        if (OperatingSystem.IsWindows())
        {
            _socket.IOControl(SioUdpConnReset, new byte[4], null);
        }
        // Port 0 lets the system choose the port, and every host candidate advertises that same
        // port.
        _socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        // STUN and TURN traffic goes out on this same socket, so a server-reflexive address maps
        // the port that peer traffic uses.
        _transactions = new StunTransactions(SendTo);
        var port = ((IPEndPoint)_socket.LocalEndPoint!).Port;
        if (!options.RelayOnly)
        {
            foreach (var address in HostAddresses(options.AllowLoopback))
            {
                _local.Add(new P2pCandidate("host", new IPEndPoint(address, port)));
            }
        }
        // Both loops start at once, so the connect timeout in Tick is measured from construction
        // until SetRemote is called.
        _ = Task.Run(ReceiveLoop);
        _ = Task.Run(TimerLoop);
    }

    public byte[] ConnectionId { get; }
    public string ConnectionHex => Convert.ToHexStringLower(ConnectionId);
    public byte[] PublicKey { get; }
    public string RemoteUser => _remoteUser;
    public bool IsOfferer => _offerer;
    public int LocalPort => ((IPEndPoint)_socket.LocalEndPoint!).Port;
    public CollabLinkState State { get; private set; }
    public string? VerificationCode => _crypto?.VerificationCode;
    /// <summary>
    /// The reliable channel is touched by the receive and timer tasks, hence the lock even for a
    /// read.
    /// </summary>
    public long Retransmissions { get { lock (_gate) { return _reliable?.Retransmissions ?? 0; } } }
    /// <summary>
    /// Returns a snapshot copy taken under the lock.
    /// </summary>
    public IReadOnlyList<P2pCandidate> LocalCandidates { get { lock (_gate) { return [.. _local]; } } }

    /// <summary>Server-reflexive and relay candidates gathered after construction.</summary>
    public event Action<P2pCandidate>? CandidateGathered;
    public event Action<CollabLinkState>? StateChanged;
    public event Action<byte[]>? MessageReceived;

    /// <summary>
    /// Keeps up IPv4 unicast addresses, skips 169.254.x.x link-local ones and duplicates, and keeps
    /// whatever was found if enumeration throws NetworkInformationException.
    /// </summary>
    private static IEnumerable<IPAddress> HostAddresses(bool loopback)
    {
        var result = new List<IPAddress>();
        try
        {
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (network.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var unicast in network.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var bytes = address.GetAddressBytes();
                    if (bytes[0] == 169 && bytes[1] == 254) continue;
                    if (IPAddress.IsLoopback(address) && !loopback) continue;
                    if (!result.Contains(address)) result.Add(address);
                }
            }
        }
        catch (NetworkInformationException) { }
        if (loopback && !result.Any(IPAddress.IsLoopback))
        {
            result.Add(IPAddress.Loopback);
        }
        // OrderBy is stable, so loopback sorts last; with nine non-loopback addresses plus
        // loopback, loopback is the one Take(8) cuts off.
        return result.OrderBy(a => IPAddress.IsLoopback(a) ? 1 : 0).Take(8);
    }

    private long Now => _clock.ElapsedMilliseconds;

    /// <summary>
    /// A failed STUN binding only leaves out the srflx candidate, but exceptions from the TURN
    /// allocation reach the caller.
    /// </summary>
    public async Task GatherAsync(IPEndPoint? stun, (IPEndPoint Server, string Username, string Password)? turn, CancellationToken ct)
    {
        if (stun is not null)
        {
            try
            {
                var srflx = await _transactions.BindingAsync(stun, ct);
                AddLocal(new P2pCandidate("srflx", srflx));
            }
            catch (Exception exception) when (exception is TimeoutException or OperationCanceledException or SocketException) { }
        }
        if (turn is { } credentials)
        {
            _turn = await TurnAllocation.AllocateAsync(_transactions, credentials.Server, credentials.Username, credentials.Password, ct);
            AddLocal(new P2pCandidate("relay", _turn.Relayed));
            IPAddress[] addresses;
            lock (_gate)
            {
                // Candidates that arrived before the allocation existed got no permission in
                // AddRemoteCandidate, so their addresses are permitted here.
                addresses = _remote.Select(c => c.Endpoint.Address).ToArray();
            }
            if (addresses.Length > 0)
            {
                await _turn.PermitAsync(addresses, ct);
            }
        }
    }

    /// <summary>
    /// A duplicate endpoint is ignored and raises no CandidateGathered event.
    /// </summary>
    private void AddLocal(P2pCandidate candidate)
    {
        lock (_gate)
        {
            if (_local.Any(c => c.Endpoint.Equals(candidate.Endpoint))) return;
            _local.Add(candidate);
        }
        CandidateGathered?.Invoke(candidate);
    }

    public void SetRemote(byte[] remoteConnection, byte[] remoteKey, IEnumerable<P2pCandidate> candidates)
    {
        if (remoteConnection.Length != 8)
        {
            throw new CollabProtocolException("invalid_offer", "Invalid connection id.");
        }
        // Both sides pass session, offerer user, answerer user, offerer id, answerer id, offerer
        // key and answerer key in the same order, so the two PeerCrypto instances receive
        // identical inputs.
        var crypto = _offerer
            ? new PeerCrypto(_ecdh, remoteKey, true, _sessionId, _localUser, _remoteUser, ConnectionId, remoteConnection, PublicKey, remoteKey)
            : new PeerCrypto(_ecdh, remoteKey, false, _sessionId, _remoteUser, _localUser, remoteConnection, ConnectionId, remoteKey, PublicKey);
        lock (_gate)
        {
            // Only the first call takes effect; a later call disposes its own PeerCrypto and also
            // skips its candidates.
            if (_crypto is not null) { crypto.Dispose(); return; }
            _crypto = crypto;
            _reliable = new ReliableChannel(SendSecure, () => Now);
            // This handler runs while OnSecure holds _gate, so it only buffers the message.
            _reliable.MessageReceived += message => _received.Add(message);
            // Starts the window in which probing must confirm a path before ConnectTimeout fails
            // the link.
            _probeStart = Now;
        }
        foreach (var candidate in candidates)
        {
            AddRemoteCandidate(candidate);
        }
    }

    public void AddRemoteCandidate(P2pCandidate candidate)
    {
        TurnAllocation? turn;
        lock (_gate)
        {
            if (_remote.Count >= MaxRemoteCandidates || _remote.Any(c => c.Endpoint.Equals(candidate.Endpoint)))
            {
                return;
            }
            _remote.Add(candidate);
            turn = _turn;
            // Resetting the probe time makes the next Tick probe every candidate at once,
            // including this new one.
            _lastProbe = long.MinValue / 2;
        }
        if (turn is not null)
        {
            // The permission request runs in the background, and its errors are swallowed by
            // PermitQuietly.
            _ = PermitQuietly(turn, candidate.Endpoint.Address);
        }
    }

    private async Task PermitQuietly(TurnAllocation turn, IPAddress address)
    {
        try
        {
            await turn.PermitAsync([address], _stop.Token);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException or SocketException) { }
    }

    public bool Send(byte[] message)
    {
        lock (_gate)
        {
            // Returns false when the connection is closed, before SetRemote, without a selected
            // path, outside a connected state, or when the reliable channel rejects the message.
            return !_closed && _reliable is not null && _selected is not null && CollabLinkStates.IsConnected(State) && _reliable.Enqueue(message);
        }
    }

    public long QueuedBytes
    {
        get
        {
            lock (_gate)
            {
                // For example, 2000 queued bytes with 3 packets in flight reports 2000 + 3 × 1100
                // = 5300.
                return (_reliable?.QueuedBytes ?? 0) + (_reliable?.InFlight ?? 0) * InFlightPacketSize;
            }
        }
    }

    /// <summary>
    /// Called with _gate held, from Tick, Close or the reliable channel; packets are dropped
    /// silently until both crypto and a selected path exist.
    /// </summary>
    private void SendSecure(byte type, byte[] plaintext)
    {
        if (_crypto is null || _selected is not { } path)
        {
            return;
        }
        var packet = _crypto.Seal(type, plaintext);
        SendPath(packet, path);
        // Recording the send time means keepalives go out only when nothing else has been sent.
        _lastSent = Now;
    }

    private void SendPath(byte[] packet, PeerPath path)
    {
        // A relayed packet is wrapped in a TURN send indication addressed to the server; without
        // an allocation it is dropped.
        if (path.Relay)
        {
            if (_turn is { } turn)
            {
                SendTo(turn.SendIndication(path.Endpoint, packet), turn.Server);
            }
            return;
        }
        SendTo(packet, path.Endpoint);
    }

    private void SendTo(byte[] packet, IPEndPoint endpoint)
    {
        // Send failures are swallowed, so lost datagrams are left to probing and the reliable
        // channel.
        try { _socket.SendTo(packet, endpoint); }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException) { }
    }

    private void SendProbe(PeerPath path)
    {
        var nonceBytes = RandomNumberGenerator.GetBytes(8);
        var nonce = BinaryPrimitives.ReadUInt64BigEndian(nonceBytes);
        // Clearing the whole map when it exceeds 512 entries means acknowledgements for probes
        // outstanding at that moment no longer match.
        if (_probes.Count > 512)
        {
            _probes.Clear();
        }
        _probes[nonce] = path;
        var payload = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(payload, nonce);
        SendPath(_crypto!.Seal(Probe, payload), path);
    }

    private async Task ReceiveLoop()
    {
        var buffer = new byte[ReceiveBufferSize];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!_stop.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, _stop.Token);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            try
            {
                // The buffer is reused for every receive, so the datagram is copied before it is
                // handled.
                OnDatagram(buffer.AsSpan(0, result.ReceivedBytes).ToArray(), (IPEndPoint)result.RemoteEndPoint);
            }
            catch (CollabProtocolException)
            {
                // A protocol error marks the link Failed, but the loop keeps receiving.
                SetState(CollabLinkState.Failed);
            }
        }
    }

    private void OnDatagram(byte[] data, IPEndPoint from)
    {
        if (StunMessage.IsStun(data))
        {
            if (StunMessage.Decode(data) is not { } message)
            {
                return;
            }
            // Only a data indication from the allocation's own server is unwrapped; its peer
            // endpoint becomes a relay path.
            if (_turn is { } turn && from.Address.Equals(turn.Server.Address) && from.Port == turn.Server.Port &&
                TurnAllocation.ReadDataIndication(message) is { } indication)
            {
                OnSecure(indication.Item2, new PeerPath(true, indication.Item1));
                return;
            }
            _transactions.Dispatch(message, data);
            return;
        }
        // A non-STUN datagram is treated as sealed only if its first byte equals SecureTag;
        // anything else is ignored.
        if (data.Length > 0 && data[0] == SecureTag)
        {
            OnSecure(data, new PeerPath(false, from));
        }
    }

    private void OnSecure(byte[] packet, PeerPath path)
    {
        List<byte[]> messages;
        CollabLinkState? change = null;
        lock (_gate)
        {
            if (_closed || _crypto is null || _reliable is null)
            {
                return;
            }
            var plaintext = _crypto.Open(packet, out var type);
            // Packets that fail to open are dropped and do not refresh _lastReceived.
            if (plaintext is null)
            {
                return;
            }
            // Any packet that opens counts as activity, including keepalives, which have no case
            // below.
            _lastReceived = Now;
            switch (type)
            {
                case Probe:
                    if (plaintext.Length == 8)
                    {
                        // In relay-only mode, a probe that arrived directly is answered through
                        // the relay, or ignored when no allocation exists.
                        if (_options.RelayOnly && !path.Relay)
                        {
                            if (_turn is null) break;
                            path = new PeerPath(true, path.Endpoint);
                        }
                        SendPath(_crypto.Seal(ProbeAck, plaintext), path);
                        // Probing back along the path a probe came from lets this side confirm it,
                        // both when nothing is selected and when a direct path could replace a
                        // relayed one.
                        if (_selected is null || (_selected.Value.Relay && !path.Relay))
                        {
                            SendProbe(path);
                        }
                    }
                    break;
                case ProbeAck:
                    // The nonce must be outstanding and the path must equal the one it was sent
                    // on, so an acknowledgement returning by another route is ignored.
                    if (plaintext.Length == 8 && _probes.Remove(BinaryPrimitives.ReadUInt64BigEndian(plaintext), out var matched) && matched == path)
                    {
                        change = Select(path);
                    }
                    break;
                case DataType:
                    if (_options.RelayOnly && !path.Relay)
                    {
                        path = new PeerPath(true, path.Endpoint);
                    }
                    // The first data packet can select a path, so a side whose own probes never
                    // came back still connects.
                    if (_selected is null)
                    {
                        change = Select(path);
                    }
                    else if (!path.Relay && !_selected.Value.Relay)
                    {
                        // A direct packet from a different endpoint moves the direct selection
                        // there without any state change.
                        if (!path.Endpoint.Equals(_selected.Value.Endpoint))
                        {
                            _selected = path;
                        }
                    }
                    _reliable.OnData(plaintext);
                    break;
                case AckType:
                    _reliable.OnAck(plaintext);
                    break;
                case CloseType:
                    _closed = true;
                    change = CollabLinkState.Disconnected;
                    break;
            }
            // Messages delivered by OnData are drained on every packet, whatever its type.
            messages = [.. _received];
            _received.Clear();
        }
        if (change is not null)
        {
            SetState(change.Value);
        }
        foreach (var message in messages)
        {
            MessageReceived?.Invoke(message);
        }
    }

    /// <summary>
    /// Keeps an existing direct path, and keeps an existing relay when the new path is also
    /// relayed; only a relay-to-direct change or a first selection returns a new state.
    /// </summary>
    private CollabLinkState? Select(PeerPath path)
    {
        if (_selected is { } existing && (!existing.Relay || path.Relay))
        {
            return null;
        }
        _selected = path;
        _selectedAt = Now;
        // Refreshing the receive time stops a stale value from triggering the idle timeout right
        // after selection.
        _lastReceived = Now;
        return path.Relay ? CollabLinkState.TurnRelay : CollabLinkState.DirectP2p;
    }

    private void SetState(CollabLinkState state)
    {
        lock (_gate)
        {
            // Failed is final, Disconnected can only move to Failed, and a repeated state raises
            // no event.
            if (State == state || State == CollabLinkState.Failed || (State == CollabLinkState.Disconnected && state != CollabLinkState.Failed))
            {
                return;
            }
            State = state;
        }
        StateChanged?.Invoke(state);
    }

    private async Task TimerLoop()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token))
            {
                Tick();
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Tick()
    {
        CollabLinkState? failure = null;
        TurnAllocation? refresh = null;
        lock (_gate)
        {
            if (_closed)
            {
                return;
            }
            var now = Now;
            if (_crypto is null || _reliable is null)
            {
                if (now >= _options.ConnectTimeout.TotalMilliseconds) failure = CollabLinkState.Failed;
            }
            else
            {
                // Probing continues while no path exists within ConnectTimeout, or while a relay
                // is selected within RelayGrace, to look for a direct upgrade.
                var direct = _selected is null && now - _probeStart < _options.ConnectTimeout.TotalMilliseconds;
                var upgrade = _selected?.Relay == true && now - _selectedAt < _options.RelayGrace.TotalMilliseconds;
                if (direct || upgrade)
                {
                    if (now - _lastProbe >= _options.ProbeInterval.TotalMilliseconds)
                    {
                        _lastProbe = now;
                        foreach (var remote in _remote)
                        {
                            // In relay-only mode only relay probes go out, and relay probes need
                            // an allocation.
                            if (!_options.RelayOnly)
                            {
                                SendProbe(new PeerPath(false, remote.Endpoint));
                            }
                            if (_turn is not null)
                            {
                                SendProbe(new PeerPath(true, remote.Endpoint));
                            }
                        }
                    }
                }
                if (_selected is null)
                {
                    // Without a selected path, failure is measured from _probeStart rather than
                    // from construction.
                    if (now - _probeStart >= _options.ConnectTimeout.TotalMilliseconds) failure = CollabLinkState.Failed;
                }
                else
                {
                    _reliable.Tick();
                    if (now - _lastSent >= _options.Keepalive.TotalMilliseconds)
                    {
                        SendSecure(KeepaliveType, []);
                    }
                    // Silence longer than IdleTimeout, or a packet retried more than MaxRetries
                    // times, ends the link as Disconnected rather than Failed.
                    if (now - _lastReceived > _options.IdleTimeout.TotalMilliseconds || _reliable.OldestRetries > MaxRetries)
                    {
                        failure = CollabLinkState.Disconnected;
                    }
                }
                // The allocation is refreshed once more than four minutes have passed since its
                // last refresh, and the refresh runs outside the lock.
                if (_turn is { } turn && DateTime.UtcNow - turn.RefreshedAt > TimeSpan.FromMinutes(4))
                {
                    refresh = turn;
                }
            }
        }
        if (refresh is not null) _ = RefreshQuietly(refresh);
        if (failure is not null) SetState(failure.Value);
    }

    private async Task RefreshQuietly(TurnAllocation turn)
    {
        try { await turn.RefreshAsync(_stop.Token); }
        catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException or SocketException) { }
    }

    public void Close()
    {
        TurnAllocation? turn;
        lock (_gate)
        {
            // Returns early only when both the close flag is set and the loops are already
            // stopped, so a link closed by the peer still gets shut down here.
            if (_closed && _stop.IsCancellationRequested)
            {
                return;
            }
            // The close notice goes out only once, and only when there is a path to send it on; a
            // close received from the peer sends no reply.
            if (!_closed && _crypto is not null && _selected is not null)
            {
                SendSecure(CloseType, []);
            }
            _closed = true;
            turn = _turn;
        }
        if (turn is not null)
        {
            // The socket stays open until the TURN release finishes, because the release uses that
            // socket.
            _ = turn.ReleaseAsync(CancellationToken.None).ContinueWith(_ => Shutdown(), TaskScheduler.Default);
        }
        else
        {
            Shutdown();
        }
        SetState(CollabLinkState.Disconnected);
    }

    private void Shutdown()
    {
        _stop.Cancel();
        _socket.Dispose();
    }

    /// <summary>
    /// Close runs first so that any close notice is sealed before the crypto state is disposed.
    /// </summary>
    public void Dispose()
    {
        Close();
        _crypto?.Dispose();
        _ecdh.Dispose();
    }

    /// <summary>
    /// Equality compares both the relay flag and the endpoint, so a relayed path and a direct path
    /// to the same endpoint are different paths.
    /// </summary>
    private readonly record struct PeerPath(bool Relay, IPEndPoint Endpoint);
}
