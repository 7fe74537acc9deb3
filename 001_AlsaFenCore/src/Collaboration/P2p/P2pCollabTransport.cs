/*
 * Keeps one encrypted UDP peer link per remote user in a collaboration session, and uses the
 * signaling channel only to exchange connection descriptions and candidates. Non-owners start
 * offers when peers appear, while the owner only answers offers. After either side applies the
 * remote description, TURN credentials are fetched and candidates are gathered against the first
 * usable STUN and UDP TURN servers. Link state events are acted on only for the link currently
 * tracked for that user. A non-owner retries its link to the owner with jittered exponential
 * backoff while the owner stays present, and Dispose cancels pending work and closes every link.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;


namespace AlsaFen.Core.Collaboration.P2p;

/// <summary>
/// <see cref="ICollabTransport"/> that carries the frames over an encrypted
/// peer-to-peer UDP link. The signaling channel carries only the
/// offer/answer/ICE exchange and the TURN credentials request.
/// </summary>
public sealed class P2pCollabTransport : ICollabTransport, IDisposable
{
    /// <summary>
    /// Written as "p" in every offer, answer and ice payload; ReadDescription rejects any
    /// description whose "p" differs from this value.
    /// </summary>
    public const string PayloadProtocol = "vibedaw-p2p/1";

    private readonly ISignalingChannel _signaling;
    private readonly P2pOptions _options;
    private readonly string _sessionId;
    private readonly string _localRole;
    private readonly string _displayName;
    private readonly string _appVersion;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    /// <summary>
    /// Holds at most one link per remote user; it is read and written only under _lock, and a
    /// replaced link is disposed.
    /// </summary>
    private readonly Dictionary<string, UdpPeerConnection> _links = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled from the role carried by each signaling message and seeded with the local user; it is
    /// a concurrent map, so it is read without _lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _roles = new(StringComparer.Ordinal);
    /// <summary>
    /// Users the signaling channel reports as present; RetryAsync stops reconnecting once a user is
    /// removed from this set.
    /// </summary>
    private readonly HashSet<string> _present = new(StringComparer.Ordinal);
    /// <summary>
    /// Consecutive retry count per user, used as the backoff exponent; it is cleared once that
    /// user's link reaches a connected state.
    /// </summary>
    private readonly Dictionary<string, int> _attempts = new(StringComparer.Ordinal);
    /// <summary>
    /// Set under _lock in Dispose; OnSignal reads it without the lock only as an early exit.
    /// </summary>
    private bool _disposed;

    public P2pCollabTransport(string sessionId, string localUserId, string localRole, ISignalingChannel signaling, P2pOptions? options = null, string displayName = "", string appVersion = "")
    {
        _sessionId = sessionId;
        LocalUserId = localUserId;
        _localRole = localRole;
        _signaling = signaling;
        _options = options ?? new P2pOptions();
        _displayName = displayName;
        _appVersion = appVersion;
        _roles[localUserId] = localRole;
        // Unsubscribed in Dispose, so no signaling is handled after disposal.
        signaling.MessageReceived += OnSignal;
    }

    public string LocalUserId { get; }
    /// <summary>
    /// The role decides direction: the owner only answers offers, and every other participant
    /// initiates.
    /// </summary>
    public bool IsOwner => _localRole == "owner";
    public event Action<string, CollabLinkState>? LinkChanged;
    public event Action<string, byte[]>? Received;
    public event Action<string>? Log;

    public IReadOnlyList<string> ConnectedPeers
    {
        // Copies the keys into a new list under the lock, so callers can enumerate the result
        // while links change.
        get { lock (_lock) return _links.Where(l => CollabLinkStates.IsConnected(l.Value.State)).Select(l => l.Key).ToList(); }
    }

    public string? RoleOf(string userId) => _roles.TryGetValue(userId, out var role) ? role : null;

    public string? VerificationCode(string userId)
    {
        lock (_lock) return _links.TryGetValue(userId, out var link) ? link.VerificationCode : null;
    }

    public bool Send(string userId, byte[] frame)
    {
        UdpPeerConnection? link;
        lock (_lock) _links.TryGetValue(userId, out link);
        // Returns false when no link exists for the user or when the link itself refuses the
        // frame.
        return link is not null && link.Send(frame);
    }

    public long QueuedBytes(string userId)
    {
        lock (_lock) return _links.TryGetValue(userId, out var link) ? link.QueuedBytes : 0;
    }

    public void Disconnect(string userId)
    {
        UdpPeerConnection? link;
        // The link is removed under the lock but disposed outside it; LinkChanged fires only if a
        // link existed, so repeated calls stay silent.
        lock (_lock) _links.Remove(userId, out link);
        link?.Dispose();
        if (link is not null) LinkChanged?.Invoke(userId, CollabLinkState.Disconnected);
    }

    private void OnSignal(SignalMessage message)
    {
        if (_disposed) return;
        try
        {
            // Unknown message types are ignored, and each handled type except "peers" needs a
            // sender in From.
            switch (message.Type)
            {
                case "peers":
                    // A "peers" list is handled as one join per listed user.
                    foreach (var p in message.Peers ?? []) PeerJoined(p);
                    break;
                case "peer_joined": if (message.From is { } j) PeerJoined(j); break;
                case "peer_left": if (message.From is { } l) PeerLeft(l); break;
                case "offer": if (message.From is { } of) Offer(of, message.Role, message.Payload); break;
                case "answer": if (message.From is { } an) Answer(an, message.Role, message.Payload); break;
                case "ice": if (message.From is { } ic) Ice(ic, message.Role, message.Payload); break;
            }
        }
        catch (CollabProtocolException ex) { Log?.Invoke("Signaling from " + message.From + ": " + ex.Message); }
    }

    private void PeerJoined(string user)
    {
        if (user == LocalUserId) return;
        lock (_lock) _present.Add(user);
        // Only non-owners initiate, so the owner waits for the other side's offer.
        if (!IsOwner) StartOffer(user);
    }

    private void PeerLeft(string user)
    {
        lock (_lock) _present.Remove(user);
        Disconnect(user);
    }

    /// <summary>Offer/answer payload: keys (public material, never a secret) and
    /// already-gathered candidates. Everything is re-checked on receipt.</summary>
    private JsonObject Description(UdpPeerConnection link) => new()
    {
        ["p"] = PayloadProtocol,
        ["conn"] = link.ConnectionHex,
        ["pk"] = Convert.ToBase64String(link.PublicKey),
        ["name"] = _displayName,
        ["app"] = _appVersion,
        ["cand"] = new JsonArray([.. link.LocalCandidates.Select(c => c.ToJson())]),
    };

    private void StartOffer(string user)
    {
        UdpPeerConnection link;
        lock (_lock)
        {
            // A tracked link that is neither Failed nor Disconnected means an offer is pending or
            // the link is up, so nothing is done; a broken link is replaced.
            if (_disposed || (_links.TryGetValue(user, out var existing)
                              && existing.State is not (CollabLinkState.Failed or CollabLinkState.Disconnected))) return;
            existing?.Dispose();
            link = Track(user, new UdpPeerConnection(_sessionId, LocalUserId, user, true, _options));
        }
        // Fire-and-forget: only a faulted send is logged, and a cancelled send is not.
        _signaling.SendAsync("offer", user, Description(link), _stop.Token)
            .ContinueWith(t => Log?.Invoke("Offer failed: " + t.Exception?.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
    }

    private UdpPeerConnection Track(string user, UdpPeerConnection link)
    {
        // Called while _lock is held; each handler captures both user and link, so OnLinkState can
        // tell events from a link that has since been replaced.
        _links[user] = link;
        link.MessageReceived += f => Received?.Invoke(user, f);
        link.StateChanged += state => OnLinkState(user, link, state);
        // Every gathered candidate is trickled to the peer as a separate "ice" message, and send
        // failures are ignored.
        link.CandidateGathered += candidate => _signaling
            .SendAsync("ice", user, new JsonObject
            {
                ["p"] = PayloadProtocol, ["conn"] = link.ConnectionHex, ["cand"] = candidate.ToJson(),
            }, _stop.Token)
            .ContinueWith(_ => { }, TaskScheduler.Default);
        return link;
    }

    /// <summary>Validates a received offer/answer payload; anything malformed is
    /// rejected as an invalid offer.</summary>
    private (byte[] Conn, byte[] Key, List<P2pCandidate> Candidates) ReadDescription(JsonNode? payload)
    {
        if (payload is not JsonObject body || CollabProtocol.OptStr(body, "p", 32) != PayloadProtocol)
            throw new CollabProtocolException("invalid_offer", "Unsupported connection description.");
        // The length arguments bound the accepted text: 16 hex characters for the connection id
        // and 200 characters for the base64 key.
        var connText = CollabProtocol.Str(body, "conn", 16);
        var keyText = CollabProtocol.Str(body, "pk", 200);
        byte[] conn, key;
        try
        {
            conn = Convert.FromHexString(connText);
            key = Convert.FromBase64String(keyText);
        }
        catch (FormatException)
        {
            throw new CollabProtocolException("invalid_offer", "Malformed connection description.");
        }
        // The connection id must decode to exactly 8 bytes and the key to at most 160 bytes.
        if (conn.Length != 8 || key.Length > 160)
            throw new CollabProtocolException("invalid_offer", "Malformed connection description.");
        // At most 16 candidates are examined; any entry that P2pCandidate.Parse returns null for
        // is dropped by OfType.
        var candidates = (body["cand"] as JsonArray ?? [])
            .Take(16)
            .Select(c => P2pCandidate.Parse(c, _options.AllowLoopback))
            .OfType<P2pCandidate>().ToList();
        return (conn, key, candidates);
    }

    private void Offer(string from, string? role, JsonNode? payload)
    {
        // The role is recorded before the owner check, so non-owners still learn the sender's role
        // from an offer they ignore.
        if (role is not null) _roles[from] = role;
        if (!IsOwner) return;
        // Validation runs before any link is replaced, so a malformed offer leaves the existing
        // link untouched.
        var (conn, key, candidates) = ReadDescription(payload);
        UdpPeerConnection link;
        lock (_lock)
        {
            if (_disposed) return;
            _present.Add(from);
            // Unlike StartOffer, a new offer always replaces the existing link, whatever its
            // state.
            if (_links.Remove(from, out var stale)) stale.Dispose();
            link = Track(from, new UdpPeerConnection(_sessionId, LocalUserId, from, false, _options));
        }
        try { link.SetRemote(conn, key, candidates); }
        catch (CryptographicException)
        {
            // The new link is removed and disposed, listeners see Disconnected, and the exception
            // then reaches OnSignal, which logs it.
            Disconnect(from);
            throw new CollabProtocolException("invalid_offer", "Invalid public key.");
        }
        _signaling.SendAsync("answer", from, Description(link), _stop.Token)
            .ContinueWith(_ => { }, TaskScheduler.Default);
        // Gathering begins only after the remote description is applied; the task is not awaited
        // and logs its own failures.
        _ = GatherAsync(link);
    }

    private void Answer(string from, string? role, JsonNode? payload)
    {
        if (role is not null) _roles[from] = role;
        var (conn, key, candidates) = ReadDescription(payload);
        UdpPeerConnection? link;
        lock (_lock) _links.TryGetValue(from, out link);
        // Answers from users with no link, or for links this side did not offer, are dropped.
        if (link is null || !link.IsOfferer) return;
        try { link.SetRemote(conn, key, candidates); }
        catch (CryptographicException)
        {
            Disconnect(from);
            throw new CollabProtocolException("invalid_offer", "Invalid public key.");
        }
        _ = GatherAsync(link);
    }

    private void Ice(string from, string? role, JsonNode? payload)
    {
        if (role is not null) _roles[from] = role;
        if (payload is not JsonObject body) return;
        UdpPeerConnection? link;
        lock (_lock) _links.TryGetValue(from, out link);
        // Candidates that arrive before a link exists for the sender are dropped.
        if (link is null || CollabProtocol.OptStr(body, "conn", 16) is null) return;
        var candidate = P2pCandidate.Parse(body["cand"], _options.AllowLoopback);
        if (candidate is not null) link.AddRemoteCandidate(candidate);
    }

    /// <summary>Fetches the server credentials, resolves the first STUN server and
    /// the first UDP TURN server, and gathers candidates against them.</summary>
    private async Task GatherAsync(UdpPeerConnection link)
    {
        try
        {
            var credentials = await _signaling.TurnCredentialsAsync(_stop.Token);
            // Without credentials no candidates are gathered at all for this link.
            if (credentials is null) return;
            IPEndPoint? stun = null;
            (IPEndPoint Ep, string User, string Cred)? turn = null;
            // The first resolvable stun URL and the first resolvable turn URL with udp transport
            // win, through ??=; URLs that fail to parse or resolve are skipped.
            foreach (var url in credentials.Urls)
            {
                var parsed = ParseUrl(url);
                if (parsed is null) continue;
                var ep = await Resolve(parsed.Value.Host, parsed.Value.Port);
                if (ep is null) continue;
                if (parsed.Value.Scheme == "stun") stun ??= ep;
                else if (parsed.Value.Scheme == "turn" && parsed.Value.Transport == "udp")
                    turn ??= (ep, credentials.Username, credentials.Credential);
            }
            // Either server may be null here if no URL of that kind was usable.
            await link.GatherAsync(stun, turn, _stop.Token);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException or SocketException or InvalidOperationException)
        { Log?.Invoke("Candidate gathering failed: " + ex.Message); }
    }

    internal static (string Scheme, string Host, int Port, string Transport)? ParseUrl(string url)
    {
        var colon = url.IndexOf(':');
        if (colon <= 0) return null;
        var scheme = url[..colon];
        if (scheme is not ("stun" or "turn")) return null;
        var rest = url[(colon + 1)..];
        var transport = "udp";
        var query = rest.IndexOf('?');
        if (query >= 0)
        {
            // query + 11 skips the "?" plus the ten characters of "transport="; any other query
            // string leaves the transport as "udp".
            if (rest[(query + 1)..].StartsWith("transport=", StringComparison.Ordinal)) transport = rest[(query + 11)..];
            rest = rest[..query];
        }
        var portColon = rest.LastIndexOf(':');
        var host = portColon > 0 ? rest[..portColon] : rest;
        // A missing or non-numeric port falls back to 3478.
        var port = portColon > 0 && int.TryParse(rest[(portColon + 1)..], out var p) ? p : 3478;
        return host.Length is > 0 and < 256 && port is > 0 and <= 65535 ? (scheme, host, port, transport) : null;
    }

    private static async Task<IPEndPoint?> Resolve(string host, int port)
    {
        // Address literals skip DNS entirely, so an IPv6 literal is still accepted here.
        if (IPAddress.TryParse(host, out var ip)) return new IPEndPoint(ip, port);
        // Only IPv4 addresses are used from DNS; a host with none, or that fails to resolve, is skipped.
        IPAddress? first;
        try { first = (await Dns.GetHostAddressesAsync(host)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork); }
        catch (SocketException) { return null; }
        return first is not null ? new IPEndPoint(first, port) : null;
    }

    private void OnLinkState(string user, UdpPeerConnection link, CollabLinkState state)
    {
        // Events from a link that was replaced or removed are ignored.
        lock (_lock) { if (!_links.TryGetValue(user, out var current) || !ReferenceEquals(current, link)) return; }
        // A broken client-to-client link is not retried.
        if (!IsOwner && RoleOf(user) != "owner")
        {
            // These links are removed and disposed without raising LinkChanged.
            if (state is CollabLinkState.Failed or CollabLinkState.Disconnected)
                lock (_lock) { if (_links.TryGetValue(user, out var current) && ReferenceEquals(current, link)) { _links.Remove(user); link.Dispose(); } }
            return;
        }
        // Reaching a connected state resets the backoff counter for that user.
        if (CollabLinkStates.IsConnected(state)) lock (_lock) _attempts.Remove(user);
        LinkChanged?.Invoke(user, state);
        // Links to the owner are repaired from this side, with backoff.
        if (state is CollabLinkState.Failed or CollabLinkState.Disconnected && !IsOwner)
            _ = RetryAsync(user);
    }

    private async Task RetryAsync(string user)
    {
        int attempt;
        lock (_lock)
        {
            // Retries happen only while the user is present and is known to hold the owner role.
            if (!_present.Contains(user) || _roles.GetValueOrDefault(user) != "owner") return;
            attempt = _attempts[user] = _attempts.GetValueOrDefault(user) + 1;
        }
        // The base delay doubles per attempt up to a cap: attempt 1 gives 1000 ms, attempt 3 gives
        // 4000 ms, and attempt 6 or later gives 32000 ms, capped to 30000. The actual wait falls
        // between half the base and the full base, so attempt 3 waits 2000–4000 ms.
        var delayMs = Math.Min(30_000, 1000 * (1 << Math.Min(attempt - 1, 5)));
        // Jitter so reconnects do not synchronize.
        try { await Task.Delay(delayMs / 2 + Random.Shared.Next(delayMs / 2 + 1), _stop.Token); }
        catch (OperationCanceledException) { return; }
        // Presence is checked again after the wait, because the owner may have left meanwhile.
        lock (_lock) { if (!_present.Contains(user)) return; }
        // StartOffer does nothing if a working or pending link appeared during the wait.
        StartOffer(user);
    }

    public void Dispose()
    {
        List<UdpPeerConnection> all;
        lock (_lock)
        {
            // Makes Dispose idempotent; later signaling is also ignored through _disposed.
            if (_disposed) return;
            _disposed = true;
            all = _links.Values.ToList();
            _links.Clear();
        }
        _signaling.MessageReceived -= OnSignal;
        // Cancelling _stop ends pending retry delays, signaling sends and candidate gathering.
        _stop.Cancel();
        // Links are disposed outside the lock after the map was cleared, so any state events they
        // raise fail the tracked-link check in OnLinkState.
        foreach (var l in all) l.Dispose();
    }
}
