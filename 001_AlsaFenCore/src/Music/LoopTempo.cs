using System.Globalization;
using System.Text.RegularExpressions;

namespace AlsaFen.Core.Music;

/// <summary>
/// The tempo of a loop, read from its file name when the name carries one
/// (<c>loop_128bpm_c_am.wav</c>, <c>drums bpm 90.wav</c>), else fitted to the loop's
/// length. The name says what the producer meant; the detected tempo is only a
/// fallback, because it can be a harmonic of the real one.
/// </summary>
public static partial class LoopTempo
{
    /// <summary>The range a tempo fitted to a loop's length, or taken from analysis, must lie in.</summary>
    public const double MinBpm = 60;

    public const double MaxBpm = 200;

    /// <summary>
    /// <c>bpm 90</c>, <c>90bpm</c>, <c>loop_128bpm_c_am</c>, <c>drumloop 174 bpm A</c>.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9.])(\d{2,3}(?:[.,]\d{1,2})?)\s*[-_ ]?\s*bpm|bpm\s*[-_ ]?\s*(\d{2,3}(?:[.,]\d{1,2})?)(?![0-9])", RegexOptions.IgnoreCase)]
    private static partial Regex BpmInName();

    /// <summary>The tempo a file name carries, or nothing when it names none in range.</summary>
    public static double? BpmFromName(string name)
    {
        // The lookarounds stop the digits from being the tail or head of a longer number.
        var m = BpmInName().Match(name);
        if (!m.Success) return null;
        // A comma decimal, as in 92,5, is read as 92.5.
        var text = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Replace(',', '.');
        // A named tempo may lie from 40 to 300, wider than the range for fitted tempos.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var bpm)
            && bpm is >= 40 and <= 300 ? bpm : null;
    }

    /// <summary>How far apart two tempos are, counted in doublings.</summary>
    internal static double TempoDistance(double a, double b) => Math.Abs(Math.Log2(a / b));

    /// <summary>
    /// The best guess for a loop's grid: named tempo (taken as-is), else a whole count
    /// of bars whose tempo agrees with the detected one, else the detected tempo, else
    /// the whole count of bars nearest to the detected or the project's tempo.
    /// </summary>
    public static LoopTempoGuess? Guess(string path, double seconds, double? analysisBpm, double projectTempo)
    {
        // Clips shorter than a quarter second, and NaN or infinite lengths, get no guess, so the
        // tempo divisions below never see a near-zero length.
        if (!double.IsFinite(seconds) || seconds < 0.25) return null;

        // A tempo in the name wins over everything. The length is rounded to a quarter beat, so 8
        // s at 120 bpm gives 16, and 8.1 s gives 16.25.
        if (BpmFromName(Path.GetFileNameWithoutExtension(path)) is { } named)
            return new LoopTempoGuess(named, Math.Round(seconds * named / MinBpm * 4) / 4, "name", IsLoop: true);

        // Candidates are ranked against the detected tempo when there is one. Otherwise they are
        // ranked against the project's tempo.
        var target = analysisBpm is > 0 ? analysisBpm.Value : projectTempo;

        // Each power-of-two bar count, taken as 4 beats a bar, implies a tempo. For example, 4
        // bars in 8 s is 16 beats at 120 bpm. Only tempos from MinBpm to MaxBpm are kept.
        var candidates = new[] { 1, 2, 4, 8, 16, 32 }
            .Select(bars => (Bars: bars * 4.0, Bpm: bars * 4 * 60 / seconds))
            .Where(c => c.Bpm is >= MinBpm and <= MaxBpm)
            .OrderBy(c => TempoDistance(c.Bpm, target)).ToList();

        // A whole count of bars whose tempo agrees with the detected one, or with its
        // half or double, is taken over the detected tempo itself.
        var counted = analysisBpm is > 0
            ? candidates.Where(c => new[] { 0.5, 1, 2 }.Any(k => Math.Abs(c.Bpm / (analysisBpm.Value * k) - 1) < 0.03))
                .OrderBy(c => TempoDistance(c.Bpm, projectTempo)).ToList()
            : [];

        // A length-derived match is marked exact only for clips of a second or more.
        if (counted.Count > 0)
            return new(Math.Round(counted[0].Bpm, 2), counted[0].Bars, "length", IsLoop: seconds >= 1);

        // The detected tempo is used only inside the fitting range. Its length is left unrounded.
        if (analysisBpm is >= MinBpm and <= MaxBpm)
            return new(Math.Round(analysisBpm.Value, 2), seconds * analysisBpm.Value / MinBpm, "analysis");

        // This is null when no bar count gives an in-range tempo, such as a very long or very
        // short clip.
        return candidates.Count > 0
            ? new(Math.Round(candidates[0].Bpm, 2), candidates[0].Bars, "length")
            : null;
    }
}

/// <summary>A loop's grid: its tempo, its length at that tempo, where the tempo came from and whether it is certain.</summary>
public sealed record LoopTempoGuess(
    double Bpm,
    double Beats,
    string Source,
    bool IsLoop = false);
