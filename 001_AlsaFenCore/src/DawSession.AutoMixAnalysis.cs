using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Auto Mix analysis ──────────────

    /// <summary>Auto Mix's own device of that name on a track (0 = the master); null when none is there.</summary>
    private DeviceModel? AutoMixOwnDevice(ulong trackId, string name) =>
        (trackId != 0 && Project.FindTrack(trackId) is null ? ImmutableList<DeviceModel>.Empty : DevicesOf(trackId))
            .FirstOrDefault(d => d.Name == name);

    /// <summary>Whether a track already ducks under another: a running device on it keyed from that track.</summary>
    private bool AutoMixKeyedFrom(ulong trackId, ulong keyTrackId) =>
        Project.FindTrack(trackId) is { } track
        && track.Devices.Any(d => !d.Bypass && d.Sidechain is { } key && key.SourceTrackId == keyTrackId);

    /// <summary>Whether a return carries a name Auto Mix gives its own returns (or the default one), not one the user chose.</summary>
    private static bool AutoMixReturnNamedByUs(string name) =>
        name.StartsWith("Auto Mix", StringComparison.Ordinal)
        || System.Text.RegularExpressions.Regex.IsMatch(name, @"^Return( [A-Z0-9]+)?$");

    /// <summary>A locked track's move: everything stays as it is, the track keeps its entry.</summary>
    private static AutoMixMove StockMove(AutoMixMove move) => move with
    {
        LevelTarget = move.LevelNow, Fader = null, Place = move.PlaceNow, VolumeLaneOffset = null,
        LevelBecause = "Locked.", PlaceBecause = "Locked.",
    };

    /// <summary>The findings without those whose every track is locked from mix moves.</summary>
    private static IReadOnlyList<AutoMixFinding> WithoutLocked(IReadOnlyList<AutoMixFinding> findings, IReadOnlySet<ulong> locked) =>
        locked.Count == 0 ? findings
            : [.. findings.Where(f => f.Tracks.Count == 0 || !f.Tracks.All(locked.Contains))];

    /// <summary>
    /// The cards the reference's own stems argue for, when a stem comparison was made: level,
    /// tone and width against each of its stems; none without one.
    /// </summary>
    private IEnumerable<AutoMixFinding> AutoMixStemFindings(AutoMixListening listening) =>
        _autoMixStemComparison is { } comparison
            ? AutoMixReferenceStems.Find(comparison, listening.Stems,
                lid => Project.FindTrack(lid)?.MixLocked == true,
                lid => AutoMixOwnDevice(lid, AutoMixReferenceStems.EqName) is { } eq
                    ? (eq.Id, (IReadOnlyDictionary<string, double>)eq.Params) : null,
                lid => MixSpaceDevice(lid) is null ? null : MixSpacePlacementOf(lid).Width)
            : [];
}
