using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Deconstruct ──────────────

    /// <summary>The integrated loudness of the vocals and drums stems in a stem folder; silence where a stem is missing.</summary>
    private static (double Vocals, double Drums) StemLevels(string folder)
    {
        double Level(string stem)
        {
            string path = StemFile(folder, stem);
            if (!File.Exists(path)) return StemFeatures.SilentLufs;
            double lufs = MixAnalysis.FromWav(path).IntegratedLufs;
            return double.IsFinite(lufs) ? lufs : StemFeatures.SilentLufs;
        }
        return (Level("Vocals"), Level("Drums"));
    }
}
