/*
 * Immutable track settings; defaults: volume 1, pan 0, flags false, output 0.
 */
namespace AlsaFen.Engine;

public readonly record struct TrackDescriptor(
    ulong Id,
    TrackKind Kind,
    float Volume = 1f,
    float Pan = 0f,
    bool Mute = false,
    bool Solo = false,
    bool Arm = false,
    ulong Output = 0);
