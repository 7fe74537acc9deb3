namespace AlsaFen.Core.Model;

/// The Kick/Bass key check: output layout — overlap, phase, the bass and
/// kick pitch in Hz, gain, then a 64-bin profile for the kick and one for
/// the bass.
public static class KickBassCheckLayout
{
    public const string Type = "kbcheck";
    public const int Bins = 64;
    public const int Overlap = 0, Phase = 1, BassHz = 2, KickHz = 3, Gain = 4;
    /// <summary>
    /// Profiles sit back to back: the kick at 5..68, the bass at 69..132, giving 133 outputs.
    /// </summary>
    public const int KickProfile = 5, BassProfile = KickProfile + Bins;
    public const int OutputCount = BassProfile + Bins;

    /// Note name with octave and the cents offset from it (A4 = 440 Hz).
    public static (string Name, double Cents) Note(double hz)
    {
        double midi = 69 + 12 * Math.Log2(hz / 440);
        int rounded = (int)Math.Round(midi);
        // Octave is midi/12−1, so MIDI 69 gives A4; the cents lie within ±50.
        return ($"{Names[((rounded % 12) + 12) % 12]}{rounded / 12 - 1}", (midi - rounded) * 100);
    }

    /// The pair's nearest interval in semitones, centred (−6..5) so a fifth up is −5 and a fourth up 5.
    public static int Interval(double bassHz, double kickHz)
    {
        int rounded = (int)Math.Round(12.0 * Math.Log2(bassHz / kickHz));
        // Adding 18 keeps the remainder positive before centring: a fifth up (7) maps to −5.
        return ((rounded % 12) + 18) % 12 - 6;
    }

    private static readonly string[] Names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];
}
