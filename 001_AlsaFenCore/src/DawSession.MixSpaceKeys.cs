using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Mix Space keys ──────────────

    /// <summary>A key holding the track's place at a beat, with the width set where one is given.</summary>
    private MixSpaceKeyframe SectionKeyframe(ulong trackId, double beat, double? width) => KeyframeAt(beat, width, trackId);

    /// <summary>A key moving the track's place at a beat back by a distance factor (1 keeps it), eased.</summary>
    private MixSpaceKeyframe MakeWayKeyframe(ulong trackId, double beat, double factor)
    {
        var place = MixSpacePlacementAt(trackId, beat);
        return new MixSpaceKeyframe(beat, place.Azimuth, Math.Clamp(Math.Round(place.Distance * factor, 3), 0.5, 40),
            place.Height, place.Width, "smooth");
    }

    /// <summary>A linked partner's key: the same key mirrored across the centre (azimuth negated).</summary>
    private static MixSpaceKeyframe MirroredKeyframe(MixSpaceKeyframe key) => key with { Azimuth = -key.Azimuth };

    /// <summary>Whether a stem is one the analysis gave the Vocal role.</summary>
    private static bool IsVocalStem(AutoMixAnalysis analysis, AutoMixStem stem) =>
        analysis.Roles.TryGetValue(stem.TrackId, out var role) && role == AutoMixRole.Vocal;

    /// <summary>Whether the vocal sings at a point: within <see cref="SingingBelowPeakDb"/> of its peak.</summary>
    private static bool IsVocalPhrase((double Time, double Lufs) point, double peak) => point.Lufs >= peak - SingingBelowPeakDb;

    /// <summary>
    /// Whether a stem steps back for the vocal: another heard track with a space of its own, not
    /// pinned, not kick or bass, and with at least 30 % of its sound in the vocal's middle bands.
    /// </summary>
    private bool MakesWayFor(AutoMixAnalysis analysis, AutoMixStem vocal, AutoMixStem stem) =>
        stem.TrackId != vocal.TrackId
        && !stem.Features.IsSilent
        && MixSpaceDevice(stem.TrackId) is not null
        && !IsSpacePinned(stem.TrackId)
        && analysis.Roles.GetValueOrDefault(stem.TrackId) is not (AutoMixRole.Kick or AutoMixRole.Bass)
        && stem.Features.BandShares.Skip(2).Take(3).Sum() >= 0.3;

    /// <summary>Rack membership rules.</summary>
    private static class DeviceRack
    {
        /// <summary>Whether a device is an instrument plug-in (a plug-in carrying the instrument it was grouped from).</summary>
        public static bool IsInstrumentPlugin(DeviceModel? device) => device is { IsPlugin: true, Source: not null };
    }

    /// <summary>A track's Mix Space motion keyframes, for readers outside the session.</summary>
    public IReadOnlyList<MixSpaceKeyframe> MixSpaceKeyframes(ulong trackId) => MixSpaceKeyframesOf(trackId);
}
