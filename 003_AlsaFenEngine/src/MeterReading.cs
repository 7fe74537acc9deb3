/*
 * Immutable per-channel peak, RMS and true-peak levels, left and right.
 */
namespace AlsaFen.Engine;

public readonly record struct MeterReading(
    float PeakLeft,
    float PeakRight,
    float RmsLeft,
    float RmsRight,
    float TruePeakLeft,
    float TruePeakRight);
