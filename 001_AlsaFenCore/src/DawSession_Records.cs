/*
 * Defines positional records for kick deconstruction, kick tuning, auto-fix steps and auto-mix
 * what-if comparisons.
 */
namespace AlsaFen.Core;

public sealed partial class DawSession
{
    public sealed record KickDeconstructResult(ulong TrackId, ulong DeviceId, string Path, KickFit Fit);

    /// <summary>
    /// Being a record, two tunings holding the same five values compare equal.
    /// </summary>
    public sealed record KickTuning(int Tune, int Note, double Hz, int Semitones, bool Fifth);

    public sealed record AutoFixStep(string Card, string Title, int ScoreBefore, int ScoreAfter, bool Kept);

    public sealed partial record AutoMixWhatIf(ulong TrackId, double LevelNow, double LevelThen, double Target,
        double MixNow, double MixThen, double OffNow, double OffThen);
}
