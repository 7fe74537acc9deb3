/*
 * Holds the settings for slicing audio and shuffling the slices, with defaults such as a
 * quarter-beat grid, one bar and eight slices. Validated checks the ranges and returns a copy,
 * throwing ArgumentException at the first value out of range.
 */
namespace AlsaFen.Core;
using AlsaFen.Engine;
/// <summary>Settings for slicing audio and shuffling the slices.</summary>
public sealed record SliceShuffleOptions {
    public SliceMode Mode { get; init; }
    public double GridBeats { get; init; } = 0.25;
    public double Sensitivity { get; init; } = 0.5;
    public int Bars { get; init; } = 1;
    public int Count { get; init; } = 8;
    public ShuffleOrder Order { get; init; } = ShuffleOrder.Random;
    public double Amount { get; init; } = 1;
    public int AnchorEvery { get; init; }
    public double ReverseChance { get; init; }
    public double RepeatChance { get; init; }
    public double DropChance { get; init; }
    public double PitchChance { get; init; }
    public double PitchRange { get; init; } = 12;
    public double GainChance { get; init; }
    public double GainRange { get; init; } = 6;
    public int? Seed { get; init; }
    public SliceShuffleOptions Validated() {
        // Rejects NaN and infinities as well as values outside 0…1, so 1.5 throws while 0 and 1
        // pass unchanged.
        double Chance(double v, string name) => double.IsFinite(v) && v is >= 0 and <= 1
            ? v : throw new ArgumentException($"{name} must be 0…1.");
        if (Bars is < 1 or > 64) throw new ArgumentException("Bars must be 1…64.");
        if (Count is < 2 or > 256) throw new ArgumentException("Count must be 2…256.");
        // Zero, the default, is accepted.
        if (AnchorEvery is < 0 or > 64) throw new ArgumentException("Anchor every must be 0…64.");
        // The IsFinite test matters because NaN fails both range comparisons and would otherwise
        // pass.
        if (!double.IsFinite(PitchRange) || PitchRange is < 1 or > 24)
            throw new ArgumentException("Pitch range must be 1…24 semitones.");
        if (!double.IsFinite(GainRange) || GainRange is < 0.5 or > 48)
            throw new ArgumentException("Gain range must be 0.5…48 dB.");
        // The integer and range checks run before these chance checks; Mode, GridBeats,
        // Sensitivity and Seed are returned unchecked.
        return this with {
            Amount = Chance(Amount, "Amount"),
            ReverseChance = Chance(ReverseChance, "Reverse chance"),
            RepeatChance = Chance(RepeatChance, "Repeat chance"),
            DropChance = Chance(DropChance, "Drop chance"),
            PitchChance = Chance(PitchChance, "Pitch chance"),
            GainChance = Chance(GainChance, "Gain chance"),
        };
    }
}
