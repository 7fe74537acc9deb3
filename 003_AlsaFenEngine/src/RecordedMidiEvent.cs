namespace AlsaFen.Engine;

public readonly record struct RecordedMidiEvent(
    double Beat, ulong TrackId, byte Status, byte Data1, byte Data2)
{
    public MidiEventKind Kind { get; init; } = MidiEventKind.Midi1;

    public uint Value { get; init; }

    public bool IsPerNote => Kind >= MidiEventKind.PolyPressure;

    /// <summary>
    /// The 16-bit velocity played for this event, resolved through
    /// Midi2.Velocity16 from the status, Data2, kind and value.
    /// </summary>
    public ushort Velocity16 => Midi2.Velocity16(Status, Data2, Kind, Value);

    /// <summary>
    /// TrackId 0 with Status 0 marks a marker rather than MIDI data; Data1 1, 2 or 3 selects pass
    /// end, pass start or overflow.
    /// </summary>
    public bool IsPassEnd => TrackId == 0 && Status == 0 && Data1 == 1;

    public bool IsPassStart => TrackId == 0 && Status == 0 && Data1 == 2;

    public bool IsOverflow => TrackId == 0 && Status == 0 && Data1 == 3;

    public bool IsNoteOn => (Status & 0xF0) == 0x90 && Data2 > 0;

    /// <summary>
    /// A note-on with velocity zero counts as a note-off, never as IsNoteOn.
    /// </summary>
    public bool IsNoteOff => (Status & 0xF0) == 0x80 || (Status & 0xF0) == 0x90 && Data2 == 0;
}
