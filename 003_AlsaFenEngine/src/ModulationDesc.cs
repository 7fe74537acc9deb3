/*
 * Immutable modulation link between a source and a target track/device pair; RangeMin and RangeMax
 * default to 0 and 1.
 */
namespace AlsaFen.Engine;

public sealed record ModulationDesc(
    ulong Id,
    ulong SourceTrackId,
    ulong SourceDeviceId,
    ulong TargetTrackId,
    ulong TargetDeviceId,
    int Param,
    float Depth,
    int SourceOutput = 0,
    bool Absolute = false,
    float RangeMin = 0f,
    float RangeMax = 1f);
