/*
 * Simulates a peer network inside one process: each joined endpoint shares the network's lock,
 * member map, frame queue and set of cut links. Send only appends a copied frame to the shared
 * queue, and nothing reaches a receiver until Deliver is called, which dequeues in FIFO order and
 * raises Received outside the lock. Cut and Restore change both directions of a link and raise
 * LinkChanged on each end that is still a member. Disposing an endpoint removes its user and
 * notifies the remaining members.
 */
using System.Collections.Concurrent;

namespace AlsaFen.Core.Collaboration;

/// <summary>
/// A deterministic in-process <see cref="ICollabTransport"/> for tests.
/// </summary>
public sealed class InMemoryCollabNetwork
{
    private readonly object _lock = new();
    private readonly Dictionary<string, Endpoint> _members = new(StringComparer.Ordinal);
    private readonly Queue<(string From, string To, byte[] Frame)> _queue = new();
    /// <summary>
    /// Holds ordered (from, to) pairs; Cut adds both directions so Send, Deliver and ConnectedPeers
    /// each need to check only one pair.
    /// </summary>
    private readonly HashSet<(string, string)> _cut = new();

    /// <summary>Joins as a peer.</summary>
    public ICollabTransport Join(string userId, string role)
    {
        lock (_lock)
        {
            var endpoint = new Endpoint(this, userId, role);
            // Joining again with an existing user id replaces the earlier endpoint, and later
            // frames for that id go to the new one.
            _members[userId] = endpoint;
            foreach (var other in _members.Values.Where(m => m != endpoint))
            {
                // These events fire while the lock is held, so their handlers run inside it.
                endpoint.Raise(other.UserId, CollabLinkState.DirectP2p);
                other.Raise(userId, CollabLinkState.DirectP2p);
            }

            return endpoint;
        }
    }

    /// <summary>Frames waiting to travel.</summary>
    public int Pending
    {
        get { lock (_lock) return _queue.Count; }
    }

    /// <summary>Total frame bytes that crossed the wire.</summary>
    public long DeliveredBytes { get; private set; }

    /// <summary>Delivers up to <paramref name="limit"/> queued frames.</summary>
    public int Deliver(int limit = int.MaxValue)
    {
        var delivered = 0;
        // Frames dropped for a cut link or a missing receiver don't count toward the limit; with a
        // queue of [A→B cut, A→C] and a limit of 1, the first frame is discarded, the second is
        // delivered and the call returns 1.
        while (delivered < limit)
        {
            (string From, string To, byte[] Frame) item;
            Endpoint receiver;
            lock (_lock)
            {
                if (_queue.Count == 0) break;
                item = _queue.Dequeue();
                if (_cut.Contains((item.From, item.To)) || !_members.TryGetValue(item.To, out receiver))
                    continue;
                // Only frames actually handed to a receiver add to the byte total.
                DeliveredBytes += item.Frame.Length;
            }

            // The handler runs outside the lock, so frames it sends are queued and may be
            // delivered later in this same call if the limit allows.
            receiver.Receive(item.From, item.Frame);
            delivered++;
        }

        return delivered;
    }

    /// <summary>Cuts the link between two peers.</summary>
    public void Cut(string a, string b)
    {
        Endpoint? ea, eb;
        lock (_lock)
        {
            _cut.Add((a, b));
            _cut.Add((b, a));
            // Rebuilds the queue without frames in either direction between the pair, keeping the
            // order of all other frames.
            var keep = _queue.Where(q => !((q.From == a && q.To == b) || (q.From == b && q.To == a))).ToList();
            _queue.Clear();
            foreach (var q in keep) _queue.Enqueue(q);
            _members.TryGetValue(a, out ea);
            _members.TryGetValue(b, out eb);
        }

        ea?.Raise(b, CollabLinkState.Disconnected);
        eb?.Raise(a, CollabLinkState.Disconnected);
    }

    /// <summary>Restores a cut link.</summary>
    public void Restore(string a, string b)
    {
        Endpoint? ea, eb;
        lock (_lock)
        {
            _cut.Remove((a, b));
            _cut.Remove((b, a));
            _members.TryGetValue(a, out ea);
            _members.TryGetValue(b, out eb);
        }

        // This event fires even when the link was not cut.
        ea?.Raise(b, CollabLinkState.DirectP2p);
        eb?.Raise(a, CollabLinkState.DirectP2p);
    }

    /// <summary>Injects a raw frame, for attack tests.</summary>
    public void Inject(string from, string to, byte[] frame)
    {
        // Membership and cut checks are skipped here, but Deliver still drops the frame if the
        // link is cut or the receiver is not a member.
        lock (_lock) _queue.Enqueue((from, to, frame));
    }

    private void Leave(Endpoint endpoint)
    {
        List<Endpoint> remain;
        lock (_lock)
        {
            // A second Dispose finds no entry and raises nothing; frames still queued for this
            // user are dropped at Deliver.
            if (!_members.Remove(endpoint.UserId)) return;
            remain = _members.Values.ToList();
        }

        foreach (var other in remain) other.Raise(endpoint.UserId, CollabLinkState.Disconnected);
    }

    private sealed class Endpoint : ICollabTransport
    {
        private readonly InMemoryCollabNetwork _network;

        public Endpoint(InMemoryCollabNetwork network, string userId, string role)
        {
            _network = network;
            UserId = userId;
            Role = role;
        }

        public string LocalUserId => UserId;

        public string UserId { get; }

        public string Role { get; }

        public IReadOnlyList<string> ConnectedPeers
        {
            get
            {
                lock (_network._lock)
                    return _network._members.Keys
                        .Where(k => k != UserId && !_network._cut.Contains((UserId, k)))
                        .ToList();
            }
        }

        public event Action<string, CollabLinkState>? LinkChanged;

        public event Action<string, byte[]>? Received;

        public void Raise(string peer, CollabLinkState state) => LinkChanged?.Invoke(peer, state);

        public void Receive(string from, byte[] frame) => Received?.Invoke(from, frame);

        public string? RoleOf(string other)
        {
            lock (_network._lock)
                return _network._members.TryGetValue(other, out var m) ? m.Role : null;
        }

        public string? VerificationCode(string other) => "000000";

        public bool Send(string to, byte[] frame)
        {
            lock (_network._lock)
            {
                if (!_network._members.ContainsKey(to) || _network._cut.Contains((UserId, to))) return false;
                // Copies the frame so the caller can reuse its buffer before delivery.
                _network._queue.Enqueue((UserId, to, frame.ToArray()));
                return true;
            }
        }

        public long QueuedBytes(string other)
        {
            lock (_network._lock)
                return _network._queue.Where(q => q.From == UserId && q.To == other).Sum(q => (long)q.Frame.Length);
        }

        /// <summary>
        /// Cuts both directions, so the other peer also loses this user and gets a Disconnected
        /// event.
        /// </summary>
        public void Disconnect(string other) => _network.Cut(UserId, other);

        public void Dispose() => _network.Leave(this);
    }
}
