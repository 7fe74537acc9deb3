using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

namespace AlsaFen.Core;

/// <summary>
/// Members the later DawSession parts (39 onwards, Auto Mix, Mix Space, mastering, clip levels)
/// call that no part held: written from what their callers need.
/// </summary>
public sealed partial class DawSession
{
    // ────────────── Mix Space picture ──────────────

    /// <summary>
    /// The Mix Space seen from above as SVG: the listener at the bottom centre, every track with
    /// a Mix Space device a dot at its direction (-90 left .. 90 right) and distance (0.5 near ..
    /// 40 far, on a log scale), drawn wider for a wider sound and named beside it.
    /// </summary>
    private string MixSpaceSvg(int width, int height)
    {
        static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        double cx = width / 2.0, cy = height - 16, radius = Math.Min(width / 2.0, height - 16) - 12;
        // Distance 0.5 sits on the listener, 40 on the outer arc.
        double R(double distance) => Math.Log(Math.Clamp(distance, 0.5, 40) / 0.5) / Math.Log(80) * radius;
        var s = new StringBuilder();
        s.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\" role=\"img\" aria-label=\"Mix Space\">");
        foreach (var ring in new[] { 1.0, 4.0, 10.0, 40.0 })
            s.Append($"<path d=\"M{F(cx - R(ring))},{F(cy)} A{F(R(ring))},{F(R(ring))} 0 0 1 {F(cx + R(ring))},{F(cy)}\" fill=\"none\" stroke=\"currentColor\" stroke-opacity=\"0.2\"/>");
        s.Append($"<circle cx=\"{F(cx)}\" cy=\"{F(cy)}\" r=\"4\" fill=\"currentColor\"/>");
        foreach (var track in MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null))
        {
            var place = MixSpacePlacementOf(track.Id);
            double angle = Math.Clamp(place.Azimuth, -90, 90) * Math.PI / 180, r = R(place.Distance);
            double x = cx + Math.Sin(angle) * r, y = cy - Math.Cos(angle) * r;
            double dot = 4 + Math.Clamp(place.Width, 0, 2) * 4;
            string color = string.IsNullOrWhiteSpace(track.Color) ? "#1f8fbf" : track.Color;
            s.Append($"<circle cx=\"{F(x)}\" cy=\"{F(y)}\" r=\"{F(dot)}\" fill=\"{System.Net.WebUtility.HtmlEncode(color)}\" fill-opacity=\"0.8\"/>");
            s.Append($"<text x=\"{F(x + dot + 2)}\" y=\"{F(y + 4)}\" font-size=\"11\" fill=\"currentColor\">{System.Net.WebUtility.HtmlEncode(track.Name)}</text>");
        }
        s.Append("</svg>");
        return s.ToString();
    }

    // ────────────── Mix Space motion ──────────────

    /// <summary>How far, in metres, a thinned motion may stray from the keys it drops.</summary>
    private const double MixSpaceMotionError = 0.05;

    /// <summary>
    /// How far apart two places put a sound, in metres: the distance between the two points
    /// (direction, distance along the floor, height), plus the width difference as the spread it
    /// makes at the nearer distance.
    /// </summary>
    private static double PlacePosition(Place a, Place b)
    {
        static (double X, double Y, double Z) Point(Place p) =>
            (Math.Sin(p.Azimuth * Math.PI / 180) * p.Distance, Math.Cos(p.Azimuth * Math.PI / 180) * p.Distance, p.Height);
        var (ax, ay, az) = Point(a);
        var (bx, by, bz) = Point(b);
        double apart = Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by) + (az - bz) * (az - bz));
        return apart + Math.Abs(a.Width - b.Width) * Math.Min(a.Distance, b.Distance) * Math.PI / 8;
    }

    /// <summary>The place the written motion gives at a beat, and the place the lanes gave before it.</summary>
    private static (Place Now, Place Before) PlacesAt(double beat, IReadOnlyList<Place> frames,
        Dictionary<string, AutomationLane> oldLanes, Place still) =>
        (PlaceAt(frames, beat), oldLanes.Count == 0 ? still with { Beat = beat } : PlaceAt(oldLanes, still, beat));

    /// <summary>
    /// A channel lane's point at a beat when the channel follows the space's motion: the volume
    /// moves by the change in direct gain between the old and the new slant distance (on top of
    /// the enabled lane's value there, else the fader); the pan is the new direction over
    /// <see cref="JumpDegrees"/>.
    /// </summary>
    private static AutomationPoint MapOnChannel(AutomationKind kind, double beat, IReadOnlyList<Place> frames,
        Dictionary<string, AutomationLane> oldLanes, Place still, TrackModel track, AutomationLane? lane)
    {
        var (now, before) = PlacesAt(beat, frames, oldLanes, still);
        if (kind == AutomationKind.Pan)
            return new AutomationPoint(beat, Math.Clamp(now.Azimuth / JumpDegrees, -1, 1));
        double level = lane?.ValueAt(beat) ?? track.VolumeDb;
        double gain = MixSpaceLayout.DirectGainDb(now.Slant) - MixSpaceLayout.DirectGainDb(before.Slant);
        return new AutomationPoint(beat, level + gain);
    }

    /// <summary>The room send's point at a beat: the send the new slant distance calls for at this room amount.</summary>
    private static AutomationPoint MapSend(double beat, IReadOnlyList<Place> frames,
        Dictionary<string, AutomationLane> oldLanes, Place still, TrackModel track, double wet)
    {
        var (now, _) = PlacesAt(beat, frames, oldLanes, still);
        return new AutomationPoint(beat, MixSpaceLayout.ChannelSendDb(now.Slant, wet));
    }

    // ────────────── Untangle ──────────────

    /// <summary>
    /// How much the placed sounds mask each other: every overlap
    /// (<see cref="MixSpaceMasking.Find"/>) weighed by how far the two levels meet in its band.
    /// </summary>
    private static double MaskingScore(IReadOnlyList<MixSpaceObject> objects)
    {
        var byId = objects.ToDictionary(o => o.TrackId);
        return Math.Round(MixSpaceMasking.Find(objects, null)
            .Sum(o => MixSpaceMasking.BandConflict(byId[o.A].Bands[o.Band], byId[o.B].Bands[o.Band])), 3);
    }

    /// <summary>
    /// Finds places for all placed tracks at once where they mask each other least, moving them
    /// as little as that allows. Tracks held to the middle (kick, bass, snare, vocal), pinned
    /// tracks and tracks with motion stay. Each free track in turn, worst first, tries turns of
    /// 10° steps up to 60° either way and 25 % nearer or further, and takes the place that lowers
    /// the masking most (the smallest move among equals); three passes at most. With
    /// <paramref name="apply"/> the moves are made as one undo step. Returns the masking score
    /// before and after and the tracks moved.
    /// </summary>
    public (double Before, double After, IReadOnlyList<MixSpaceUntangled> Moved) UntangleMixSpace(bool apply = true)
    {
        var tracks = MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null).ToList();
        var objects = tracks.Select(t =>
        {
            var place = MixSpacePlacementOf(t.Id);
            return new MixSpaceObject(t.Id, t.Name, place.Azimuth, place.Distance, place.Height, place.Width,
                MixSpaceBandsHeard(t.Id));
        }).ToList();
        var start = objects.ToDictionary(o => o.TrackId);
        double before = MaskingScore(objects);
        var free = tracks.Where(t => !IsSpacePinned(t.Id) && MixSpaceKeyframesOf(t.Id).Count == 0
                                     && MixSpaceRoleOf(t.Id) is not (AutoMixRole.Kick or AutoMixRole.Bass
                                         or AutoMixRole.Snare or AutoMixRole.Vocal))
            .Select(t => t.Id).ToHashSet();
        double score = before;
        for (int pass = 0; pass < 3 && score > 0; pass++)
        {
            bool improved = false;
            // The tracks in most overlaps go first.
            var overlaps = MixSpaceMasking.Find(objects, null);
            foreach (ulong id in free.OrderByDescending(id => overlaps.Count(o => o.A == id || o.B == id)).ThenBy(id => id))
            {
                int index = objects.FindIndex(o => o.TrackId == id);
                var origin = start[id];
                MixSpaceObject best = objects[index];
                double bestScore = score, bestMove = double.MaxValue;
                foreach (int turn in Enumerable.Range(-6, 13))
                    foreach (double factor in new[] { 1.0, 0.8, 1.25 })
                    {
                        if (turn == 0 && factor == 1.0) continue;
                        var candidate = objects[index] with
                        {
                            Azimuth = Math.Clamp(objects[index].Azimuth + turn * 10, -90, JumpDegrees),
                            Distance = Math.Clamp(Math.Round(objects[index].Distance * factor, 3), 0.5, 40),
                        };
                        var trial = objects.ToList();
                        trial[index] = candidate;
                        double trialScore = MaskingScore(trial);
                        double move = Math.Abs(candidate.Azimuth - origin.Azimuth) / 10
                                      + Math.Abs(Math.Log(candidate.Distance / Math.Max(origin.Distance, 0.5)));
                        if (trialScore < bestScore - 1e-9 || Math.Abs(trialScore - bestScore) < 1e-9 && trialScore < score && move < bestMove)
                            (best, bestScore, bestMove) = (candidate, trialScore, move);
                    }
                if (bestScore < score - 1e-9)
                {
                    objects[index] = best;
                    score = bestScore;
                    improved = true;
                }
            }
            if (!improved) break;
        }
        var moved = objects.Where(o => start[o.TrackId] is var from
                                       && (Math.Abs(from.Azimuth - o.Azimuth) > 1e-9 || Math.Abs(from.Distance - o.Distance) > 1e-9))
            .Select(o => new MixSpaceUntangled(o.TrackId, o.Name, start[o.TrackId].Azimuth, o.Azimuth,
                start[o.TrackId].Distance, o.Distance))
            .ToList();
        if (apply && moved.Count > 0)
            using (BeginUndoGroup(UntangleLabel))
                foreach (var m in moved)
                    SetMixSpacePosition(m.TrackId, m.ToAzimuth, m.ToDistance);
        return (before, score, moved);
    }

    // ────────────── Auto Mix listening prints ──────────────

    /// <summary>
    /// A track's fingerprint, kept on a listening so its stem can be reused: the project
    /// fingerprint of the track with only the groups it plays through, so an edit elsewhere in
    /// the project leaves it as it was.
    /// </summary>
    private object[] AutoMixFingerprint(TrackModel track) =>
        AutoMixFingerprint(Project with { Tracks = [track, .. AutoMixParents(Project, track)] });

    // ────────────── Auto Mix template files ──────────────

    /// <summary>One of the user's own Auto Mix templates as a JSON file.</summary>
    private static class AutoMixTemplateFile
    {
        /// <summary>Writes the template beside the target first, then moves it over it.</summary>
        public static void Write(string path, AutoMixUserTemplate template)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Give a file to write.");
            var temp = path + ".tmp";
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(template,
                Persistence.ProjectJsonContext.Default.AutoMixUserTemplate));
            File.Move(temp, path, true);
        }

        /// <summary>Reads a template file; a file that holds no named template is refused.</summary>
        public static AutoMixUserTemplate Read(string path)
        {
            AutoMixUserTemplate? template;
            try
            {
                template = System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(path),
                    Persistence.ProjectJsonContext.Default.AutoMixUserTemplate);
            }
            catch (System.Text.Json.JsonException)
            {
                template = null;
            }
            if (template is null || string.IsNullOrWhiteSpace(template.Name) || template.Levels is null)
                throw new ArgumentException($"{Path.GetFileName(path)} is not an Auto Mix template.");
            return template;
        }
    }

    // ────────────── Chains on tracks and the master ──────────────

    /// <summary>
    /// The project with one chain changed: a track's (devices, racks, automation, device counter),
    /// or with id 0 the master's, handed to <paramref name="change"/> as a track.
    /// </summary>
    private static Project WithStrip(Project project, ulong trackId, Func<TrackModel, TrackModel> change)
    {
        if (trackId != 0)
            return project with { Tracks = project.Tracks.Select(t => t.Id == trackId ? change(t) : t).ToImmutableList() };
        var master = project.Master;
        var strip = change(new TrackModel(0, TrackType.Group, "Master", "")
        {
            Devices = master.Devices, Racks = master.Racks, Automation = master.Automation, NextDeviceId = master.NextDeviceId,
        });
        return project with
        {
            Master = master with
            {
                Devices = strip.Devices, Racks = strip.Racks, Automation = strip.Automation, NextDeviceId = strip.NextDeviceId,
            },
        };
    }

    // ────────────── Presets ──────────────

    /// <summary>
    /// A preset load's edit of a device or an instrument: its parameter values and, when the
    /// preset carries one, its state (patch, impulse, calibration); without one the state stays.
    /// </summary>
    private sealed record DeviceEdit(string Label, ImmutableDictionary<string, double> Params, byte[]? Patch)
    {
        public InstrumentModel? Apply(InstrumentModel? instrument) =>
            instrument is null ? null : instrument with { Params = Params, State = Patch ?? instrument.State };

        public DeviceModel Apply(DeviceModel device) => device with { Params = Params, State = Patch ?? device.State };
    }

    // ────────────── Modular ──────────────

    /// <summary>Whether a parameter id is a Modular device's slot ("x"+n) that its patch no longer exposes.</summary>
    private static bool ModularSlotGone(DeviceModel? device, string param) =>
        device is not null && Modular.ModularCatalog.IsModular(device.Type)
        && Modular.ModularExposed.SlotOf(param) is { } slot
        && Modular.ModularPatch.FromState(device.State).Exposed.All(e => e.Slot != slot);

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

    // ────────────── Auto Mix learning ──────────────

    /// <summary>
    /// Counts a verdict on a suggestion of this kind: accepted (slot 0) or dismissed (slot 1).
    /// <see cref="AutoMixLearnedKinds"/> reads these counts to decide which kinds are asked less.
    /// </summary>
    private void CountChoice(AutoMixFindingKind kind, bool dismissed)
    {
        var key = kind.ToString();
        if (!Choices.TryGetValue(key, out var counts) || counts.Length != 2)
            Choices[key] = counts = new int[2];
        counts[dismissed ? 1 : 0]++;
        _autoMixCache = null;
        if (Preferences is not null) PreferencesChanged?.Invoke();
    }

    // ────────────── Offline analysis state ──────────────

    /// <summary>Whether an offline analysis pass is running; another render waits for it.</summary>
    public bool IsAnalysisRunning { get; private set; }

    /// <summary>The running offline analysis's progress, 0..1; null when none runs.</summary>
    public double? AnalysisProgress { get; private set; }

    // ────────────── The measured song ──────────────

    private (long Generation, OfflineAnalysis Analysis)? _measuredSong;

    /// <summary>
    /// The last offline analysis of the whole song (from its start to the mastering end), which
    /// the section energy and the Finish Line read as the song measured; null until one finishes
    /// in this project.
    /// </summary>
    public OfflineAnalysis? MeasuredSong =>
        _measuredSong is { } kept && kept.Generation == ProjectGeneration ? kept.Analysis : null;

    /// <summary>Keeps an offline analysis as the measured song when it covers the whole song.</summary>
    internal void KeepMeasuredSong(OfflineAnalysis analysis)
    {
        if (analysis.From <= 1e-9 && analysis.To >= MasteringEnd - 1e-9)
            _measuredSong = (ProjectGeneration, analysis);
    }

    // ────────────── Stem groups ──────────────

    /// <summary>
    /// Mixes 32-bit float stereo WAVs (the engine's renders) into one file at the given rate:
    /// sample by sample summed, as long as the longest input.
    /// </summary>
    private static void SumWavs(IReadOnlyList<string> inputs, string output, uint rate)
    {
        var streams = new List<(FileStream Stream, long Frames)>();
        try
        {
            foreach (var path in inputs)
            {
                var stream = File.OpenRead(path);
                var (inputRate, frames) = Mastering.MixAnalysis.ReadHeader(stream);
                streams.Add((stream, frames));
                if (inputRate != rate)
                    throw new InvalidDataException($"{Path.GetFileName(path)} is not at {rate} Hz.");
            }
            long total = streams.Count == 0 ? 0 : streams.Max(s => s.Frames);
            const int Block = 8192;
            var bytes = new byte[Block * 8];
            var left = new float[Block];
            var right = new float[Block];
            using var writer = new Stems.FloatWavWriter(output, checked((int)rate));
            for (long at = 0; at < total; at += Block)
            {
                int frames = (int)Math.Min(Block, total - at);
                Array.Clear(left, 0, frames);
                Array.Clear(right, 0, frames);
                foreach (var (stream, length) in streams)
                {
                    int own = (int)Math.Clamp(length - at, 0, frames);
                    if (own == 0) continue;
                    stream.ReadExactly(bytes, 0, own * 8);
                    for (int i = 0; i < own; i++)
                    {
                        left[i] += System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 8));
                        right[i] += System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 8 + 4));
                    }
                }
                writer.Write(left.AsSpan(0, frames), right.AsSpan(0, frames));
            }
        }
        finally
        {
            foreach (var (stream, _) in streams) stream.Dispose();
        }
    }

    // ────────────── Auto Mix listening ──────────────

    /// <summary>
    /// A stem's power in one frame, linear: its band levels (whole dB, -100 the floor) summed as
    /// power; 0 when every band is at the floor.
    /// </summary>
    private static double RmsAt(StemFeatures features, int frame)
    {
        double power = 0;
        foreach (var band in features.BandFrames)
            if (frame < band.Length && band[frame] > -100)
                power += Math.Pow(10, band[frame] / 10.0);
        return power;
    }

    // ────────────── Audio clips ──────────────

    /// <summary>
    /// The timeline beat at which a clip plays a second of its source: the inverse of
    /// <see cref="AudioClipModel.SourceSeconds"/>, found by bisection over the clip (that map runs
    /// one way, forwards or, reversed, backwards), so warp, repitch and reverse all count.
    /// </summary>
    private static double TimeAtSource(AudioClipModel clip, double seconds, double tempo)
    {
        double lo = 0, hi = clip.Length;
        bool rising = clip.SourceSeconds(hi, tempo) >= clip.SourceSeconds(lo, tempo);
        for (int i = 0; i < 60 && hi - lo > 1e-9; i++)
        {
            double mid = (lo + hi) / 2;
            if (clip.SourceSeconds(mid, tempo) < seconds == rising) lo = mid; else hi = mid;
        }
        return clip.Start + (lo + hi) / 2;
    }

    // ────────────── Closure scopes (members their users read) ──────────────

    private sealed partial class vm
    {
        /// <summary>A row of the old pattern is kept as a lane while the clip still plays notes on it.</summary>
        internal bool nht(PatternRow r) => c.Notes.Any(n => n.Pitch == r.Pitch);

        /// <summary>A pad takes over the settings of the old row on its pitch, under the pad's name.</summary>
        internal PatternRow nhu(PatternRow pad) =>
            p.Rows.FirstOrDefault(r => r.Pitch == pad.Pitch) is { } old ? old with { Name = pad.Name } : pad;
    }
}
