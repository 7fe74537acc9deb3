namespace AlsaFen.Core;

/// <summary>The energy density and loudness measurements of one arrangement section,
/// together with the energy target it should sit at, when one applies.</summary>
public sealed record SectionEnergy(
    ulong MarkerId,
    string Name,
    SectionKind Kind,
    double Start,
    double Length,
    double Energy,
    int Layers)
{
    /// <summary>The section's exclusive end, seconds.</summary>
    public double End => Start + Length;

    /// <summary>The integer energy band 0–100 the note is quoted by.</summary>
    public int Percent => (int)Math.Round(Energy * 100.0);

    /// <summary>Measured perceived loudness 0–1, or -1 when unmeasured.</summary>
    public double Loudness { get; init; } = -1.0;

    /// <summary>The loudness integer band 0–100 the note is quoted by.</summary>
    public int LoudnessPercent => (int)Math.Round(Math.Max(0.0, Loudness) * 100.0);

    /// <summary>True when the section has a loudness measurement behind it.</summary>
    public bool Measured { get; init; } = false;

    /// <summary>Measured integrated loudness of the section, LUFS. NaN when the
    /// section has no usable measurement.</summary>
    public double Lufs { get; init; } = double.NaN;

    /// <summary>The loudness of the reference arrangement at this section, or -1
    /// when no reference exists.</summary>
    public double ReferenceLoudness { get; init; } = -1.0;

    /// <summary>The energy density 0–1 the section should sit at, or -1 when
    /// untargeted. <see cref="TargetSource"/> records where it came from.</summary>
    public double Target { get; init; } = -1.0;

    /// <summary>Which source produced <see cref="Target"/>: None = untargeted.</summary>
    public EnergyTargetSource TargetSource { get; init; } = EnergyTargetSource.None;

    /// <summary>True when a target exists.</summary>
    public bool HasTarget => Target >= 0.0;

    /// <summary>The target integer band 0–100.</summary>
    public int TargetPercent => (int)Math.Round(Math.Max(0.0, Target) * 100.0);

    /// <summary>True when the realized energy misses its target by more than 0.15.</summary>
    public bool MissesTarget => HasTarget && Math.Abs(Energy - Target) > 0.150000001;

    /// <summary>The note line this entry came from, or null when the section
    /// carries no note.</summary>
    public string? Note { get; init; }
}
