using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace AlsaFen.Core.Collaboration.P2p;

/// <summary>
/// The encrypted datagram layer. Every peer-to-peer packet is
/// authenticated and encrypted under keys no relay knows: ECDH over P-256
/// between the installations, split into two directional keys by HKDF
/// over a transcript that binds the session, both accounts, both
/// connection ids, and both ephemeral keys together — so a tampered
/// id or a substituted key changes the keys and kills the peer.
/// AES-GCM rejects tampering, deliberate or not. UDP accepts anything;
/// this is the part that decides who is really there.
/// </summary>
public sealed class PeerCrypto : IDisposable
{
    /// <summary>
    /// The 20-byte header is magic, version, type, one unused byte, the receiver's 8-byte
    /// connection id and the 8-byte packet number; all of it is authenticated as associated data.
    /// </summary>
    public const byte Magic = 0x56, Version = 1;
    public const int HeaderSize = 20, TagSize = 16;
    public const string Protocol = "vibedaw-p2p/1";
    readonly AesGcm _send, _receive;
    // The direction id keeps one nonce space from ever being used for both
    // directions: offering peer = 1, answering = 2.
    readonly uint _sendDirection, _receiveDirection;
    readonly byte[] _remoteConnection, _localConnection;
    long _nextPacket;
    // Anti-replay: a sliding window over the packet numbers of this
    // direction — without it a captured entry/chat packet could be played
    // back by whatever receives UDP on the address. Classic 64-packet
    // bitmap based on the highest number seen.
    ulong _highest, _window;
    bool _any;

    /// <summary>
    /// Both origins read the same digits: six over the shared secret, in
    /// a place neither the network nor we control. Two collaborators who
    /// read them to each other ARE a man-in-the-middle resistance proof.
    /// </summary>
    public string VerificationCode { get; }

    /// <summary>
    /// Both sides must pass the same session, users, connection ids and keys in offer/answer order,
    /// not local/remote order, or the transcripts differ and no packet ever opens.
    /// </summary>
    public PeerCrypto(ECDiffieHellman local, byte[] remotePublicKey, bool offerer,
        string sessionId, string offerUser, string answerUser,
        byte[] offerConnection, byte[] answerConnection, byte[] offerKey, byte[] answerKey)
    {
        using var remote = ECDiffieHellman.Create();
        remote.ImportSubjectPublicKeyInfo(remotePublicKey, out _);
        // Only P-256 keys are accepted; a peer key of another size or curve family is refused
        // before any secret is derived.
        if (remote.KeySize != 256) throw new CryptographicException("Unexpected key size.");
        var shared = local.DeriveRawSecretAgreement(remote.PublicKey);

        // The complete transcript, in a fixed order, length-prefixed so no
        // two different transcripts can produce the same bytes: protocol,
        // session, both users, both connection ids, both keys. Both origins
        // compute the same; a substituted key (relay or anyone else) changes
        // the keys; authentication then fails and the peer is dead.
        using var transcript = new MemoryStream();
        // Each field is a 4-byte big-endian length followed by its bytes, so "ab"+"c" and "a"+"bc"
        // hash differently.
        static void put(byte[] bytes, MemoryStream to)
        {
            Span<byte> n = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(n, bytes.Length);
            to.Write(n);
            to.Write(bytes);
        }
        put(Encoding.UTF8.GetBytes(Protocol), transcript);
        put(Encoding.UTF8.GetBytes(sessionId), transcript);
        put(Encoding.UTF8.GetBytes(offerUser), transcript);
        put(Encoding.UTF8.GetBytes(answerUser), transcript);
        put(offerConnection, transcript);
        put(answerConnection, transcript);
        put(offerKey, transcript);
        put(answerKey, transcript);
        var sessionKey = SHA256.HashData(transcript.ToArray());

        // 68 bytes: 32 for the offerer's key, 32 for the answerer's key and the last 4 for the
        // verification code.
        var keys = HKDF.DeriveKey(
            HashAlgorithmName.SHA256, shared, 68,
            sessionKey, Encoding.UTF8.GetBytes(Protocol + " keys"));
        CryptographicOperations.ZeroMemory(shared);

        var offererKey = keys.AsSpan(0, 32).ToArray();
        var answererKey = keys.AsSpan(32, 32).ToArray();
        // Six decimal digits from the last four derived bytes.
        var reading = BinaryPrimitives.ReadUInt32BigEndian(keys.AsSpan(64)) % 1000000u;
        VerificationCode = reading.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        // Each side's key is the other side's receive key: a packet can
        // never pass as its own echo.
        _send = new AesGcm(offerer ? offererKey : answererKey, TagSize);
        _receive = new AesGcm(offerer ? answererKey : offererKey, TagSize);
        CryptographicOperations.ZeroMemory(keys);
        CryptographicOperations.ZeroMemory(offererKey);
        CryptographicOperations.ZeroMemory(answererKey);
        // The direction sits in the first four nonce bytes and the packet number in the last
        // eight, so the two sides' nonces never collide even at the same number.
        _sendDirection = offerer ? 1u : 2u;
        _receiveDirection = offerer ? 2u : 1u;

        _localConnection = offerer ? offerConnection : answerConnection;
        _remoteConnection = offerer ? answerConnection : offerConnection;
    }

