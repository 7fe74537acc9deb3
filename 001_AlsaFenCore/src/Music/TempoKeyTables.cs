using System.Globalization;

namespace AlsaFen.Core.Music;

/// <summary>
/// Tempo and pitch arithmetic, as pure functions.
/// </summary>
public static class TempoKeyTables
{
    public static readonly string[] Keys =
        ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    /// <summary>
    /// For example, 120 bpm gives 500 ms per beat. Zero bpm gives infinity.
    /// </summary>
    public static double BeatMs(double bpm) => 60000.0 / bpm;

    /// <summary>A note's length: the fraction of a 4/4 bar it takes, dotted grows half, triplet shrinks a third.</summary>
    public static double NoteMs(double bpm, double fraction, bool dotted = false, bool triplet = false) =>
        BeatMs(bpm) * fraction * 4 * (dotted ? 1.5 : 1) * (triplet ? 2.0 / 3 : 1);

    /// <summary>A length in beats, in the chosen unit.</summary>
    public static double FromBeats(double beats, double bpm, string unit) =>
        beats * BeatMs(bpm) / (unit == "s" ? 1000 : 1);

    /// <summary>Equal temperament with A4 = 440 Hz.</summary>
    public static double NoteHz(int midi) => 440 * Math.Pow(2, (midi - 69) / 12.0);

    /// <summary>The key's fundamental in the lowest octave used, raised an octave when it falls below 34 Hz.</summary>
    public static double Fundamental(int key)
    {
        // The key is folded into 0 to 11, negatives included, and placed from MIDI 24 upward. C
        // there is about 32.7 Hz, below 34, so it is doubled.
        var frequency = NoteHz(24 + ((key % 12) + 12) % 12);
        return frequency < 34 ? frequency * 2 : frequency;
    }

    /// <summary>A time in milliseconds, rounded to whole ones.</summary>
    public static string Ms(double ms) => Math.Round(ms).ToString(CultureInfo.InvariantCulture) + " ms";
}
