using System;

namespace AlsaFen.Engine;

/// <summary>
/// A MIDI input port as reported by the device layer: its id, display
/// name, whether it is enabled and connected, and whether it speaks MIDI 2.0.
/// </summary>
public sealed record MidiInputInfo(
    string Id, string Name, bool Enabled, bool Connected, bool Midi2 = false);

/// <summary>
/// One MIDI event together with the source it came from and that
/// source's generation. For MIDI 2.0 messages <see cref="Value"/>
/// carries the full-resolution 32-bit controller value.
/// </summary>
public readonly record struct MidiMessage(byte Status, byte Data1, byte Data2)
{
    /// <summary>
    /// Messages built without a source default to "virtual".
    /// </summary>
    public string SourceId { get; init; } = "virtual";
    public ulong SourceGeneration { get; init; }
    public MidiEventKind Kind { get; init; }
    public uint Value { get; init; }

    /// <summary>True for a virtual "source released / reset" event
    /// (status 0 in the MIDI 1.0 encoding).</summary>
    public bool IsSourceReleased => Status == 0 && Kind == MidiEventKind.Midi1;

    /// <summary>
    /// The low nibble of the status byte is the channel, 0 to 15, e.g. 0x93 gives channel 3.
    /// </summary>
    public int Channel => Status & 0x0F;
    public bool IsControlChange => (Status & 0xF0) == 0xB0;
    public bool IsNoteOn => (Status & 0xF0) == 0x90 && Data2 > 0;
    /// <summary>
    /// A note-on with velocity 0 counts as a note-off, so 0x90 with Data2 0 is never reported by
    /// IsNoteOn.
    /// </summary>
    public bool IsNoteOff => (Status & 0xF0) == 0x80
                             || ((Status & 0xF0) == 0x90 && Data2 == 0);
}

/// <summary>
/// A non-channel MIDI message received from a source, with its group and
/// receive time. SysEx messages start with F0; system real-time messages
/// have a status of F8 or above.
/// </summary>
public sealed record MidiSystemMessage(
    string SourceId,
    int Group,
    double ReceivedSeconds,
    ReadOnlyMemory<byte> Data)
{
    /// <summary>
    /// Reads the first byte without a length check, so an empty Data throws here; every message
    /// must carry at least its status byte.
    /// </summary>
    public byte Status => Data.Span[0];
    public bool IsSysEx => Status == 0xF0;
    public bool IsRealTime => Status >= 0xF8;
}

/// <summary>
/// Identity of a controller value: the source kind, the channel and the
/// controller number.
/// </summary>
public readonly record struct MidiSourceKey(
    MidiSourceKind Kind, byte Channel, byte Number);
