/*
 * Builds and parses STUN/TURN messages: a 20-byte header (type, body length, magic cookie, 12-byte
 * transaction id) followed by type-length-value attributes padded to four bytes. A caller
 * constructs a message and adds attributes in the order they should be sent. Encode then appends
 * the optional MESSAGE-INTEGRITY and FINGERPRINT attributes and fixes the length field. Received
 * datagrams pass through IsStun and Decode into the same attribute list, while VerifyIntegrity
 * checks the HMAC against the raw bytes. XOR address attributes are keyed on the transaction id of
 * their own message, so encoding and decoding both read it from that message.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace AlsaFen.Core.Collaboration.P2p;

/// <summary>A STUN/TURN (RFC 5389/5766) message: a small typed envelope
/// around attributes, integrity-protected with the long-term credential
/// and fingerprinted against retransmission confusion. What allocates the
/// relay's public address and refreshes it.</summary>
public sealed class StunMessage
{
    public const uint MagicCookie = 0x2112A442;
    public const ushort BindingRequest = 0x0001;
    public const ushort BindingSuccess = 0x0101;
    public const ushort BindingError = 0x0111;
    public ushort Type { get; init; }
    /// <summary>
    /// Random for each new message so a response can be matched to its request; Decode replaces it
    /// with the received id through the initializer.
    /// </summary>
    public byte[] TransactionId { get; init; } = RandomNumberGenerator.GetBytes(12);
    public const ushort AllocateRequest = 0x0003;
    public const ushort AllocateSuccess = 0x0103;
    public const ushort AllocateError = 0x0113;
    public const ushort RefreshRequest = 0x0004;
    public const ushort RefreshSuccess = 0x0104;
    public const ushort RefreshError = 0x0114;
    public const ushort CreatePermissionRequest = 0x0008;
    public const ushort CreatePermissionSuccess = 0x0108;
    public const ushort CreatePermissionError = 0x0118;
    public const ushort SendIndication = 0x0016;
    public const ushort DataIndication = 0x0017;

    public const ushort MappedAddress = 0x0001;
    public const ushort Username = 0x0006;
    public const ushort MessageIntegrity = 0x0008;
    public const ushort ErrorCode = 0x0009;
    public const ushort Lifetime = 0x000D;
    public const ushort XorPeerAddress = 0x0012;
    public const ushort Data = 0x0013;
    public const ushort Realm = 0x0014;
    public const ushort Nonce = 0x0015;
    public const ushort XorRelayedAddress = 0x0016;
    public const ushort RequestedTransport = 0x0019;
    public const ushort XorMappedAddress = 0x0020;
    public const ushort Software = 0x8022;
    public const ushort Fingerprint = 0x8028;
    /// <summary>
    /// Kept in insertion order, which is the wire order Encode writes. Duplicate types are allowed,
    /// and Get sees only the first of them.
    /// </summary>
    public List<(ushort Type, byte[] Value)> Attributes { get; } = [];

    /// <summary>
    /// A cheap shape test: the top two bits of the type are clear, the cookie sits at byte 4, and
    /// the body length is a multiple of four that fits inside the datagram. Anything shorter than
    /// the 20-byte header fails.
    /// </summary>
    public static bool IsStun(ReadOnlySpan<byte> packet) =>
        packet.Length >= 20 && (packet[0] & 0xC0) == 0 &&
        BinaryPrimitives.ReadUInt32BigEndian(packet[4..]) == MagicCookie &&
        BinaryPrimitives.ReadUInt16BigEndian(packet[2..]) % 4 == 0 &&
        BinaryPrimitives.ReadUInt16BigEndian(packet[2..]) + 20 <= packet.Length;

    /// <summary>
    /// When no attribute matches, FirstOrDefault yields the default tuple whose Value is null, so
    /// an absent attribute reads as null.
    /// </summary>
    public byte[]? Get(ushort type) => Attributes.FirstOrDefault(a => a.Type == type).Value;

    public StunMessage Add(ushort type, byte[] value) { Attributes.Add((type, value)); return this; }
    public StunMessage AddString(ushort type, string value) => Add(type, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// The address is XOR-masked with this message's TransactionId, so the id must already be final
    /// when addresses are added.
    /// </summary>
    public StunMessage AddAddress(ushort type, IPEndPoint endpoint) =>
        Add(type, EncodeXorAddress(endpoint, TransactionId));

    public string? GetString(ushort type) =>
        Get(type) is { } value ? Encoding.UTF8.GetString(value) : null;

    public IPEndPoint? GetAddress(ushort type)
    {
        var value = Get(type);
        if (value is null) return null;
        // Only the plain MAPPED-ADDRESS is stored unmasked; every other address type is unmasked
        // with this message's transaction id.
        return DecodeAddress(value, type == MappedAddress ? null : TransactionId);
    }

    public (int Code, string Reason)? Error
    {
        get
        {
            var value = Get(ErrorCode);
            if (value is null || value.Length < 4) return null;
            // Byte 2 carries the hundreds and byte 3 the remainder, so 4 and 1 give 401; the rest
            // of the value is the reason text.
            return (value[2] * 100 + value[3],
                Encoding.UTF8.GetString(value, 4, value.Length - 4));
        }
    }

    public byte[] Encode(byte[]? integrityKey = null, bool fingerprint = true)
    {
        using var body = new MemoryStream();
        foreach (var (type, value) in Attributes)
            WriteAttribute(body, type, value);

        // The length field is left at zero here; SetLength rewrites it at each stage below.
        var header = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(header, Type);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), MagicCookie);
        TransactionId.CopyTo(header, 8);
        var message = header.Concat(body.ToArray()).ToArray();

        if (integrityKey is not null)
        {
            // MESSAGE-INTEGRITY is computed over the message as if the
            // attribute were already there, with its own length included —
            // RFC 5389 §15.4: the length field is the declared length plus
            // the attribute's 24 bytes — and is followed by fingerprint.
            SetLength(message, message.Length - 20 + 24);
            var hmac = HMACSHA1.HashData(integrityKey, message);
            using var with = new MemoryStream();
            with.Write(message);
            WriteAttribute(with, MessageIntegrity, hmac);
            message = with.ToArray();
        }
        if (fingerprint)
        {
            // FINGERPRINT follows the same pattern, with the length already counting its 8 bytes
            // when the CRC is taken. Example: a 12-byte body gives a 32-byte message. Integrity
            // sets the length to 36, hashes 32 bytes and grows the message to 56. Fingerprint then
            // sets the length to 44, checksums 56 bytes and grows it to 64.
            SetLength(message, message.Length - 20 + 8);
            // The CRC is XORed with a fixed constant before it is stored.
            var crc = Crc32(message) ^ 0x5354554e;
            var value = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(value, crc);
            using var with = new MemoryStream();
            with.Write(message);
            WriteAttribute(with, Fingerprint, value);
            message = with.ToArray();
        }
        // The final declared length excludes the 20-byte header; in the example above it is 44.
        SetLength(message, message.Length - 20);
        return message;
    }

    static void SetLength(byte[] message, int length) =>
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)length);

    static void WriteAttribute(Stream stream, ushort type, byte[] value)
    {
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(header, type);
        BinaryPrimitives.WriteUInt16BigEndian(header[2..], (ushort)value.Length);
        stream.Write(header);
        stream.Write(value);
        // The length field records the unpadded size. A 5-byte value gets 3 zero bytes and
        // occupies 12 bytes in total with its header.
        var pad = (4 - value.Length % 4) % 4;
        for (var i = 0; i < pad; i++) stream.WriteByte(0);
    }

    public static StunMessage? Decode(ReadOnlySpan<byte> packet)
    {
        if (!IsStun(packet)) return null;
        var length = BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
        var message = new StunMessage
        {
            Type = BinaryPrimitives.ReadUInt16BigEndian(packet),
            TransactionId = packet.Slice(8, 12).ToArray()
        };
        var offset = 20;
        var end = 20 + length;
        // Stops when fewer than 4 bytes remain for an attribute header. A value running past the
        // declared end rejects the whole message, while padding that overshoots the end only ends
        // the loop.
        while (offset + 4 <= end)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            var valueLength = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
            if (offset + 4 + valueLength > end) return null;
            message.Attributes.Add((type, packet.Slice(offset + 4, valueLength).ToArray()));
            // Skips the value plus its padding to the next four-byte boundary.
            offset += 4 + valueLength + (4 - valueLength % 4) % 4;
        }
        return message;
    }

    /// <summary>True when a MESSAGE-INTEGRITY attribute verifies under the
    /// key. Computed over the message as the sender did: with the length
    /// field counting through the attribute itself.</summary>
    public static bool VerifyIntegrity(ReadOnlySpan<byte> packet, byte[] key)
    {
        if (!IsStun(packet)) return false;
        var length = 20 + BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
        var offset = 20;
        while (offset + 4 <= length)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            var valueLength = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
            // Only the first MESSAGE-INTEGRITY attribute with a 20-byte value lying wholly inside
            // the declared length is checked. Attributes after it, such as FINGERPRINT, play no
            // part in the result.
            if (type == MessageIntegrity && valueLength == 20 && offset + 24 <= length)
            {
                // The HMAC input is every byte before the attribute, with the length field
                // rewritten to reach through the attribute, exactly as Encode hashed it.
                var over = packet[..offset].ToArray();
                SetLength(over, offset - 20 + 24);
                var expected = HMACSHA1.HashData(key, over);
                var given = packet.Slice(offset + 4, 20);
                // A fixed-time comparison, so the timing does not depend on how many leading bytes
                // match.
                return CryptographicOperations.FixedTimeEquals(expected, given);
            }
            offset += 4 + valueLength + (4 - valueLength % 4) % 4;
        }
        // A message with no usable MESSAGE-INTEGRITY attribute fails verification.
        return false;
    }

    /// <summary>MD5 of "user:realm:password" — the long-term credential
    /// key; the password itself never appears in a packet.</summary>
    public static byte[] LongTermKey(string username, string realm, string password) =>
        MD5.HashData(Encoding.UTF8.GetBytes($"{username}:{realm}:{password}"));

    public static byte[] EncodeXorAddress(IPEndPoint endpoint, byte[] transactionId)
    {
        // An IPv4-mapped IPv6 address is reduced to plain IPv4, so it is written as family 1 with
        // 4 address bytes.
        var ip = endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address;
        var address = ip.GetAddressBytes();
        var value = new byte[4 + address.Length];
        value[1] = ip.AddressFamily == AddressFamily.InterNetwork ? (byte)1 : (byte)2;
        // The port is masked with the upper 16 bits of MagicCookie.
        BinaryPrimitives.WriteUInt16BigEndian(value.AsSpan(2), (ushort)(endpoint.Port ^ 0x2112));
        // The mask is the cookie followed by the transaction id. IPv4 uses only the cookie bytes;
        // IPv6 uses all 16.
        Span<byte> key = stackalloc byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(key, MagicCookie);
        transactionId.CopyTo(key[4..]);
        for (var i = 0; i < address.Length; i++)
            value[4 + i] = (byte)(address[i] ^ key[i]);
        return value;
    }

    public static IPEndPoint? DecodeAddress(byte[] value, byte[]? xorTransaction)
    {
        if (value.Length < 8) return null;
        var port = BinaryPrimitives.ReadUInt16BigEndian(value.AsSpan(2));
        // Byte 1 is the address family. Any family other than 1 or 2 returns null, as does a value
        // too short for its address.
        var length = value[1] switch { 0x01 => 4, 0x02 => 16, _ => 0 };
        if (length == 0 || value.Length < 4 + length) return null;
        var address = value.AsSpan(4, length).ToArray();
        if (xorTransaction is not null)
        {
            // The port and address are unmasked with the same cookie-plus-transaction-id key that
            // EncodeXorAddress applies.
            port ^= 0x2112;
            Span<byte> key = stackalloc byte[16];
            BinaryPrimitives.WriteUInt32BigEndian(key, MagicCookie);
            xorTransaction.CopyTo(key[4..]);
            for (var i = 0; i < length; i++) address[i] ^= key[i];
        }
        return new IPEndPoint(new IPAddress(address), port);
    }

    public static byte[] Lifetime32(uint seconds)
    {
        // A four-byte big-endian count of seconds, in the form a LIFETIME attribute carries.
        var value = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(value, seconds);
        return value;
    }

    /// <summary>
    /// A 256-entry lookup table for the bytewise, reflected CRC-32 in Crc32, built once per
    /// process.
    /// </summary>
    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        // Starts from all ones and inverts the result at the end. Each byte indexes the table with
        // the low byte of the running value.
        var crc = 0xFFFFFFFF;
        foreach (var b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }
}
