/*
 * Immutable records holding MIDI mapping ranges, saved device parameters, and placements and
 * keyframes in a mix space; they carry data only.
 */
using System.Collections.Generic;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public readonly record struct MidiMapRange(double Min, double Max, bool Toggle, bool Stepped);

public sealed record AutoMixSavedDevice(
    string Type,
    string? Name,
    Dictionary<string, double> Params);

public sealed record MixSpacePlacement(
    ulong TrackId,
    ulong? DeviceId,
    double Azimuth,
    double Distance,
    double Height,
    double Width);

/// <summary>
/// Every field but Beat defaults to null, so a keyframe can be built from a beat alone.
/// </summary>
public sealed record MixSpaceKeyframe(
    double Beat,
    double? Azimuth = null,
    double? Distance = null,
    double? Height = null,
    double? Width = null,
    string? Ease = null);
