using System;
using AlsaFen.Core.Model;

namespace AlsaFen.Core {
    // The measured master: integrated loudness and true peak.
    public readonly record struct MeasuredLoudness(double Lufs, double TruePeakDb);

    // Inputs to the finish report: the role lens, the arrangement advice, a
    // file-existence oracle, and the measured master when it exists.
    // Loudness is null when no measurement is available.
    public sealed record FinishInputs(
        Func<TrackModel, TrackRole> RoleOf,
        ArrangementAdviceReport Advice,
        Func<string, bool> FileExists,
        MeasuredLoudness? Loudness);
}
