/*
 * Small scope classes that hold, as fields, the state a LINQ lambda or callback in DawSession
 * needs, and expose the predicate, projection or action as a method that callers pass as a method
 * group. The caller fills the public fields first, then hands a method such as HasCards, TurnKey
 * or Reattach to Select, Where or similar. A few scopes change their own fields between calls:
 * AnnotationScope sets changed, and ApplyScope advances done. These scopes cover auto-mix tilt
 * groups and fixes, mix-space placement and scenes, solo and spot rendering, annotations, band
 * shares and spliced piece renders.
 */
using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>Whether a stored listening still holds for one track: same range, same parts, same print.</summary>
    private sealed partial class ListeningMatch
    {
        /// <summary>
        /// Holds only if all five checks pass: the current auto-mix range, the same parts, an input
        /// peak stored for this track (a null InputPeaks fails), a stored print for it, and that
        /// print equal to the current one.
        /// </summary>
        internal bool Matches(AutoMixListening l) =>
            l.Range == scope.session._autoMixRange
            && scope.session.SameAutoMixParts(l.Parts)
            && (l.InputPeaks?.ContainsKey(id) ?? false)
            && l.TrackPrints.TryGetValue(id, out var print)
            && AutoMixFingerprintEquals(print, scope.prints[id]);
    }

    /// <summary>
    /// Sorts tracks into tilt groups; cards and points are keyed by the group names that
    /// TiltGroupOf returns.
    /// </summary>
    private sealed class TiltScope
    {
        public DawSession session;
        public AutoMixAnalysis analysis;
        public Dictionary<string, int> cards;
        public Dictionary<string, double> points;

        /// <summary>
        /// The master (id 0), missing tracks, returns and groups all go to "mix". Tracks without a
        /// role go to "other". When no TiltGroups entry holds the role, FirstOrDefault yields a
        /// default pair whose Key is null, so they also end up in "other". When a role sits in
        /// several groups, the first one enumerated wins.
        /// </summary>
        internal string TiltGroupOf(ulong id)
        {
            if (id == 0 || session.Project.FindTrack(id) is not { IsReturn: false, IsGroup: false })
                return "mix";
            if (!analysis.Roles.TryGetValue(id, out var role))
                return "other";
            return TiltGroups.FirstOrDefault(g => g.Value.Contains(role)).Key ?? "other";
        }

        /// <summary>
        /// Dictionary indexing throws for a group with no entry in cards, so cards must already
        /// hold every group that is passed in.
        /// </summary>
        internal bool HasCards((string Group, string Label) g) => cards[g.Group] > 0;

        /// <summary>
        /// Points are rounded to one decimal, so 3.46 becomes 3.5; the card count is passed through
        /// unchanged.
        /// </summary>
        internal RolePoints Points((string Group, string Label) g) =>
            new(g.Group, g.Label, Math.Round(points[g.Group], 1), cards[g.Group]);
    }

    private sealed class RoleScope
    {
        public AutoMixRole role;

        /// <summary>
        /// Used to find the tilt group whose role list contains this role.
        /// </summary>
        internal bool Holds(KeyValuePair<string, AutoMixRole[]> g) => g.Value.Contains(role);
    }

    private sealed class HeldScope
    {
        public HashSet<object> held;

        internal bool NotHeld(KeyValuePair<string, Project> kv) => !held.Contains(kv.Value);
    }

    private sealed class FollowScope
    {
        public TrackModel follower;
        public DawSession session;

        /// <summary>
        /// A key without an azimuth is placed as if at 0, and one without a distance as if at
        /// MaxStrength. The result is shifted later by the follower's lag. It keeps azimuth and
        /// distance only where the source key had them, and it clears height and width.
        /// </summary>
        internal MixSpaceKeyframe Follow(MixSpaceKeyframe k)
        {
            var (azimuth, distance) = session.FollowPlace(follower, k.Azimuth.GetValueOrDefault(), k.Distance.GetValueOrDefault(MaxStrength));
            return k with
            {
                Beat = k.Beat + follower.SpaceFollowLag,
                Azimuth = k.Azimuth.HasValue ? azimuth : null,
                Distance = k.Distance.HasValue ? distance : null,
                Height = null,
                Width = null
            };
        }
    }

    private sealed class TableScope
    {
        public List<string> lines;
        public List<string> header;

        /// <summary>
        /// Indexing lines[0] throws when lines is empty.
        /// </summary>
        internal int CountInFirstLine(char c) => lines[0].Count(x => x == c);

        /// <summary>
        /// Finds the first header that starts with name using ordinal comparison, so "Gain" also
        /// matches "Gain dB". Returns -1 when no header matches.
        /// </summary>
        internal int ColumnOf(string name) => header.FindIndex(h => h.StartsWith(name, StringComparison.Ordinal));
    }

    private sealed class SoloRenderScope
    {
        public ulong trackId;
        public RenderJob job;
        public string folder;
        public DawSession session;
        public CancellationToken cancel;

        /// <summary>
        /// The other source tracks are every track except the soloed one and any return or group.
        /// </summary>
        internal bool IsOtherSource(TrackModel t) => t.Id != trackId && !t.IsReturn && !t.IsGroup;

        /// <summary>
        /// On the soloed track every device is bypassed except the mixspace ones, so only its
        /// spatial placement shapes the render. Other tracks are returned unchanged.
        /// </summary>
        internal TrackModel KeepOnlySpace(TrackModel t) =>
            t.Id == trackId
                ? t with { Devices = [.. t.Devices.Select(d => d.Type == "mixspace" ? d : d with { Bypass = true })] }
                : t;

        internal async Task<double> RenderedLufsAsync(Project project, string name)
        {
            // Plans a render of the given project under the given name into folder, exports it,
            // then measures the integrated loudness of the first output's WAV only.
            var plan = PlanRender(project, job with { Name = name }, folder, "t");
            await session.ExportOutputsAsync(plan.Project, plan.Outputs, plan.Options, plan.Job.Tap, null, cancel);
            return MixAnalysis.FromWav(plan.Outputs[0].Path, cancel, null).IntegratedLufs;
        }
    }

    private sealed class SceneScope
    {
        public DawSession session;
        public Dictionary<ulong, MixSpaceUntangled> untangled;
        public MixSpaceScene[] scenes;

        internal bool HasSpace(TrackModel t) => session.MixSpaceDevice(t.Id) is not null;

        internal (ulong Id, MixSpacePlacement Placement) PlacementOf(TrackModel t) => (t.Id, session.MixSpacePlacementOf(t.Id));

        /// <summary>
        /// Azimuth is negated, so 30 becomes -30. An untangled entry replaces azimuth and distance,
        /// but height and width always come from the current placement.
        /// </summary>
        internal MixSpaceScenePlace ScenePlace((ulong Id, MixSpacePlacement Placement) x) =>
            untangled.TryGetValue(x.Id, out var u)
                ? new MixSpaceScenePlace(-u.ToAzimuth, u.ToDistance, x.Placement.Height, x.Placement.Width)
                : new MixSpaceScenePlace(-x.Placement.Azimuth, x.Placement.Distance, x.Placement.Height, x.Placement.Width);

        /// <summary>
        /// Existing scenes whose names are in AlternativeNames are dropped before the new scenes
        /// are appended, so those scenes are replaced rather than added a second time.
        /// </summary>
        internal Project WithScenes(Project p) =>
            p with { MixSpaceScenes = [.. p.MixSpaceScenes.Where(s => !AlternativeNames.Contains(s.Name)), .. scenes] };
    }

    private sealed class TurnScope
    {
        public DawSession session;
        public double degrees;

        internal bool HasSpace(TrackModel t) => session.MixSpaceDevice(t.Id) is not null;

        /// <summary>
        /// Pinned tracks are left out of a turn.
        /// </summary>
        internal bool IsFree(ulong id) => !session.IsSpacePinned(id);

        /// <summary>
        /// The turned azimuth is clamped to -90..JumpDegrees, the same 90 degrees on either side.
        /// </summary>
        internal double Turn(double azimuth) => Math.Clamp(azimuth + degrees, -90, JumpDegrees);

        /// <summary>
        /// A key with no azimuth is turned from 0, so it comes out with an azimuth set.
        /// </summary>
        internal MixSpaceKeyframe TurnKey(MixSpaceKeyframe k) => k with { Azimuth = Turn(k.Azimuth.GetValueOrDefault()) };
    }

    private sealed class SpotScope
    {
        public (ulong TrackId, long Position) spot;
        public Project project;

        internal bool IsInSpot(TrackModel t)
        {
            // Walks up the parent groups, so a track nested anywhere under the spotted track
            // counts as inside the spot.
            // The walk is capped by the track count, so a cycle in group outputs still ends.
            int steps = 0;
            for (var a = t; a is not null && steps <= project.Tracks.Count; a = project.ParentGroup(a), steps++)
                if (a.Id == spot.TrackId)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns and groups are never muted, so a spotted track can still be heard through its
        /// buses; every other track outside the spot is muted.
        /// </summary>
        internal TrackModel KeepOrMute(TrackModel t) => t.IsReturn || t.IsGroup || IsInSpot(t) ? t : Muted(t);
    }

    private sealed class AnnotationScope
    {
        public Project next;
        public bool changed;

        /// <summary>
        /// When the track is gone, both the track and device links are cleared. When only the
        /// device is gone, only DeviceId is cleared. Either case sets changed, and nothing here
        /// resets it, so it reports whether any annotation in the pass was touched.
        /// </summary>
        internal Annotation Reattach(Annotation a)
        {
            if (a.TrackId is not { } trackId)
                return a;
            if (!AnnotationTrackExists(next, trackId))
            {
                changed = true;
                return a with { TrackId = null, DeviceId = null };
            }
            if (a.DeviceId is { } deviceId && !AnnotationDeviceExists(next, trackId, deviceId))
            {
                changed = true;
                return a with { DeviceId = null };
            }
            return a;
        }
    }

    private sealed class BandScope
    {
        public double total;
        public double[] power;

        /// <summary>
        /// Band indices past the end of power are skipped, and a total of zero or less gives 0.
        /// Example: power [1,2,3,4] with total 10 and Share(1,2,9) sums 2+3 and returns 0.5.
        /// </summary>
        internal double Share(params int[] bands) =>
            total <= 0 ? 0 : Math.Round(bands.Where(b => b < power.Length).Sum(b => power[b]) / total, 3);
    }

    private sealed class SpliceScope
    {
        public IProgress<double> progress;
        public List<List<RenderOutput>> pieces;
        public IReadOnlyList<RenderOutput> outputs;

        internal void Splice()
        {
            // For output o, joins the o-th file of each piece in piece order into the final path,
            // so every piece list needs at least outputs.Count entries in the same order.
            for (var o = 0; o < outputs.Count; o++)
                SpliceWavs([.. pieces.Select(p => p[o].Path)], outputs[o].Path);
        }
    }

    private sealed class PieceScope
    {
        public int i;
        public SpliceScope splice;

        /// <summary>
        /// Appends the piece index to the path, so mix.wav becomes mix.wav.part2 for piece 2.
        /// </summary>
        internal RenderOutput PiecePath(RenderOutput o) => o with { Path = $"{o.Path}.part{i}" };
    }

    private sealed class PieceProgressScope
    {
        public double start;
        public double share;
        public PieceScope piece;

        /// <summary>
        /// Maps a piece's own 0..1 progress into its slice of the whole. Example: start 0.5, share
        /// 0.25, v 0.4 reports 0.6. Values outside 0..1 are clamped first.
        /// </summary>
        internal void Report(double v) => piece.splice.progress.Report(start + share * Math.Clamp(v, 0, 1));
    }

    private sealed class ApplyScope
    {
        public AutoMixAnalysis analysis;
        public DawSession session;
        public List<ulong> touched;
        public IProgress<double> report;
        public double share;
        public int done;
        public CancellationToken token;
        public AutoMixAnalysis after;
        public AutoMixUndoState state;

        /// <summary>
        /// Throws for an unknown finding, for an advice-only finding with no fixes, or for an
        /// unknown fix id. A null FixId picks the first fix. The choice is counted before
        /// WithStrength adjusts the fix.
        /// </summary>
        internal (AutoMixFinding Finding, AutoMixFix Fix) Resolve((string FindingId, string FixId) pick)
        {
            var finding = analysis.Findings.FirstOrDefault(f => f.Id == pick.FindingId)
                ?? throw new ArgumentException($"No such suggestion: {pick.FindingId}.");
            if (finding.Fixes.Count == 0)
                throw new ArgumentException($"Suggestion {pick.FindingId} is advice: there is nothing to apply.");
            var fix = pick.FixId is not null
                ? finding.Fixes.FirstOrDefault(f => f.Id == pick.FixId)
                    ?? throw new ArgumentException($"Suggestion {pick.FindingId} has no fix {pick.FixId}.")
                : finding.Fixes[0];
            session.CountChoice(finding.Kind, false);
            return (finding, session.WithStrength(finding.Id, fix));
        }

        /// <summary>
        /// Drops ids whose tracks no longer exist and maps each remaining id to its track model, or
        /// to the master for id 0.
        /// </summary>
        internal Dictionary<ulong, object> Touched() => touched.Where(IsLive).ToDictionary(id => id, TrackOrMaster);

        internal bool IsLive(ulong id) => id == 0 || session.Project.FindTrack(id) is not null;

        internal object TrackOrMaster(ulong id)
        {
            if (id != 0)
                return session.Project.FindTrack(id);
            return session.Project.Master;
        }

        /// <summary>
        /// Each listen gets the progress slice share*done to share*(done+1); share 0.25 with done 2
        /// reports within 0.5..0.75. done grows only after the await completes, so a listen that
        /// throws does not advance the slices.
        /// </summary>
        internal async Task ListenNextAsync()
        {
            await session.ListenAutoMixAsync(report, share * done, share * (done + 1), token);
            done++;
        }

        /// <summary>
        /// Compares the analysis before and after the change, so after must be set before this is
        /// called.
        /// </summary>
        internal AutoMixAccepted Accepted((AutoMixFinding Finding, AutoMixFix Fix) c) =>
            new(c.Finding.Id, c.Finding.Title, c.Fix.Label, AutoMixFindings.Outcome(c.Finding, c.Fix, analysis, after),
                analysis.Listening.Mix, after.Listening.Mix, after.Listening.Fingerprint) { UndoState = state };
    }

    private sealed class PickScope
    {
        public (string FindingId, string FixId) pick;

        internal bool IsFinding(AutoMixFinding f) => f.Id == pick.FindingId;

        internal bool IsFix(AutoMixFix f) => f.Id == pick.FixId;
    }

    private sealed class DepthScope
    {
        public ulong trackId;
        public StemFeatures f;
        public List<double> sorted;
        public DawSession session;
        public double loud;
        public double quiet;
        public double depth;

        internal bool IsTrack(AutoMixStem s) => s.TrackId == trackId;

        /// <summary>
        /// Converts each frame's dB value for band i to linear power and sums them; -10 dB adds 0.1
        /// and 0 dB adds 1.
        /// </summary>
        internal double BandPower(int i) => f.BandFrames.Sum(b => Math.Pow(10, b[i] / 10d));

        /// <summary>
        /// Nearest-rank lookup on an ascending list. With 11 values and q 0.9, it rounds 9.0 and
        /// returns sorted[9]. An empty list throws.
        /// </summary>
        internal double Quantile(double q) => sorted[(int)Math.Round(q * (sorted.Count - 1))];

        /// <summary>
        /// Places the loudness between quiet and loud on a 0..1 scale, using 0.5 when the range is
        /// empty. Distance is then scaled by 2^(depth*(1-2*level)): with depth 1 and distance 4,
        /// the quietest frame gives 8 and the loudest gives 2. The result is clamped to 0.5..40,
        /// and the key lands mid-beat.
        /// </summary>
        internal MixSpaceKeyframe DepthKey(KeyValuePair<int, double> x)
        {
            var place = session.MixSpacePlacementOf(trackId);
            var level = loud > quiet ? Math.Clamp((x.Value - quiet) / (loud - quiet), 0, 1) : 0.5;
            var distance = Math.Clamp(place.Distance * Math.Pow(2, depth * (1 - 2 * level)), 0.5, 40);
            return new MixSpaceKeyframe(x.Key + 0.5, place.Azimuth, Math.Round(distance, 3), place.Height, place.Width, "smooth");
        }
    }

    private sealed class DeviceEditScope
    {
        public AutoMixSetSidechainPoint sidechain;
        public AutoMixBypassDevice bypass;
        public AutoMixRemoveDevice remove;
        public AutoMixClipPitch pitch;

        internal bool IsSidechainDevice(DeviceModel d) => d.Id == sidechain.DeviceId;

        internal bool IsBypassDevice(DeviceModel d) => d.Id == bypass.DeviceId;

        internal bool IsRemoveDevice(DeviceModel d) => d.Id == remove.DeviceId;

        internal bool FindsRemoveDevice(DeviceModel d) => d.Id == remove.DeviceId;

        /// <summary>
        /// Sets only the pitch shift for the clip; the two trailing fields are left null.
        /// </summary>
        internal AudioClipEdit PitchEdit((ulong ClipId, double Semitones) c) =>
            new(pitch.TrackId, c.ClipId, c.Semitones, null, null);
    }

    private sealed class SingingScope
    {
        public AutoMixAnalysis analysis;
        public double peak;
        public AutoMixStem vocal;
        public DawSession session;

        internal bool IsSungVocal(AutoMixStem s) =>
            analysis.Roles.GetValueOrDefault(s.TrackId) == AutoMixRole.Vocal && !s.Features.IsSilent;

        /// <summary>
        /// A point counts as sung when it lies within SingingBelowPeakDb of the vocal's peak.
        /// </summary>
        internal bool IsSinging((double Beat, double Db) p) => p.Db >= peak - SingingBelowPeakDb;

        /// <summary>
        /// A track can give way only if it is another non-silent track with an unpinned mix space
        /// and is not kick or bass. In addition, band shares 2 to 4 must sum to at least 0.3.
        /// </summary>
        internal bool CanGiveWay(AutoMixStem s) =>
            s.TrackId != vocal.TrackId
            && !s.Features.IsSilent
            && session.MixSpaceDevice(s.TrackId) is not null
            && !session.IsSpacePinned(s.TrackId)
            && analysis.Roles.GetValueOrDefault(s.TrackId) is not (AutoMixRole.Kick or AutoMixRole.Bass)
            && s.Features.BandShares.Skip(2).Take(3).Sum() >= 0.3;

        /// <summary>
        /// Scales the distance the track has at that beat, so 3 with a factor of 1.5 gives 4.5. It
        /// is rounded to three decimals and clamped to 0.5..40.
        /// </summary>
        internal MixSpaceKeyframe PushedKey(double beat, double factor, ulong id)
        {
            var place = session.MixSpacePlacementAt(id, beat);
            return new MixSpaceKeyframe(beat, place.Azimuth, Math.Clamp(Math.Round(place.Distance * factor, 3), 0.5, 40),
                place.Height, place.Width, "smooth");
        }
    }

    private sealed partial class PlanScope
    {
        public DawSession session;
        public IReadOnlyList<AutoMixStem> stems;
        public AutoMixPlan plan;
        public HashSet<ulong> chosen;
        public Dictionary<ulong, AutoMixRole> roles;
        public Dictionary<ulong, double> levelsAfter;

        /// <summary>
        /// A track that cannot be found counts as unlocked.
        /// </summary>
        internal bool IsLocked(ulong id) => session.Project.FindTrack(id)?.MixLocked ?? false;

        /// <summary>
        /// A mixspace device counts only while it is not bypassed.
        /// </summary>
        internal bool HasMixDevices(ulong id) =>
            session.HasAutoMixDevices(id) || session.MixSpaceDevice(id) is { Bypass: false };

        internal bool HasStem(KeyValuePair<ulong, AutoMixRole> r) => stems.Any(s => s.TrackId == r.Key);

        /// <summary>
        /// A move in the plan takes precedence over the track's current place.
        /// </summary>
        internal AutoMixPlace PlaceOf(ulong id) => plan.Move(id)?.Place ?? session.AutoMixPlaceOf(id);

        /// <summary>
        /// Only valid for ids the plan moves, because a null move fails on LevelTarget.
        /// </summary>
        internal double LevelTargetOf(ulong id) => plan.Move(id).LevelTarget;
    }
}
