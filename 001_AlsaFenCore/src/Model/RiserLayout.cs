/*
 * Fixed output indices and option codes for the riser clip, plus curves that turn progress into a
 * 0–1 sweep value for each type.
 */
using System;

namespace AlsaFen.Core.Model;

/// <summary>Stable output layout for the Riser utility clip.</summary>
public static class RiserLayout
{
    public const string Type = "riser";
    public static readonly string[] TypeNames = ["Rise", "Fall", "Rise-Fall", "Impact"];
    public static readonly double[] RateBeats = [2, 1, 0.5, 1.0 / 3.0, 0.25, 1.0 / 6.0, 0.125, 1.0 / 16.0];
    public const int Progress = 0, Cutoff = 1, Pitch = 2, GateRate = 3, Level = 4;
    public const int LengthSeconds = 5, LengthBeats = 6, RollRate = 7, Tempo = 8, OutputCount = 9;
    public const int Rise = 0, Fall = 1, RiseFall = 2, ImpactOnly = 3;
    public const int Saw = 0, Square = 1, Sine = 2, Supersaw = 3, Shepard = 4;
    public const int LowPass = 0, BandPass = 1, HighPass = 2;

    /// <summary>
    /// Raises clamped progress to the power 2^(2·curve). A curve of −1 gives exponent 0.25, 0 is
    /// linear and 1 gives exponent 4, so p=0.5 with curve=1 yields 0.0625.
    /// </summary>
    public static double Shape(double p, double curve)
        => Math.Pow(Math.Clamp(p, 0, 1), Math.Pow(2.0, 2.0 * Math.Clamp(curve, -1, 1)));

    /// <summary>
    /// Fall mirrors Rise in both time and curve, RiseFall peaks at p=0.5, ImpactOnly stays at 0,
    /// and any other type falls back to Rise.
    /// </summary>
    public static double Sweep(int type, double p, double curve)
    {
        p = Math.Clamp(p, 0, 1);
        return type switch
        {
            Fall => Shape(1.0 - p, -curve),
            RiseFall => p < 0.5 ? Shape(p * 2, curve) : Shape((1.0 - p) * 2, curve),
            ImpactOnly => 0,
            _ => Shape(p, curve)
        };
    }
}
