using System;

namespace AlsaFen.Core.Editing;

/// <summary>How much clip-gain automation may substitute for a fader move.</summary>
public sealed record ClipLevelOptions
{
    /// <summary>Target RMS, dBFS.</summary>
    public double? TargetDb { get; init; }

    /// <summary>Largest non-negative gain, dB.</summary>
    public double MaxGainDb { get; init; } = 12;

    /// <summary>
    /// Returns the same instance when the values are in range; otherwise it throws.
    /// </summary>
    public ClipLevelOptions Validated()
    {
        // A null target is accepted; only a given target has to be finite and within −60…0 dBFS.
        if (TargetDb is { } target && (!double.IsFinite(target) || target is < -60 or > 0))
        {
            throw new ArgumentException("Target level must be −60…0 dBFS RMS.");
        }

        // Gain is capped at 24 dB and may not be negative or NaN.
        if (!double.IsFinite(MaxGainDb) || MaxGainDb < 0 || MaxGainDb > 24)
        {
            throw new ArgumentException("Largest clip gain must be 0…24 dB.");
        }

        return this;
    }
}

/// <summary>Absolute display level analysis.</summary>
public sealed record ClipLevelMeasurement(double RmsDb, double PeakDb, double SoundingSeconds)
{
    /// <summary>No audible material.</summary>
    public static readonly ClipLevelMeasurement Silence = new(double.NegativeInfinity, double.NegativeInfinity, 0);

    /// <summary>True when there is no meaningful RMS.</summary>
    public bool IsSilent => !double.IsFinite(RmsDb);
}

/// <summary>
/// Per-clip result; the level fields are left null when no measurement or gain applies.
/// </summary>
public sealed record ClipLevelEntry(
  ulong TrackId,
  ulong ClipId,
  string Name,
  ClipLevelStatus Status,
  double? BeforeDb = null,
  double? AfterDb = null,
  double ChangeDb = 0,
  double? GainDb = null);
