using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Editing;

/// <summary>
/// One pitch-quantised stretch of an audio clip's Vari Audio note track (the Melodyne "blob"): a fixed
/// region whose resynthesis is shifted to <c>DetectedPitch + PitchOffset</c>, optionally straightened
/// and drift-detuned. Stored on the clip, in clip time.
/// </summary>
public sealed record VariAudioSegment(
    int Id,
    double StartBeat,
    double LengthBeats,
    double DetectedPitch,
    double PitchOffset = 0,
    double Straighten = 0,
    ImmutableList<double>? MicroPitch = null,
    double MicroPitchHopSeconds = 0.010)
{
    /// <summary>
    /// Semitone pitch: for example 60.3 detected plus 1.5 offset targets 61.8.
    /// </summary>
    public double TargetPitch => DetectedPitch + PitchOffset;
    public double EndBeat => StartBeat + LengthBeats;
    /// <summary>
    /// Rounded and clamped to 0–127 so out-of-range targets still yield a name.
    /// </summary>
    public string NoteName => NoteModel.Name((int)Math.Clamp(Math.Round(TargetPitch), 0, 127));

    /// <summary>The target pitch's offset from the nearest semitone, in whole cents.</summary>
    public int Cents => (int)Math.Round((TargetPitch - Math.Round(TargetPitch)) * 100);
}
