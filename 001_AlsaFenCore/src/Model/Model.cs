namespace AlsaFen.Core.Model;

/// <summary>
/// A meter for the transport and note snapping. The denominator is the note unit.
/// </summary>
public readonly record struct TimeSignature(int Numerator, int Denominator)
{
    /// <summary>The default bar.</summary>
    public static readonly TimeSignature FourFour = new(4, 4);

    /// <summary>The bar's length in quarter-note beats:
    /// 4/4 is 4, 6/8 is 3, 3/2 is 6.</summary>
    public double BeatsPerBar => Numerator * 4.0 / Denominator;

    /// <summary>
    /// Numerator must be 1 to 99, and the denominator a power of two from 1 to 32; a zero
    /// denominator is rejected, which keeps BeatsPerBar from dividing by zero.
    /// </summary>
    public static bool IsValid(int numerator, int denominator) =>
        numerator is >= 1 and <= 99
        && denominator is 1 or 2 or 4 or 8 or 16 or 32;

    /// <summary>
    /// Gives "6/8" for six-eight.
    /// </summary>
    public override string ToString() => $"{Numerator}/{Denominator}";
}

/// <summary>
/// The loop range, and what the transport does while it is on.
/// </summary>
public sealed record LoopRegion(bool Enabled, double Start, double End,
                                bool Skip = false, bool PunchIn = false, bool PunchOut = false)
{
    /// <summary>
    /// Nothing in this record enforces this minimum; callers must check Length against it.
    /// </summary>
    public const double MinLength = 0.0625;
    /// <summary>
    /// This is not clamped, so End before Start gives a negative length.
    /// </summary>
    public double Length => End - Start;
}

/// <summary>
/// A frozen copy of a track: the source track with its MIDI mappings and
/// modulations at freeze time.
/// </summary>
public sealed record FrozenTrack(TrackModel Source,
    System.Collections.Immutable.ImmutableList<MidiMapping> Mappings,
    System.Collections.Immutable.ImmutableList<ModulationModel> Modulations);
