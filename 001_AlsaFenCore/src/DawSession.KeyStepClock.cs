namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── KeyStep clock ──────────────

    /// <summary>The MIDI real-time status bytes the KeyStep link follows: clock, start, continue and stop.</summary>
    private const byte MidiClockStatus = 0xF8, MidiStartStatus = 0xFA, MidiContinueStatus = 0xFB, MidiStopStatus = 0xFC;
}
