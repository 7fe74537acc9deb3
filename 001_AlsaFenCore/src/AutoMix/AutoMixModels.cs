using System.Linq;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// One role's level: now → target dB.
/// </summary>
public sealed record AutoMixRoleLevel(
    AutoMixRole Role, double Level, double Target);

/// <summary>
/// One track's signed move — three INDEPENDENT layers (the practitioners'
/// level / place / plane separation):
/// <list type="bullet">
///   <item><see cref="Level"/> + <see cref="Fader"/> — level mover (DB_DELTA),</item>
///   <item><see cref="Place"/> — placement mover (HORIZONTAL_PAN),</item>
///   <item><see cref="Plane"/> — the Z axis, FILTERS ONLY (never level).</item>
/// </list>
/// </summary>
/// <param name="Fader">
/// the value a fader-owning host types for this track (your absolute target
/// minus the generation-time <c>faderBase</c> — the only LUFS-aware part of
/// the write: the core measured the lane it composed into, the host knows its
/// own fader datum). Honestly split from <c>Level</c>（which stays the fold's
/// DB in the dequantized-then-compensated domain, the core's derived/replay/
/// proof truth）; <see langword="null"/> when the audit ran without a lane
/// measurement.
/// </param>
public sealed record AutoMixMove(
    ulong TrackId,
    string Name,
    AutoMixRole Role,
    double LevelNow,
    double LevelTarget,
    double FaderNow,
    double? Fader,
    AutoMixPlace PlaceNow,
    AutoMixPlace Place,
    string LevelBecause,
    string PlaceBecause,
    AutoMixPlane Plane = AutoMixPlane.Middle,
    string PlaneBecause = "",
    double Room = 1d)
{
    /// <summary>
    /// Moves the level mover at all — a track whose target equals its current
    /// level costs no DB_DELTA, and an honest audit says so rather than pretending
    /// it played the chain.
    /// </summary>
    public bool MovesLevel => System.Math.Abs(LevelTarget - LevelNow) >= 0.01d;

    /// <summary>
    /// The horizontal_pan compensation in dB: on a linear pan law the hard-panned
    /// voice plays ABOVE the planner's centre number by the reciprocal of peak
    /// attenuation, so <see cref="LevelTarget"/> (centre-referenced, the planner's
    /// physics) is written as <see cref="LevelTarget"/> minus this.
    /// </summary>
    public double? VolumeLaneOffset { get; init; }
}

/// <summary>
/// The signed mix plan.
/// </summary>
public sealed record AutoMixPlan(
    string TemplateId,
    double MixLufs,
    double HeadroomDb,
    System.Collections.Generic.IReadOnlyList<AutoMixMove> Moves)
{
    /// <summary>
    /// Set by initializer only, so a plan built without it carries the enum's default member;
    /// records compare it in equality alongside the positional fields.
    /// </summary>
    public AutoMixStyle Style { get; init; }

    /// <summary>The move for a track, if it has one.</summary>
    public AutoMixMove? Move(ulong trackId) => Moves.FirstOrDefault(m => m.TrackId == trackId);
}

/// <summary>One spectral masking finding. Diagnosis-grade, never auto-written.</summary>
public sealed record AutoMixConflict(
    ulong A, ulong B, string NameA, string NameB,
    int Band, double Score, double TimeShare,
    double LevelA, double LevelB)
{
    /// <summary>
    /// Band indexes AutoMixBands.Names and Ranges directly, so it must lie within their bounds; an
    /// out-of-range band throws here rather than yielding a blank name.
    /// </summary>
    public string BandName => AutoMixBands.Names[Band];
    /// <summary>
    /// Shares the Band index with BandName, so Names and Ranges must stay the same length and order
    /// for a finding's name and range to agree.
    /// </summary>
    public string BandRange => AutoMixBands.Ranges[Band];
}
