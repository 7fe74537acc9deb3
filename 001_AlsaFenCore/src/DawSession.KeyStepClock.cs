using System.Collections.Immutable;
using System.Globalization;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── KeyStep clock ──────────────

    /// <summary>The MIDI real-time status bytes the KeyStep link follows: clock, start, continue and stop.</summary>
    private const byte MidiClockStatus = 0xF8, MidiStartStatus = 0xFA, MidiContinueStatus = 0xFB, MidiStopStatus = 0xFC;
}
