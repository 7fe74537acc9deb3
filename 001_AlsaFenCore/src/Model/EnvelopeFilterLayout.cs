namespace AlsaFen.Core.Model;

/// <summary>
/// The chain-route audio tap: the signal's level as automation control (control
/// rate only — never audio gain), and the level-driven resonant filter that
/// shares the node.
/// </summary>
public static class EnvelopeFilterLayout
{
    public const string Type = "envfilter";
    public static readonly string[] Vowels = ["A", "E", "I", "O", "U"];
    public const int OutputCount = 5, OutputEnvelope = 0, OutputTotal = 1,
        OutputCutoff = 2, OutputLevel = 3, OutputVowel = 4;
    public const double FloorDb = -48;

    /// <summary>Level in dB → the filter's input amount, 0 at the floor.</summary>
    public static double Amount(double levelDb) => Math.Clamp((levelDb - FloorDb) / -FloorDb, 0, 1);

    /// <summary>
    /// The cutoff sweep: a geometric lerp between the two cutoffs — a musical
    /// sweep, linear in octaves.
    /// </summary>
    public static double Cutoff(double from, double to, double amount) =>
        from * Math.Pow(to / from, Math.Clamp(amount, 0, 1));
}
