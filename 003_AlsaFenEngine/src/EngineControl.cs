using System.Collections.Generic;

namespace AlsaFen.Engine
{
    /// <summary>
    /// Instance identity of an effect (a device, a rack or a chain).
    /// </summary>
    public readonly record struct EffectDescriptor(
        ulong Id,
        string TypeId,
        bool Bypass = false,
        ulong RackId = 0UL,
        ulong ChainId = 0UL,
        uint Kind = 0,
        MidiZone Zone = null,
        int? ClipSlot = null);

    /// <summary>
    /// One breakpoint of an automation lane: a beat, a value and a curve.
    /// </summary>
    public readonly record struct AutomationPoint(double Beat, float Value, float Curve = 0f);

    /// <summary>
    /// A typed automation lane over one target.
    /// </summary>
    public sealed record AutomationLaneDescriptor(
        AutomationTarget Target,
        IReadOnlyList<AutomationPoint> Points,
        ulong Id = 0UL,
        int Param = 0,
        bool Enabled = true);

    /// <summary>
    /// The set of lanes that travel with one clip.
    /// </summary>
    public sealed record ClipEnvelopeDescriptor(
        double Start,
        double End,
        IReadOnlyList<AutomationLaneDescriptor> Lanes);

    /// <summary>
    /// A declared sidechain source for an effect.
    /// </summary>
    public sealed record SidechainDesc(
        ulong TargetTrackId,
        ulong TargetDeviceId,
        ulong SourceTrackId,
        SidechainTap Tap,
        float Gain);

    /// <summary>
    /// An instrument-note sidechain: a source track whose notes drive a target
    /// instrument (the "MIDI sidechain" mode).
    /// </summary>
    public sealed record MidiRouteDesc(
        ulong TargetTrackId,
        ulong TargetDeviceId,
        ulong SourceTrackId);
}
