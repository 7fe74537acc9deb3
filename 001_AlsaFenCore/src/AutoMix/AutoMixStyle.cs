using System.Collections.Generic;

namespace AlsaFen.Core.AutoMix;

/// <summary>
///     Genre-dependent tunings the <see cref="AutoMixTemplate" /> carries beside its per-role targets. Every map is
///     keyed by the <see cref="AutoMixRole">AutoMix role</see>; a role missing from a map opts out of the treatment.
/// </summary>
public sealed record AutoMixStyle(
    IReadOnlyDictionary<AutoMixRole, double> LowCutHz,
    double LowCutShare,
    IReadOnlyDictionary<AutoMixRole, double> Wet,
    IReadOnlyDictionary<AutoMixRole, double> Width,
    double LowCorrelation,
    IReadOnlyDictionary<AutoMixRole, double> MonoBelowHz,
    double KickOverBassPeakDb,
    bool BassLeavesSub,
    double KickBassDuckDb,
    double KickBassDuckRatio,
    double MelodicDuckDb,
    double RoomLowCutHz,
    double RoomDampingHz)
{
    /// <summary>
    ///     The default style: low cuts on the upper roles, no wet, width or mono maps, and no kick, bass, melodic or
    ///     room treatment.
    /// </summary>
    public static readonly AutoMixStyle Common = new(
        new Dictionary<AutoMixRole, double>
        {
            [AutoMixRole.Hats] = 250,
            [AutoMixRole.Lead] = 120,
            [AutoMixRole.Music] = 120,
            [AutoMixRole.Vocal] = 90,
            [AutoMixRole.Pad] = 100,
            [AutoMixRole.Atmos] = 100,
            [AutoMixRole.FX] = 80,
        },
        0.25,
        new Dictionary<AutoMixRole, double>(),
        new Dictionary<AutoMixRole, double>(),
        0.6,
        new Dictionary<AutoMixRole, double>(),
        0,
        false,
        0,
        4,
        0,
        0,
        0);

    /// <summary>
    ///     The psytrance style: higher low cuts, dry kick and bass, a wider kick and bass held mono below 200Hz,
    ///     kick–bass ducking, melodic ducking and a small room.
    /// </summary>
    /// <seealso cref="Common" />
    public static readonly AutoMixStyle Psytrance = new(
        new Dictionary<AutoMixRole, double>
        {
            [AutoMixRole.Hats] = 400,
            [AutoMixRole.Lead] = 200,
            [AutoMixRole.Music] = 200,
            [AutoMixRole.Vocal] = 120,
            [AutoMixRole.Percussion] = 150,
            [AutoMixRole.Pad] = 300,
            [AutoMixRole.Atmos] = 300,
            [AutoMixRole.FX] = 300,
        },
        0.05,
        new Dictionary<AutoMixRole, double>
        {
            [AutoMixRole.Kick] = 0,
            [AutoMixRole.Bass] = 0,
            [AutoMixRole.Lead] = 0.5,
        },
        new Dictionary<AutoMixRole, double>
        {
            [AutoMixRole.Kick] = 0.5,
            [AutoMixRole.Bass] = 1,
        },
        0.8,
        new Dictionary<AutoMixRole, double>
        {
            [AutoMixRole.Kick] = 200,
            [AutoMixRole.Bass] = 200,
            [AutoMixRole.Snare] = 200,
            [AutoMixRole.Lead] = 200,
            [AutoMixRole.Music] = 200,
        },
        2,
        true,
        12,
        10,
        3,
        500,
        7000);
}
