using System.Buffers.Binary;

namespace AlsaFen.Engine;

/// <summary>
/// One extended MIDI message as delivered by a MIDI feed.
/// </summary>
/// <param name="SourceId">The feed the packet arrived on.</param>
/// <param name="Group">UMP group of the message.</param>
/// <param name="ReceivedSeconds">Seconds since engine start.</param>
/// <param name="Kind">Kind byte of the message.</param>
/// <param name="StreamId">Intra-buffer order.</param>
/// <param name="Data">The message bytes.</param>
public sealed record MidiExtendedMessage(
    string SourceId,
    int Group,
    double ReceivedSeconds,
    byte Kind,
    int StreamId,
    ReadOnlyMemory<byte> Data) {
    /// <summary>True for Kind 2.</summary>
    public bool IsSysEx8 => Kind == 2;

    /// <summary>The two big-endian 32-bit words of an 8-byte Kind 1
    /// message. Empty otherwise.</summary>
    public uint[] Words {
        // Only a Kind 1 message of exactly 8 bytes yields words; any other length or kind returns
        // an empty array. A new array is built on every read, so callers should cache it rather
        // than index the property repeatedly.
        get => Kind == 0x01 && Data.Length == 8
            ? [BinaryPrimitives.ReadUInt32BigEndian(Data.Span[..4]),
               BinaryPrimitives.ReadUInt32BigEndian(Data.Span[4..])]
            : [];
    }
}
