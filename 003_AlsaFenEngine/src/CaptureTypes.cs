using System;
using System.Collections.Generic;

namespace AlsaFen.Engine;

/// <summary>
/// A captured MIDI event in the engine's own clock (seconds) and beat space, as
/// the UI expects it. Carries its own kind + value so MIDI 2.0 per-note events
/// round-trip without loss.
/// </summary>
/// <param name="Clock">The engine stream's sample clock at capture time.</param>
/// <param name="Beat">The timeline beat at capture time (UI/musical).</param>
/// <param name="Data1">Note number (note/poly-pressure) or controller/program number.</param>
/// <param name="Data2">MIDI 1.0 velocity / controller value.</param>
/// <param name="Playing">Whether the engine was playing at capture — UI gate.</param>
/// <param name="Seconds">Engine-clock time of the event in seconds (UI widget timeline).</param>
public readonly record struct CapturedMidiEvent(double Clock, double Beat, ulong TrackId, ulong Generation, byte Status, byte Data1, byte Data2, bool Playing, double Seconds = 0.0)
{
    /// <summary>Event type. Defaults to <see cref="MidiEventKind.Midi1"/> for the legacy
    /// 3-byte constructor; per-note/pitch-bend/controller MIDI 2.0 events carry their kind here.</summary>
    public MidiEventKind Kind { get; init; } = MidiEventKind.Midi1;

    /// <summary>Widened value (meaning depends on <see cref="Kind"/>). Zero for legacy MIDI 1.0.</summary>
    public uint Value { get; init; }

    /// <summary>True for the per-note MIDI 2.0 kinds.</summary>
    public bool IsPerNote => Kind >= MidiEventKind.PolyAftertouch;

    /// <summary>Note-on velocity / per-note controller value scaled to 16 bits.</summary>
    public ushort Velocity16 => Midi2.Velocity16(Status, Data2, Kind, Value);

    /// <summary>The widened value scaled to 32 bits.</summary>
    public uint Value32 => Midi2.Value32(Status, Data1, Data2, Kind, Value);

    /// <summary>Note-on: status 0x90..0x9F with non-zero velocity.</summary>
    public bool IsNoteOn => (Status & 0xF0) == 0x90 && Data2 > 0;

    /// <summary>Note-off: status 0x80..0x8F, or note-on with zero velocity (MIDI convention).</summary>
    public bool IsNoteOff => (Status & 0xF0) == 0x80 || ((Status & 0xF0) == 0x90 && Data2 == 0);

    /// <summary>Channel nibble (0–15).</summary>
    public int Channel => Status & 0x0F;
}

/// <summary>
/// A read of the running engine's MIDI-in capture buffer, in the UI's terms.
/// </summary>
/// <param name="Dropped">Count of events dropped due to capture-buffer contention.</param>
/// <param name="Seconds">Engine-clock time of the read in seconds; 0 when not known.</param>
public sealed record MidiCaptureRead(IReadOnlyList<CapturedMidiEvent> Events, double Clock, ulong Generation, ulong Dropped, double Seconds = 0);

/// <summary>
/// One producer/processor type the engine can instantiate — what authoring
/// layers feed the plugin add-entry list.
/// </summary>
/// <param name="Id">Registry id; pass it back to create an instance.</param>
/// <param name="Name">Friendly display name.</param>
public sealed record DeviceTypeInfo(string Id, string Name);

/// <summary>
/// One runtime parameter of a live device instance — what the UI needs to
/// render a control (number+unit for continuous params, a label list for enums).
/// </summary>
/// <param name="Index">Stable 0-based index.</param>
/// <param name="Id">Parameter id.</param>
/// <param name="Name">Display name.</param>
/// <param name="Unit">Unit string such as <c>"dB"</c>; empty for enum/bool params.</param>
/// <param name="Min">Minimum value (inclusive).</param>
/// <param name="Max">Maximum value (inclusive).</param>
/// <param name="DefaultValue">Default value, inside [Min, Max].</param>
/// <param name="Kind">Continuous / enum / bool classification.</param>
/// <param name="Logarithmic">Log scaling hint (typical for dB ranges).</param>
/// <param name="EnumLabels">Display labels for an enum param (one per integer value), empty for continuous/bool.</param>
public sealed record DeviceParamInfo(
    int Index, string Id, string Name, string Unit,
    float Min, float Max, float DefaultValue,
    DeviceParamKind Kind, bool Logarithmic,
    IReadOnlyList<string> EnumLabels);

/// <summary>
/// A hardware MIDI output port the engine can open — what the UI's instrument-
/// host device picker lists.
/// </summary>
/// <param name="Id">Stable port id; pass it back to open the port.</param>
/// <param name="Name">Friendly display name.</param>
/// <param name="Midi2">True when this endpoint advertises UMP (MIDI 2.0) native support.</param>
public sealed record MidiOutputInfo(string Id, string? Name, bool Midi2 = false);
