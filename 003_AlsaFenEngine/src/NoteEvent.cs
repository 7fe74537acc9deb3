/*
 * Immutable note value; trailing optional fields default to Chance 1.0 and zeros.
 */
namespace AlsaFen.Engine;

public readonly record struct NoteEvent(
    double Start,
    double Duration,
    byte Pitch,
    byte Velocity,
    double Chance = 1.0,
    byte VelocityRange = 0,
    byte Channel = 0,
    ushort Velocity16 = 0
);
