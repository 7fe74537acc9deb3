namespace AlsaFen.Core.KeyStep;

/// <summary>A KeyStep 2 reply: whether the sysex carried the reply flag, the sequence octet, and
/// the items as long (CBOR 0/1) or byte[] (CBOR 2).</summary>
public sealed record KeyStepReply(int Seq, bool IsReply, IReadOnlyList<object> Items)
{
    public long Integer(int index) => index < Items.Count && Items[index] is long v ? v : 0;
    public byte[]? Bytes(int index) => index < Items.Count ? Items[index] as byte[] : null;
}

/// <summary>The Arturia KeyStep 2 wire format: 7‑bit packed SysEx, each frame carrying a sequence
/// octet, a command (or reply) number, and CBOR items.</summary>
public static class KeyStepCodec
{
    public const int ChunkSize = 32;

    /// <summary>A request sysex: <paramref name="seq"/> 0‑127, the command number, then items.
    /// Items: int/long → CBOR int, byte[] → CBOR byte string; anything else is rejected.</summary>
    public static byte[] Request(int seq, KeyStepCommand command, params object[] items)
    {
        // Byte layout: sequence (7 bits), then the command number high byte first.
        var buffer = new List<byte>(48) { (byte)(seq & 0x7F), (byte)((ushort)command >> 8), (byte)((ushort)command & 0xFF) };
        foreach (var item in items) WriteCbor(buffer, item);
        return Frame(buffer);
    }

    /// <summary>The host's own reply frame: the sequence with the reply bit set, then items.
    /// No command number.</summary>
    public static byte[] Reply(int seq, params object[] items)
    {
        // The top bit marks a reply; TryParse relies on it to know no command number follows.
        var buffer = new List<byte>(48) { (byte)(seq & 0x7F | 0x80) };
        foreach (var item in items) WriteCbor(buffer, item);
        return Frame(buffer);
    }

    /// <summary>True when the sysex is an Arturia envelope.</summary>
    public static bool IsArturia(ReadOnlySpan<byte> sysex)
        => sysex.Length >= 6 && sysex[0] == 0xF0 && sysex[1] == 0x00 && sysex[2] == ChunkSize
        && sysex[3] == 0x6B && sysex[^1] == 0xF7;

    /// <summary>Reads a frame: sequence, command (for a request), and the CBOR items decoded to
    /// long/byte[]. Returns false if it is not an Arturia envelope or its contents cannot be read.</summary>
    public static bool TryParse(ReadOnlySpan<byte> sysex, out KeyStepReply reply, out KeyStepCommand command)
    {
        reply = new KeyStepReply(0, false, []);
        command = default;
        if (!IsArturia(sysex)) return false;
        var data = Unpack(sysex[4..^1]);
        if (data.Length == 0) return false;
        var isReply = (data[0] & 0x80) != 0;
        // Items start after the sequence octet, and for a request after the two command bytes.
        var at = isReply ? 1 : 3;            // a reply carries no command number
        if (!isReply)
        {
            if (data.Length < 3) return false;
            command = (KeyStepCommand)((data[1] << 8) | data[2]);
        }
        var items = new List<object>();
        while (at < data.Length)
        {
            if (!TryReadCbor(data, ref at, out var item)) return false;
            items.Add(item);
        }
        // The reply flag is masked off so Seq is always 0 to 127.
        reply = new KeyStepReply(data[0] & 0x7F, isReply, items);
        return true;
    }

    /// <summary>Packs the bytes, as a stream of bits lowest first, into 7‑bit MIDI data bytes.</summary>
    public static byte[] Pack(ReadOnlySpan<byte> data)
    {
        var bits = data.Length * 8;
        // Every 7 input bits become one data byte, rounded up: 3 bytes (24 bits) give 4 bytes.
        var result = new byte[(bits + 6) / 7];
        for (var i = 0; i < bits; i++)
            if ((data[i >> 3] >> (i & 7) & 1) != 0) result[i / 7] |= (byte)(1 << (i % 7));
        return result;
    }

    public static byte[] Unpack(ReadOnlySpan<byte> data)
    {
        // Rounds down, so padding bits left by Pack are dropped: 4 bytes (28 bits) give back 3.
        var result = new byte[data.Length * 7 / 8];
        for (var i = 0; i < result.Length * 8; i++)
            if ((data[i / 7] >> i % 7 & 1) != 0) result[i >> 3] |= (byte)(1 << (i & 7));
        return result;
    }

    private static byte[] Frame(List<byte> buffer)
    {
        var packed = Pack(buffer.ToArray());
        // Four header bytes plus the trailing 0xF7 surround the packed data.
        var result = new byte[packed.Length + 5];
        result[0] = 0xF0;
        result[1] = 0x00;
        result[2] = ChunkSize;
        result[3] = 0x6B;
        packed.CopyTo(result, 4);
        result[^1] = 0xF7;
        return result;
    }

    private static void WriteCbor(List<byte> buffer, object item)
    {
        switch (item)
        {
            case byte[] bytes:
                WriteHead(buffer, 2, (ulong)bytes.Length);
                buffer.AddRange(bytes);
                break;
            case int or long:
                var value = Convert.ToInt64(item);
                if (value >= 0) WriteHead(buffer, 0, (ulong)value);
                else WriteHead(buffer, 1, (ulong)(-1 - value));
                break;
            default:
                throw new ArgumentException($"Unsupported KeyStep item {item.GetType().Name}.");
        }
    }

    private static void WriteHead(List<byte> buffer, int major, ulong value)
    {
        var first = (byte)(major << 5);
        if (value < 24) { buffer.Add((byte)(first | value)); return; }
        if (value <= byte.MaxValue) { buffer.Add((byte)(first | 24)); buffer.Add((byte)value); return; }
        if (value <= ushort.MaxValue) { buffer.Add((byte)(first | 25)); buffer.Add((byte)(value >> 8)); buffer.Add((byte)value); return; }
        // Anything above 65535 takes the four-byte form; the top 32 bits of a larger value are
        // never written.
        buffer.Add((byte)(first | 26));
        for (int shift = 24; shift >= 0; shift -= 8) buffer.Add((byte)(value >> shift));
    }

    private static bool TryReadCbor(byte[] buffer, ref int at, out object item)
    {
        item = 0L;
        var head = buffer[at++];
        var major = head >> 5;
        var info = head & 0x1F;
        ulong value;
        if (info < 24) value = (ulong)info;
        else
        {
            // Only the 1, 2, 4 and 8-byte lengths are accepted; other codes, or a length past the
            // buffer, fail the parse.
            var extra = info == 24 ? 1 : info == 25 ? 2 : info == 26 ? 4 : info == 27 ? 8 : 0;
            if (extra == 0 || at + extra > buffer.Length) return false;
            value = 0;
            for (var i = 0; i < extra; i++) value = (value << 8) | buffer[at++];
        }
        switch (major)
        {
            case 0: item = (long)value; return true;
            case 1: item = -1 - (long)value; return true;
            case 2:
                // A byte string claiming more than the bytes left fails rather than reading past
                // the end.
                if (value > (ulong)(buffer.Length - at)) return false;
                item = buffer.AsSpan(at, (int)value).ToArray();
                at += (int)value;
                return true;
            // Only unsigned and negative integers and byte strings are understood; any other CBOR
            // type fails the whole frame.
            default: return false;
        }
    }
}
