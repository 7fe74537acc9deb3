/*
 * Builds the fixed catalogue of factory grooves: swing and MPC entries as two-step patterns with
 * one delayed off-step, four hand-written four-step patterns, and two one-step humanize entries
 * that rely only on random jitter; Find looks one up by name.
 */
namespace AlsaFen.Core.Model;

/// The factory catalogue (ls 0989): swing amounts — 50–75 % on 8 and 16,
/// 50–75 (MPC-style accents) on 16, and HUMANIZE random-timing presets.
/// Whole model, no UI.
public static class FactoryGrooves {
    /// <summary>
    /// The off-step's offset is percent / 50 − 1 steps, so 50 gives 0 and 66 gives 0.32 steps,
    /// which at base 0.5 is 0.16 beat; accentOff scales only that off-step, and every entry gets id
    /// 0.
    /// </summary>
    private static GrooveModel Swing(string name, double baseBeats, double percent,
        double accentOff = 1) => new(0, name, baseBeats, [0, Math.Round(percent / 50 - 1, 4)], [1, accentOff]);

    /// Hand-authored factory grooves (ls 0996): a few fixed step patterns
    /// with their own accents.
    private static GrooveModel Pattern(string name, double baseBeats,
        double[] timing, double[] accent) => new(0, name, baseBeats,
            [.. timing], [.. accent]);

    public static IReadOnlyList<GrooveModel> All { get; } = [
        Swing("Swing 8 – 55%", 0.5, 55),
        Swing("Swing 8 – 60%", 0.5, 60),
        Swing("Swing 8 – 66%", 0.5, 66),
        Swing("Swing 8 – 71%", 0.5, 71),
        Swing("Swing 16 – 54%", 0.25, 54),
        Swing("Swing 16 – 58%", 0.25, 58),
        Swing("Swing 16 – 62%", 0.25, 62),
        Swing("Swing 16 – 66%", 0.25, 66),
        Swing("Swing 16 – 71%", 0.25, 71),
        Swing("MPC 16 – 58%", 0.25, 58, 0.82),
        Swing("MPC 16 – 62%", 0.25, 62, 0.80),
        Swing("MPC 16 – 66%", 0.25, 66, 0.78),
        Swing("Shuffle 8 (Triplet)", 0.5, 66.67, 0.85),
        Pattern("Psy Rolling 16", 0.25,
            [0, 0.03, 0.015, -0.02], [1, 0.72, 0.86, 0.80]),
        Pattern("Laid Back 16", 0.25,
            [0.02, 0.06, 0.03, 0.07], [1, 0.75, 0.90, 0.72]),
        Pattern("Hip-Hop Lazy 16", 0.25,
            [0, 0.12, 0.04, 0.16], [1, 0.70, 0.88, 0.66]),
        Pattern("Techno Drive 16", 0.25,
            [0, -0.015, 0, -0.025], [1, 0.80, 0.92, 0.85]),
        new(0, "Humanize Light", 0.25, [0], [1]) { RandomAmount = 0.25, TimingAmount = 0 },
        new(0, "Humanize Heavy", 0.25, [0], [1]) { RandomAmount = 0.7, TimingAmount = 0, VelocityAmount = 0 },
    ];

    /// <summary>
    /// Matches names ordinally and ignoring case, returns the first match in catalogue order, or
    /// null when none matches.
    /// </summary>
    public static GrooveModel? Find(string name)
        => All.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
}
