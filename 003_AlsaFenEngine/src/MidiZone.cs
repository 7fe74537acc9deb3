namespace AlsaFen.Engine;

/// <summary>
/// A key and velocity range with fade widths at each edge.
/// </summary>
public sealed record MidiZone(
    int KeyLow = 0,
    int KeyHigh = 127,
    int VelocityLow = 1,
    int VelocityHigh = 127,
    int KeyFadeLow = 0,
    int KeyFadeHigh = 0,
    int VelocityFadeLow = 0,
    int VelocityFadeHigh = 0);
