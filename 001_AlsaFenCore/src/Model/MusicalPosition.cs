using System;
using System.Globalization;

namespace AlsaFen.Core.Model;

/// <summary>
/// A song position as bar, beat and sixteenth, each counted from 1 ("5. 2. 3"); the beat is the
/// time signature's beat (a quarter in 4/4, an eighth in 6/8). Positions are in quarter-note
/// beats elsewhere.
/// </summary>
public readonly record struct MusicalPosition(int Bar, int Beat, int Sixteenth)
{
    private static double BeatLength(TimeSignature sig) => 4.0 / Math.Max(1, sig.Denominator);
    private static double BarLength(TimeSignature sig) => sig.BeatsPerBar > 0 ? sig.BeatsPerBar : 4;

    /// <summary>The position of a beat (quarter notes from the song start).</summary>
    public static MusicalPosition FromBeats(double beats, TimeSignature sig)
    {
        // A hair added so values a rounding error short of a line land on it.
        beats += 1e-9;
        double bar = Math.Floor(beats / BarLength(sig));
        double inBar = beats - bar * BarLength(sig);
        double beat = Math.Floor(inBar / BeatLength(sig));
        double sixteenth = Math.Floor((inBar - beat * BeatLength(sig)) / 0.25);
        return new((int)bar + 1, (int)beat + 1, (int)sixteenth + 1);
    }

    /// <summary>Back to quarter-note beats.</summary>
    public double ToBeats(TimeSignature sig) =>
        (Bar - 1) * BarLength(sig) + (Beat - 1) * BeatLength(sig) + (Sixteenth - 1) * 0.25;

    public override string ToString() => $"{Bar}. {Beat}. {Sixteenth}";

    /// <summary>A length as whole bars, beats and sixteenths counted from 0 ("1. 2. 0").</summary>
    public static string FormatLength(double beats, TimeSignature sig)
    {
        var p = FromBeats(Math.Max(0, beats), sig);
        return $"{p.Bar - 1}. {p.Beat - 1}. {p.Sixteenth - 1}";
    }

    /// <summary>
    /// Reads "bar. beat. sixteenth" (dots, spaces or colons between; trailing parts may be left
    /// out) as a position; with <paramref name="relative"/> the parts count from 0 as a length.
    /// </summary>
    public static double? Parse(string text, TimeSignature sig, bool relative = false)
    {
        var parts = text.Split(['.', ':', ' ', ','], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is 0 or > 3) return null;
        var values = new double[3];
        for (int i = 0; i < 3; i++)
        {
            if (i >= parts.Length) { values[i] = relative ? 0 : 1; continue; }
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return null;
        }
        double origin = relative ? 0 : 1;
        if (!relative && (values[1] < 1 || values[2] < 1)) return null;
        return (values[0] - origin) * BarLength(sig) + (values[1] - origin) * BeatLength(sig) + (values[2] - origin) * 0.25;
    }

    /// <summary>Reads a position ("bar. beat. sixteenth").</summary>
    public static bool TryParse(string text, TimeSignature sig, out MusicalPosition position)
    {
        position = default;
        if (Parse(text, sig) is not { } beats) return false;
        position = FromBeats(beats, sig);
        return true;
    }
}
