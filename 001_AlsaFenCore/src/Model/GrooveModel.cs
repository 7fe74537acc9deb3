using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

public sealed record GrooveModel(ulong Id, string Name, double Base,
    ImmutableList<double> Timing, ImmutableList<double> Accent) {
    public const int MaxSteps = 64;
    /// 0..1: how strongly to quantize onto the grid.
    public double Quantize { get; init; }
    /// Multiplier on the step offsets (0..1.5).
    public double TimingAmount { get; init; } = 1;
    public double RandomAmount { get; init; }
    public double VelocityAmount { get; init; }
    public int Steps => Timing.Count;
    public double Length => Steps * Base;

    public GrooveModel Validated() {
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 80)
            throw new ArgumentException("A groove needs a name of up to 80 characters.");
        if (!Bases.Any(i => Math.Abs(i - Base) < 1e-9))
            throw new ArgumentException("Groove base must be 1/32, 1/16, 1/8, 1/4, 1/16T or 1/8T.");
        // Timing and Accent must match in length, because Apply indexes both with the same step.
        if (Timing.Count is < 1 or > MaxSteps || Accent.Count != Timing.Count)
            throw new ArgumentException($"A groove has 1..{MaxSteps} steps with one accent each.");
        if (Timing.Any(i => !double.IsFinite(i) || i is < -0.5 or > 0.5) ||
            Accent.Any(i => !double.IsFinite(i) || i is < 0 or > 1))
            throw new ArgumentException("Step offsets are −0.5..0.5 steps, accents 0..1.");
        if (!double.IsFinite(Quantize) || Quantize is < 0 or > 1 ||
            !double.IsFinite(TimingAmount) || TimingAmount is < 0 or > 1.5 ||
            !double.IsFinite(RandomAmount) || RandomAmount is < 0 or > 1 ||
            !double.IsFinite(VelocityAmount) || VelocityAmount is < 0 or > 1)
            throw new ArgumentException("Quantize 0..100 %, Timing 0..150 %, Random 0..100 %, Velocity 0..100 %.");
        // Only the name is normalized; every other field is returned as given.
        return this with { Name = Name.Trim() };
    }

    /// Move one note the way this groove moves a grid step: quantize it
    /// toward step-times+offset (by Quantize and by the caller's amount),
    /// then velocity by the accent. Deterministic (ls 0995): `seed` picks
    /// the Random jitter, so the same notes keep their offsets; swing
    /// groove directly, humanize with a changing seed.
    public (double Time, int Velocity) Apply(double at, int velocity, double amount, int seed) {
        // Position of the note in grid steps, rounded to the nearest step; a note at 0.3 beats on
        // a 0.25 base lands on step 1.
        double steps = Math.Round(at / Base);
        double target = steps * Base;
        // Wraps the step into 0..Steps-1, and also for negative times: step -1 of a 4-step groove
        // reads index 3.
        int index = (int)(((long)steps % Steps + Steps) % Steps);
        // Quantize times the caller's amount pulls the note toward the grid; 1 snaps it onto the
        // step, 0 leaves it where it is.
        double time = at + (target - at) * Math.Clamp(Quantize * amount, 0, 1);
        time += Timing[index] * Base * TimingAmount * amount;
        // Jitter is at most a quarter step either way: Hash gives 0..1, and mapping it to -1..1
        // centres it on zero.
        if (RandomAmount > 0) time += (Hash(seed) * 2 - 1) * Base * 0.25 * RandomAmount * amount;
        // An accent of 1 leaves the velocity alone; accent 0.8 at full amount scales it to 0.8 of
        // its value.
        double gain = 1 + Math.Min(1, VelocityAmount * amount) * (Accent[index] - 1);
        // The time never goes below 0, and the velocity stays within the MIDI range 1..127.
        return (Math.Max(0, time), Math.Clamp((int)Math.Round(velocity * gain), 1, 127));
    }

    /// Deterministic 0..1 from an integer (no RNG: grooves replay
    /// identically).
    private static double Hash(int seed) {
        // Multiply, xor-shift mixing; only the low 24 bits are kept, so the result is below 1.
        uint x = (uint)seed * 0x9E3779B1u;
        x = (x ^ (x >> 15)) * 0x85EBCA77u;
        x ^= x >> 13;
        return (x & 0xFFFFFF) / (double)0x1000000;
    }

    /// A groove from a clip (ls 0994): its notes, grid-aligned. Step
    /// offsets relative to the grid, accents relative to the clip's own
    /// loudest step.
    public static GrooveModel FromOnsets(ulong id, string name, double baseBeats,
        int steps, IEnumerable<(double Time, double Velocity)> onsets) {
        var offset = new double[steps];
        var level = new double[steps];
        var count = new int[steps];
        foreach (var (time, velocity) in onsets) {
            double rounded = Math.Round(time / baseBeats);
            int index = (int)(((long)rounded % steps + steps) % steps);
            // The offset is in fractions of a step, clamped to the same ±0.5 range that Validated
            // enforces.
            offset[index] += Math.Clamp((time - rounded * baseBeats) / baseBeats, -0.5, 0.5);
            level[index] += velocity;
            count[index]++;
        }
        if (count.All(i => i == 0)) throw new ArgumentException("The clip has no notes or hits to take a groove from.");
        // Only steps with hits count here, so empty steps never set the loudest level.
        double loudest = Enumerable.Range(0, steps).Where(i => count[i] > 0).Max(i => level[i] / count[i]);
        return new GrooveModel(id, name, baseBeats,
            Enumerable.Range(0, steps).Select(i => count[i] > 0 ? Math.Round(offset[i] / count[i], 4) : 0.0).ToImmutableList(),
            // Empty steps play at full weight.
            Enumerable.Range(0, steps).Select(i => count[i] > 0 && loudest > 0
                ? Math.Round(level[i] / count[i] / loudest, 3) : 1.0).ToImmutableList()).Validated();
    }

    /// Allowed step lengths in beats: 1/32, 1/16, 1/8, 1/16T, 1/8T.
    public static readonly double[] Bases = [0.125, 0.25, 0.5, 1.0 / 6, 1.0 / 3];
}
