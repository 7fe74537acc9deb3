using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Mix Space ──────────────

    /// <summary>A space's motion as keyframes (the keys traced from its place lanes); empty without motion.</summary>
    private IReadOnlyList<MixSpaceKeyframe> MixSpaceKeyframesOf(ulong trackId) =>
        KeyframesOf(trackId).Select(p => p.Key).ToList();

    /// <summary>
    /// The role a track plays in Mix Space: the one stated on the track, else the one the current
    /// Auto Mix analysis heard; null when neither gives one.
    /// </summary>
    private AutoMixRole? MixSpaceRoleOf(ulong trackId)
    {
        if (Project.FindTrack(trackId) is not { } track) return null;
        if (AutoMixRoles.TryParse(track.MixRole, out var stated)) return stated;
        return AutoMix is { } analysis && analysis.Roles.TryGetValue(trackId, out var heard) ? heard : null;
    }

    /// <summary>
    /// How far out a distance sits on the top-down pad, 0 (0.5 m, the centre) to 1 (40 m, the
    /// rim), on the same log scale as the Mix Space view.
    /// </summary>
    private static double MixSpaceTopShare(double distance) =>
        Math.Log(Math.Clamp(distance, 0.5, 40) / 0.5) / Math.Log(80);

    /// <summary>An azimuth spread away from the centre by a factor, kept inside the space; unset stays unset.</summary>
    private static double? SpreadAzimuth(double? azimuth, double factor) =>
        azimuth is { } value ? Math.Clamp(value * factor, -90, JumpDegrees) : null;

    /// <summary>The heard mix's loudness with one track's stem moved by <paramref name="db"/>: the stems' powers summed.</summary>
    private static double HeardMixLufs(IReadOnlyList<AutoMixStem> heard, ulong trackId, double db)
    {
        double power = heard.Sum(s => Math.Pow(10, (s.LevelLufs + (s.TrackId == trackId ? db : 0)) / 10));
        return power > 0 ? 10 * Math.Log10(power) : StemFeatures.SilentLufs;
    }

    /// <summary>Whether the track carries a Mix Space device.</summary>
    private bool HasMixSpace(ulong trackId) =>
        Project.FindTrack(trackId) is not null && MixSpaceDevice(trackId) is not null;

    /// <summary>Whether the track's place is pinned, so automatic placement leaves it where it is.</summary>
    private bool IsSpacePinned(ulong trackId) => Project.FindTrack(trackId)?.SpacePinned ?? false;
}