    public byte[] Seal(byte type, ReadOnlySpan<byte> plaintext)
    {
        // The first packet sent is number 1; receivers reject number 0, so the counter's starting
        // value is never put on the wire.
        var number = (ulong)Interlocked.Increment(ref _nextPacket);
        var packet = new byte[HeaderSize + plaintext.Length + TagSize];
        packet[0] = Magic; packet[1] = Version; packet[2] = type;
        // The header carries the receiver's connection id, which is what the other side's IsFor
        // compares against its own local id.
        _remoteConnection.CopyTo(packet.AsSpan(4));
        BinaryPrimitives.WriteUInt64BigEndian(packet.AsSpan(12), number);
        Span<byte> nonce = stackalloc byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(nonce, _sendDirection);
        BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], number);
        _send.Encrypt(nonce, plaintext,
            packet.AsSpan(HeaderSize, plaintext.Length),
            packet.AsSpan(HeaderSize + plaintext.Length, TagSize),
            packet.AsSpan(0, HeaderSize));
        return packet;
    }

    /// <summary>A quick filter so mail for some other room or someone
    /// else's call is dropped before any decryption work is spent.</summary>
    public bool IsFor(ReadOnlySpan<byte> packet)
        => packet.Length >= 20 + 16 &&
           packet[0] == Magic && packet[1] == Version &&
           packet.Slice(4, 8).SequenceEqual(_localConnection);

    /// <summary>Decrypts, or returns null for anything that is not
    /// authentic — and for anything already seen: a replayed packet is
    /// rejected before the caller ever sees it.</summary>
    public byte[]? Open(ReadOnlySpan<byte> packet, out byte type)
    {
        type = 0;
        if (!IsFor(packet)) return null;
        var number = BinaryPrimitives.ReadUInt64BigEndian(packet.Slice(12));
        // This first check only reads the window without marking it, so a packet that later fails
        // authentication leaves no trace.
        if (number == 0 || IsReplay(number, false)) return null;

        var plaintext = new byte[packet.Length - HeaderSize - TagSize];
        Span<byte> nonce = stackalloc byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(nonce, _receiveDirection);
        BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], number);
        try
        {
            _receive.Decrypt(nonce, packet.Slice(HeaderSize, plaintext.Length),
                packet.Slice(HeaderSize + plaintext.Length, TagSize),
                plaintext, packet.Slice(0, HeaderSize));
        }
        catch (AuthenticationTagMismatchException) { return null; }
        // Marked ONLY now that it is authentic: a forged packet with an
        // enormous number must not be able to shut the window.
        if (IsReplay(number, true)) return null;
        type = packet[2];
        return plaintext;
    }

    readonly object _replayLock = new();

    bool IsReplay(ulong number, bool mark)
    {
        lock (_replayLock)
        {
            // The first authentic number seeds the window with itself as the highest, whatever its
            // value.
            if (!_any) { if (mark) { _any = true; _highest = number; _window = 1; } return false; }
            if (number > _highest)
            {
                if (mark)
                {
                    var shift = number - _highest;
                    // A jump of 64 or more clears all history; only the new highest remains
                    // marked, and the shift stays under 64 so it is defined.
                    _window = shift >= 64 ? 1 : ((_window << (int)shift) | 1);
                    _highest = number;
                }
                return false;
            }
            // Example: highest 100, number 90 is 10 behind and uses bit 10; number 36 is 64 behind
            // and is rejected as too old.
            var behind = _highest - number;
            if (behind >= 64) return true;
            var bit = 1UL << (int)behind;
            if ((_window & bit) != 0) return true;
            if (mark) _window |= bit;
            return false;
        }
    }

    public void Dispose()
    {
        _send.Dispose();
        _receive.Dispose();
    }
}
