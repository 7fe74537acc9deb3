using System.Buffers.Binary;

namespace AlsaFen.Core.Collaboration.P2p;

/// <summary>
/// Ordered, reliable delivery of whole messages over the datagram
/// transport (an ARQ): sequence numbers, cumulative acknowledgement with
/// a 64-bit selective bitmap, retransmission driven by an RTT estimate,
/// a bounded send window and fragmentation under the path MTU. Lost and
/// reordered packets are recovered here, not asked of the caller — the
/// CRDT assumes reliable causal delivery and this is what provides it.
/// </summary>
public sealed class ReliableChannel(Action<byte, byte[]> sendPacket, Func<long> clockMs)
{
    /// <summary>
    /// Packet types passed to sendPacket; the caller maps them onto its own transport framing.
    /// </summary>
    public const byte DataType = 3, AckType = 4;
    public const int MaxSegment = 1100;  // under the 1200-byte path floor, with room for the frame
    public const int Window = 256;
    // The receiver advertises what it will BUFFER, not what it will apply:
    // applying stays strictly in order. Large enough to let a snapshot and
    // the edits behind it through without the sender ever stopping to ask.
    public const int ReceiveWindow = 1024;
    /// <summary>
    /// 16 MiB of queued bytes; a single message larger than this is still accepted when the queue
    /// is empty.
    /// </summary>
    public const long QueueLimit = 16L << 20;
    /// <summary>
    /// One byte over 72 MiB; the same bound is enforced on the declared length of incoming
    /// messages.
    /// </summary>
    public const int MaxMessage = (72 << 20) + 1;

    sealed class Segment { public required byte[] Packet; public long SentAt; public int Retries; }

    readonly Queue<byte[]> _outgoing = new();
    byte[]? _current;
    int _currentOffset;
    uint _nextSeq;
    readonly SortedDictionary<uint, Segment> _inflight = [];
    long _queued;
    double _srtt = -1, _rttvar;
    long _rto = 500;

    uint _expected;
    readonly Dictionary<uint, byte[]> _early = [];
    byte[]? _assembly;
    int _assembled;
    int _unacked;
    bool _ackDue;

    public event Action<byte[]>? MessageReceived;
    public long QueuedBytes => _queued;
    public int InFlight => _inflight.Count;
    public long RetransmitTimeoutMs => _rto;
    public long Retransmissions { get; private set; }

    /// <summary>False when the queue is full — the caller must stop
    /// producing rather than grow without bound while the peer lags.</summary>
    public bool Enqueue(byte[] message)
    {
        if (message.Length > MaxMessage)
            throw new ArgumentException("Message too large.");
        // An empty queue always accepts, so a message bigger than QueueLimit can still be sent on
        // its own.
        if (_queued > 0 && _queued + message.Length > QueueLimit) return false;
        _outgoing.Enqueue(message);
        _queued += message.Length;
        return true;
    }

    /// <summary>Drive the clock: retransmit timeouts, fill the window and
    /// flush a pending acknowledgement.</summary>
    public void Tick()
    {
        var now = clockMs();
        foreach (var segment in _inflight.Values)
        {
            // Exponential backoff capped at 8 s: the peer is silent, not gone.
            var due = Math.Min(_rto << Math.Min(segment.Retries, 4), 8_000L);
            if (now - segment.SentAt >= due)
            {
                segment.SentAt = now;
                segment.Retries++;
                Retransmissions++;
                sendPacket(DataType, segment.Packet);
            }
        }
        // The window counts unacknowledged segments, not bytes; at most 256 are in flight.
        while (_inflight.Count < Window)
        {
            var packet = NextFragment();
            if (packet is null) break;
            var seq = BinaryPrimitives.ReadUInt32BigEndian(packet);
            _inflight[seq] = new Segment { Packet = packet, SentAt = now };
            sendPacket(DataType, packet);
        }
        if (_ackDue) SendAck();
    }

    /// <summary>The loop declares it dead when it keeps failing — not on
    /// queue size, not on idle: on timed-out retries.</summary>
    public int OldestRetries => _inflight.Count == 0 ? 0 : _inflight.First().Value.Retries;

