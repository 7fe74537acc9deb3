using System.Globalization;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// The genre template the mix is checked against, guessed from the
/// stems rather than the title: the tempo, which roles are present and
/// how often they hit.
/// </summary>
public static class AutoMixGenre
{
    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>1 inside [low, high], falling to 0 across soft.</summary>
    private static double Band(double x, double low, double high, double soft)
    {
        if (x >= low && x <= high) return 1;
        // The score falls linearly outside the band. For example, with low 136 and soft 8, a tempo
        // of 132 scores 0.5, and anything 8 or more away scores 0.
        return Math.Max(0, 1 - Math.Min(Math.Abs(x - low), Math.Abs(x - high)) / soft);
    }

    /// <summary>
    /// The template with the highest score, its share of all the scores,
    /// and what the guess rested on.
    /// </summary>
    public sealed record Guess(
        string TemplateId,
        double Confidence,
        IReadOnlyList<string> Reasons);

    public static Guess? Find(double tempo, IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles)
    {
        // A tempo that is not finite or not positive would make the per-beat ratios meaningless,
        // so no guess is made.
        if (!double.IsFinite(tempo) || tempo <= 0 || stems.Count == 0) return null;

        // Beats per second, to read onsets per beat.
        double beat = tempo / 60;

        // When several stems share a role, the loudest one that is not silent speaks for it.
        AutoMixStem? Role(AutoMixRole role) => stems
            .Where(s => roles.TryGetValue(s.TrackId, out var r) && r == role && !s.Features.IsSilent)
            .MaxBy(s => s.LevelLufs);

        var kick = Role(AutoMixRole.Kick);
        var bass = Role(AutoMixRole.Bass);
        var vocal = Role(AutoMixRole.Vocal);
        var snare = Role(AutoMixRole.Snare);

        // How well the tracks present match what each genre needs, each 0 to 1.
        double four = kick == null ? 0 : Band(kick.Features.OnsetsPerSecond / beat, 0.9, 1.3, 0.5);
        double roll = bass == null ? 0 : Band(bass.Features.OnsetsPerSecond / beat, 2.5, 4.5, 1.0);
        double hasVocal = vocal == null ? 0 : 1.0;
        double hasSnare = snare == null ? 0 : Band(snare.Features.OnsetsPerSecond / beat, 0.4, 0.6, 0.3);

        var score = new Dictionary<string, double>
        {
            ["psytrance"] = 1.5 * Band(tempo, 136, 150, 8) + four + 1.5 * roll,
            ["techno"] = 1.5 * Band(tempo, 126, 140, 8) + four + 0.5 * (1 - roll) + 0.3 * (1 - hasVocal),
            ["house"] = 1.5 * Band(tempo, 116, 128, 6) + four + 0.5 * hasVocal,
            ["pop"] = 1.0 * Band(tempo, 70, 130, 15) + 1.2 * hasVocal + hasSnare + 0.5 * (1 - four),
        };
        // Confidence is the winner's share of the summed scores. A total of zero means nothing
        // matched, so there is no guess.
        double total = score.Values.Sum();
        if (total <= 0) return null;
        // If two scores tie, MaxBy keeps the first in dictionary order.
        var (id, best) = score.MaxBy(kv => kv.Value);

        var reasons = new List<string> { T($"{tempo:0} BPM") };
        if (four >= 0.5) reasons.Add("a kick on every beat");
        if (roll >= 0.5) reasons.Add("a bass rolling between the kicks");
        if (hasVocal > 0) reasons.Add("a vocal");
        if (hasSnare >= 0.5) reasons.Add("a snare on the backbeat");

        return new Guess(id, Math.Round(best / total, 2), reasons);
    }
}