    byte[]? NextFragment()
    {
        if (_current is null)
        {
            if (!_outgoing.TryDequeue(out var message)) return null;
            _current = message;
            _currentOffset = 0;
        }
        var first = _currentOffset == 0;
        // The first fragment has a 9-byte header (sequence, flag, total length); later ones have 5
        // (sequence, flag). This keeps every packet at 1100 bytes or less.
        var header = first ? 9 : 5;
        var take = Math.Min(MaxSegment - header, _current.Length - _currentOffset);
        var packet = new byte[header + take];
        BinaryPrimitives.WriteUInt32BigEndian(packet, _nextSeq++);
        packet[4] = (byte)(first ? 1 : 0);
        if (first)
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(5), _current.Length);
        _current.AsSpan(_currentOffset, take).CopyTo(packet.AsSpan(header));
        _currentOffset += take;
        // Queued bytes fall as fragments are cut, not when they are acknowledged, so Enqueue's
        // limit ignores data already in flight.
        _queued -= take;
        if (_currentOffset >= _current.Length) _current = null;
        return packet;
    }

    /// <summary>
    /// A segment arrived. Kept if it is not what we apply next (bounded to
    /// <see cref="ReceiveWindow"/>), delivered — and whatever it unblocked
    /// too — if it is. An acknowledgement goes out at least every few
    /// segments, never one per segment while a burst pours in: the receiver
    /// buffers up to <see cref="ReceiveWindow"/>, so the sender must not be
    /// acknowledged off every packet or a bulk transfer dies of its own
    /// chatter.
    /// </summary>
    public void OnData(ReadOnlySpan<byte> data)
    {
        if (data.Length < 5) return;
        var seq = BinaryPrimitives.ReadUInt32BigEndian(data);
        // Either order grants an ACK: in order resets progress, out of
        // order is a gap the sender has to learn about.
        _ackDue = true;
        // Unsigned subtraction: a sequence already consumed wraps to a huge gap and is refused,
        // with an immediate ACK so the sender stops retransmitting it.
        var gap = seq - _expected;
        if (gap >= ReceiveWindow) { SendAck(); return; }
        // A duplicate early segment keeps its first copy.
        if (gap > 0) _early.TryAdd(seq, data.ToArray());
        else Consume(data);
        while (_early.Remove(_expected, out var next)) Consume(next);
        if (++_unacked >= 4) SendAck();
    }

    /// <summary>Protocol errors arrive as a precise
    /// <see cref="CollabProtocolException"/> instead of the vague
    /// ArgumentOutOfRange a slice performs by itself.</summary>
    void Consume(ReadOnlySpan<byte> data)
    {
        // The sequence number advances before validation, so a protocol exception still counts the
        // segment as consumed.
        _expected++;
        var first = (data[4] & 1) != 0;
        var offset = 5;
        if (first)
        {
            if (data.Length < 9) throw new CollabProtocolException("invalid_packet", "Truncated fragment.");
            var length = BinaryPrimitives.ReadInt32BigEndian(data[5..]);
            // A negative or oversized declared length is rejected before any buffer is allocated.
            if (length < 0 || length > MaxMessage) throw new CollabProtocolException("too_large", "Message too large.");
            _assembly = new byte[length];
            _assembled = 0;
            offset = 9;
        }
        if (_assembly is null) throw new CollabProtocolException("invalid_packet", "Fragment without a message.");
        var chunk = data[offset..];
        if (_assembled + chunk.Length > _assembly.Length)
            throw new CollabProtocolException("invalid_packet", "Fragment overflow.");
        chunk.CopyTo(_assembly.AsSpan(_assembled));
        _assembled += chunk.Length;
        // A zero-length message completes as soon as its first fragment arrives.
        if (_assembled == _assembly.Length)
        {
            var message = _assembly;
            _assembly = null;
            MessageReceived?.Invoke(message);
        }
    }

    void SendAck()
    {
        _ackDue = false;
        _unacked = 0;
        ulong bitmap = 0;
        // Bit i marks sequence expected+1+i as already buffered, which lets the sender drop it
        // from the in-flight set.
        for (var i = 0; i < 64; i++)
            if (_early.ContainsKey(_expected + 1 + (uint)i)) bitmap |= 1UL << i;
        var packet = new byte[12];
        // The cumulative value is the next sequence the receiver expects, so every lower sequence
        // has been received.
        BinaryPrimitives.WriteUInt32BigEndian(packet, _expected);
        BinaryPrimitives.WriteUInt64BigEndian(packet.AsSpan(4), bitmap);
        sendPacket(AckType, packet);
    }

    public void OnAck(ReadOnlySpan<byte> data)
    {
        if (data.Length < 12) return;
        var cumulative = BinaryPrimitives.ReadUInt32BigEndian(data);
        var bitmap = BinaryPrimitives.ReadUInt64BigEndian(data[4..]);
        var now = clockMs();
        foreach (var seq in _inflight.Keys.ToList())
        {
            var offset = cumulative - seq;
            // "cumulative - seq" between 1 and 4096 means seq is behind
            // cumulative; across the wrap it reads as a huge number, which
            // the upper bound excludes.
            var behind = (offset >= 1 && offset <= 4096) ||
                         (offset = seq - cumulative) is >= 1 and <= 64 &&
                         (bitmap & (1UL << ((int)offset - 1))) != 0;
            if (behind)
            {
                var segment = _inflight[seq];
                // Only segments that were never retransmitted give RTT samples, since an ACK for a
                // resent packet can't be tied to one send.
                if (segment.Retries == 0) Sample(now - segment.SentAt);
                _inflight.Remove(seq);
            }
        }
    }

    void Sample(long rtt)
    {
        // The first sample sets SRTT to the RTT and RTTVAR to half of it, with the usual 1/8 and
        // 1/4 smoothing afterwards.
        if (_srtt < 0) { _srtt = rtt; _rttvar = rtt / 2.0; }
        else
        {
            _rttvar = 0.75 * _rttvar + 0.25 * Math.Abs(_srtt - rtt);
            _srtt = 0.875 * _srtt + 0.125 * rtt;
        }
        // Example: SRTT 100 with RTTVAR 20 gives 100+80=180, raised to the 200 ms floor. The
        // ceiling is 3000 ms.
        _rto = Math.Clamp((long)(_srtt + Math.Max(10, 4 * _rttvar)), 200, 3000);
    }
}
