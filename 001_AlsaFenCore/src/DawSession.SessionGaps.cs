using System.Collections.Immutable;
using System.Globalization;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

namespace AlsaFen.Core;

/// <summary>
/// Members the DawSession parts call that no part held: written from what their callers need.
/// </summary>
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

    // ────────────── Mix snapshots ──────────────

    /// <summary>The current (this generation's) mix snapshot of that name.</summary>
    private MixSnapshot FindSnapshot(string name) =>
        _snapshots.LastOrDefault(s => s.Generation == ProjectGeneration && s.Name == name)
        ?? throw new ArgumentException($"No mix snapshot named “{name}”.");

    /// <summary>
    /// The project as it sounds while a mix snapshot is heard: every track the snapshot holds
    /// takes the snapshot's levels, pans, sends, devices, channel, automation, mute and solo, and
    /// the master its master. The project itself stays as it is.
    /// </summary>
    private Project SnapshotPlaybackView(Project project)
    {
        if (_hearSnapshot is not (string name, long generation) || generation != ProjectGeneration
            || _snapshots.LastOrDefault(s => s.Generation == generation && s.Name == name) is not { } snapshot)
            return project;
        if (_snapshotView is var (source, view) && ReferenceEquals(source, project)) return view;
        view = project with
        {
            Tracks = project.Tracks.Select(t => snapshot.Tracks.TryGetValue(t.Id, out var state)
                ? t with
                {
                    VolumeDb = state.VolumeDb, Pan = state.Pan, Sends = state.Sends, Devices = state.Devices,
                    Racks = state.Racks, Channel = state.Channel, Automation = state.Automation,
                    Mute = state.Mute, Solo = state.Solo,
                }
                : t).ToImmutableList(),
            Master = snapshot.Master,
        };
        _snapshotView = (project, view);
        return view;
    }

    // ────────────── Explain Listen ──────────────

    /// <summary>
    /// The project as it sounds while Explain's Listen compares a device: the device bypassed,
    /// and the track (or master) level moved by the remembered Match correction so the compare is
    /// level-matched. Without Listen, or once its device is gone, the project as it is.
    /// </summary>
    private Project ExplainListenView(Project project)
    {
        if (_explainListen is not { } listen || ExplainListenDevice(project, listen) is null) return project;
        if (_explainListenView is var (source, view) && ReferenceEquals(source, project)) return view;
        if (listen.TrackId == 0)
        {
            var master = project.Master;
            view = project with
            {
                Master = master with
                {
                    Devices = master.Devices.Select(d => d.Id == listen.DeviceId ? d with { Bypass = true } : d).ToImmutableList(),
                    VolumeDb = master.VolumeDb + listen.MatchDb,
                },
            };
        }
        else
        {
            view = project with
            {
                Tracks = project.Tracks.Select(t => t.Id != listen.TrackId ? t : t with
                {
                    Devices = t.Devices.Select(d => d.Id == listen.DeviceId ? d with { Bypass = true } : d).ToImmutableList(),
                    VolumeDb = t.VolumeDb + listen.MatchDb,
                }).ToImmutableList(),
            };
        }
        _explainListenView = (project, view);
        return view;
    }

    // ────────────── Modulations ──────────────

    /// <summary>
    /// Pushes the project's modulations to the engine, each with its target parameter's index;
    /// one whose parameter the target device does not (yet) report is left out. The engine is
    /// called only when the set changed.
    /// </summary>
    private void SyncModulations()
    {
        var desired = new List<ModulationDesc>();
        foreach (var modulation in Project.Modulations)
        {
            IReadOnlyList<DeviceParamInfo> parameters;
            try { parameters = DeviceParameters(modulation.TargetTrackId, modulation.TargetDeviceId); }
            catch (ArgumentException) { continue; }
            if (parameters.FirstOrDefault(p => p.Id == modulation.Param) is { } info)
                desired.Add(modulation.ToEngine(info));
        }
        if (_syncedModulations is { } previous && previous.SequenceEqual(desired)) return;
        try { _engine.SetModulations(desired); }
        catch (EngineException e) { Warning?.Invoke(this, "Modulation could not be set: " + e.Message); return; }
        _syncedModulations = desired;
    }

    /// <summary>
    /// A track's level in the three Mix Space bands (low, mid, high, dB) as the latest listening
    /// heard it: each group's bands summed by power. Silence (-70 dB) where it was not heard.
    /// </summary>
    public double[] MixSpaceBandsHeard(ulong trackId)
    {
        var heard = new[] { StemFeatures.SilentLufs, StemFeatures.SilentLufs, StemFeatures.SilentLufs };
        if (_autoMixListenings.Count == 0) return heard;
        var listening = AutoMix is { Stale: false } analysis ? analysis.Listening : _autoMixListenings[^1];
        if (listening.Stems.FirstOrDefault(s => s.TrackId == trackId) is not { Features: var features } || features.IsSilent)
            return heard;
        for (int group = 0; group < MixSpaceBandGroups.Length && group < heard.Length; group++)
        {
            double power = MixSpaceBandGroups[group].Where(b => b < features.BandLevelDb.Length)
                .Sum(b => Math.Pow(10, features.BandLevelDb[b] / 10));
            if (power > 0) heard[group] = Math.Max(StemFeatures.SilentLufs, 10 * Math.Log10(power));
        }
        return heard;
    }

    // ────────────── FX runtime checks ──────────────

    /// <summary>
    /// Keeps a runtime check's result, replacing the earlier one of the same plug-in and kind,
    /// unless the project was replaced while it ran. Returns the result either way.
    /// </summary>
    private FxRuntimeCheckResult Store(FxRuntimeCheckResult result, long generation)
    {
        if (generation == ProjectGeneration && !IsDisposed)
        {
            _fxRuntimeResults.RemoveAll(r => r.TypeId == result.TypeId && r.Proxy == result.Proxy);
            _fxRuntimeResults.Add(result);
        }
        return result;
    }

    // ────────────── Tracks and bindings ──────────────

    /// <summary>The track with that id; an unknown id is an argument error.</summary>
    private TrackModel RequireTrack(ulong trackId) =>
        Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");

    /// <summary>A copy of the track that plays muted.</summary>
    private static TrackModel Muted(TrackModel track) => track with { Mute = true };

    /// <summary>
    /// Whether an automation target a binding holds still exists: its track (0: the master), and
    /// for a send its return, for a device parameter its device (0: the instrument; the pre and
    /// strip forms are the channel's own).
    /// </summary>
    private bool IsBindable((ulong Track, AutomationTarget Target) key)
    {
        var (trackId, target) = key;
        bool channel = target.Id >= ulong.MaxValue - 2;
        if (trackId == 0)
            return target.Kind switch
            {
                AutomationKind.Send => false,
                AutomationKind.DeviceParam => channel || Project.Master.FindDevice(target.Id) is not null,
                _ => true,
            };
        if (Project.FindTrack(trackId) is not { } track) return false;
        return target.Kind switch
        {
            AutomationKind.Send => Project.FindTrack(target.Id) is { IsReturn: true },
            AutomationKind.DeviceParam => channel || (target.Id == 0 ? track.Instrument is not null : track.FindDevice(target.Id) is not null),
            _ => true,
        };
    }

    /// <summary>
    /// The id a captured note gets in its new clip: its place in the clip's note list, counted
    /// from 1, so the ids run up to the clip's next note id.
    /// </summary>
    private static int StableNoteId(ulong trackId, ulong? sceneId, int note, int channel, int index) => index + 1;

    // ────────────── Recording ──────────────

    /// <summary>
    /// The punch range a recording keeps: whether punch-in (the loop's, or the pre-roll's
    /// temporary one) and punch-out are on, and their beats. Recorded notes before the in beat
    /// and from the out beat on are not kept.
    /// </summary>
    private (bool In, bool Out, double InBeat, double OutBeat) Punch
    {
        get
        {
            var loop = Project.Loop;
            double? preRoll = _sync.PunchInOverride;
            return (loop.PunchIn || preRoll is not null, loop.PunchOut, preRoll ?? loop.Start, loop.End);
        }
    }

    // ────────────── Inserts ──────────────

    /// <summary>
    /// Moves an insert to another slot of its channel, or moves or copies it, with all its
    /// settings and automation, to another channel (track id 0: the master) at
    /// <paramref name="index"/>. A rack goes as a whole (<see cref="TransferRack"/>). Returns the
    /// device's id on the destination. One undo step.
    /// </summary>
    public ulong TransferDevice(ulong trackId, ulong deviceId, ulong toTrackId, int index, bool copy = false)
    {
        if (RacksOf(trackId).Any(r => r.Id == deviceId)) return TransferRack(trackId, deviceId, toTrackId, index, copy);
        RequireInsert(deviceId);
        if (trackId == toTrackId && !copy)
        {
            MoveDevice(trackId, deviceId, index);
            return deviceId;
        }
        if (toTrackId != 0 && Project.FindTrack(toTrackId) is null)
            throw new ArgumentException($"Unknown track id {toTrackId}.");
        var target = DevicesOf(toTrackId);
        if (index < 0 || index > target.Count) throw new ArgumentException("Insert position outside the chain.");
        CapturePluginStates(t => t.Id == trackId || t.Id == toTrackId, trackId == 0 || toTrackId == 0);
        var device = RequireDevice(trackId, deviceId);
        if (DeviceTypes.FindBuiltIn(device.Type)?.Category == DeviceCategory.MidiEffect
            && Project.FindTrack(toTrackId)?.Type != TrackType.Midi)
            throw new ArgumentException("MIDI effects require a MIDI track.");
        ulong newId = toTrackId == 0 ? Project.Master.NextDeviceId : Project.FindTrack(toTrackId)!.NextDeviceId;
        // The copy leaves every rack behind: on the destination it is a plain insert.
        var placed = device with { Id = newId, EngineRackId = 0, EngineChainId = 0, EngineMidiZone = null, InsertSlot = null };
        var lanes = AutomationOf(trackId)
            .Where(l => l.Target.Kind == AutomationKind.DeviceParam && l.Target.Id == deviceId)
            .Select(l => l with { Target = l.Target with { Id = newId } })
            .ToList();
        using (BeginUndoGroup(copy ? "Copy Insert" : "Move Insert"))
        {
            UpdateDevices(toTrackId, ds => ds.Insert(Math.Min(index, ds.Count), placed), copy ? "Copy Insert" : "Move Insert", newId + 1);
            foreach (var lane in lanes)
                SetAutomationPoints(toTrackId, lane.Target, lane.Points, copy ? "Copy Insert" : "Move Insert");
            if (!copy)
            {
                foreach (var lane in lanes)
                    SetAutomationPoints(trackId, lane.Target with { Id = deviceId }, [], "Move Insert");
                UpdateDevices(trackId, ds => ds.RemoveAll(d => d.Id == deviceId), "Move Insert");
            }
        }
        return newId;
    }

    // ────────────── Session clips ──────────────

    /// <summary>
    /// Takes a session clip's effects (the source track's clip effects of <paramref name="sceneId"/>)
    /// along to the clip's new slot: a move within the track only re-files them under
    /// <paramref name="toSceneId"/>; otherwise they are copied onto the destination with new ids,
    /// and the clip's automation of them follows the new ids.
    /// </summary>
    private static (TrackModel Destination, SessionClipModel Clip) CarryClipEffects(TrackModel source, ulong sceneId,
        TrackModel destination, ulong toSceneId, SessionClipModel clip, ImmutableList<AutomationLane> automation, bool move)
    {
        var effects = source.ClipEffectsOf(sceneId);
        if (effects.Count == 0) return (destination, clip);
        if (move)
            return (destination with
            {
                ClipEffects = destination.ClipEffects.Select(d => d.ClipScene == sceneId ? d with { ClipScene = toSceneId } : d).ToImmutableList(),
            }, clip);
        ulong next = destination.NextDeviceId;
        var ids = effects.ToDictionary(d => d.Id, _ => next++);
        var copies = effects.Select(d => d with { Id = ids[d.Id], ClipScene = toSceneId });
        var lanes = automation.Select(l => l.Target.Kind == AutomationKind.DeviceParam && ids.TryGetValue(l.Target.Id, out ulong id)
            ? l with { Target = l.Target with { Id = id } } : l).ToImmutableList();
        return (destination with { ClipEffects = destination.ClipEffects.AddRange(copies), NextDeviceId = next },
            clip with { Automation = lanes });
    }

    // ────────────── Timeline ──────────────

    /// <summary>Tempo map splicing for inserted time.</summary>
    private static class TempoSplice
    {
        /// <summary>The map with every point at or after <paramref name="at"/> moved later by <paramref name="length"/> beats.</summary>
        public static TempoMapModel Move(TempoMapModel map, double tempo, double at, double length) =>
            map.Points.Count == 0 ? map : map with
            {
                Points = map.Points.Select(p => p.Beat >= at - 1e-9 ? p with { Beat = p.Beat + length } : p).ToImmutableList(),
            };
    }

    /// <summary>
    /// The song's timeline with <paramref name="length"/> beats inserted at <paramref name="at"/>:
    /// tempo points, chords and markers from there on move later, and a section running across
    /// the point grows by the inserted length.
    /// </summary>
    private static Project InsertTimeline(Project project, double at, double length) => project with
    {
        TempoMap = TempoSplice.Move(project.TempoMap, project.Tempo, at, length),
        Chords = project.Chords.Select(c => c.Start >= at - 1e-9 ? c with { Start = c.Start + length } : c).ToImmutableList(),
        Markers = project.Markers.Select(m =>
            m.Start >= at - 1e-9 ? m with { Start = m.Start + length }
            : m.IsSection && m.End > at + 1e-9 ? m with { Length = m.Length + length }
            : m).ToImmutableList(),
    };

    // ────────────── Edit passes ──────────────

    /// <summary>
    /// Drops the clip effects of session clips that are gone: an effect rendering a scene's clip
    /// stays only while its track still has a clip in that scene. Same instance when nothing goes.
    /// </summary>
    private static Project PruneClipEffects(Project project)
    {
        var tracks = MapTracks(project.Tracks, t =>
        {
            if (t.ClipEffects.Count == 0) return t;
            var kept = t.ClipEffects.RemoveAll(d => d.ClipScene != 0 && !t.SessionClips.ContainsKey(d.ClipScene));
            return kept.Count == t.ClipEffects.Count ? t : t with { ClipEffects = kept };
        });
        return ReferenceEquals(tracks, project.Tracks) ? project : project with { Tracks = tracks };
    }

    /// <summary>The track without the audio clips (arranged or in session slots) that play one of the listed files.</summary>
    private static TrackModel ForgetRecording(TrackModel track, IReadOnlySet<string> paths)
    {
        bool Plays(ClipModel clip) => clip is AudioClipModel { FilePath: { Length: > 0 } file } && paths.Contains(Path.GetFullPath(file));
        var clips = track.Clips.RemoveAll(Plays);
        var slots = track.SessionClips.Where(kv => !Plays(kv.Value.Clip)).ToImmutableDictionary();
        return clips.Count == track.Clips.Count && slots.Count == track.SessionClips.Count
            ? track
            : track with { Clips = clips, SessionClips = slots };
    }

    // ────────────── KeyStep clock ──────────────

    /// <summary>The MIDI real-time status bytes the KeyStep link follows: clock, start, continue and stop.</summary>
    private const byte MidiClockStatus = 0xF8, MidiStartStatus = 0xFA, MidiContinueStatus = 0xFB, MidiStopStatus = 0xFC;

    // ────────────── Sample fit ──────────────

    /// <summary>
    /// The bass's note over a beat range: of the notes the bass tracks' MIDI clips play there,
    /// the pitch that sounds longest. Null when the bass plays no note in the range.
    /// </summary>
    private static int? FitBassNote(Project project, IReadOnlySet<ulong> bassTracks, double from, double to)
    {
        var held = new Dictionary<int, double>();
        foreach (var track in project.Tracks.Where(t => bassTracks.Contains(t.Id)))
            foreach (var clip in track.Clips.OfType<MidiClipModel>())
                foreach (var (start, duration, note) in clip.AudibleNoteModels(project.FindGroove(clip.GrooveId), project.GrooveAmount))
                {
                    double overlap = Math.Min(start + duration, to) - Math.Max(start, from);
                    if (overlap > 0) held[note.Pitch] = held.GetValueOrDefault(note.Pitch) + overlap;
                }
        return held.Count == 0 ? null : held.MaxBy(kv => kv.Value).Key;
    }

    /// <summary>A track's place at a beat as a scene place.</summary>
    private MixSpaceScenePlace SnapshotPlace(ulong trackId, double beat)
    {
        var place = MixSpacePlacementAt(trackId, beat);
        return new MixSpaceScenePlace(place.Azimuth, place.Distance, place.Height, place.Width);
    }

    // ────────────── Deconstruct ──────────────

    /// <summary>The integrated loudness of the vocals and drums stems in a stem folder; silence where a stem is missing.</summary>
    private static (double Vocals, double Drums) StemLevels(string folder)
    {
        double Level(string stem)
        {
            string path = StemFile(folder, stem);
            if (!File.Exists(path)) return StemFeatures.SilentLufs;
            double lufs = MixAnalysis.FromWav(path).IntegratedLufs;
            return double.IsFinite(lufs) ? lufs : StemFeatures.SilentLufs;
        }
        return (Level("Vocals"), Level("Drums"));
    }

    // ────────────── Preflight ──────────────

    /// <summary>
    /// The card a preflight check's Fix opens: the analysis finding whose id starts with the
    /// card's kind and offers fixes, else the card kind itself.
    /// </summary>
    private static string FixFor(string card, ref AutoMixAnalysis? analysis) =>
        analysis?.Findings.FirstOrDefault(f => f.Id.StartsWith(card, StringComparison.Ordinal) && f.Fixes.Count > 0)?.Id ?? card;

    /// <summary>The least distance, in beats, between two warp markers of a clip.</summary>
    private const double WarpMarkerMinBeatGap = 1.0 / 64;

    /// <summary>The grid step, in beats (a 1/64 note), each clip keeps outside a crossfade.</summary>
    private const double CrossfadeGridStep = 0.0625;

    /// <summary>
    /// How full a stretch of the song (in seconds) is: how many enabled, unmuted tracks have a
    /// clip sounding in it — the Quick Check plays the fullest section.
    /// </summary>
    private int QuickRangeScore(double startSeconds, double endSeconds)
    {
        var project = Project;
        double from = project.TempoMap.BeatAtSeconds(startSeconds, project.Tempo);
        double to = project.TempoMap.BeatAtSeconds(endSeconds, project.Tempo);
        return project.Tracks.Count(t => !t.Mute && !t.Disabled
            && t.Clips.Any(c => c.Enabled && c.Start < to && c.End > from));
    }

    // ────────────── Reports ──────────────

    /// <summary>Where an output goes, by name: the master, nowhere, or the track's name.</summary>
    private static string TrackText(Project project, ulong id) => id switch
    {
        TrackModel.MasterOutput => "Master",
        TrackModel.NoOutput => "none",
        _ => project.FindTrack(id)?.Name ?? "track " + id.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>Text with its numbers formatted the culture-invariant way.</summary>
    private static string Inv(FormattableString text) => FormattableString.Invariant(text);

    /// <summary>Whether a track filter leaves no track out: no filter, or one naming every track.</summary>
    private bool CoversAllTracks(IEnumerable<ulong>? filter)
    {
        if (filter is null) return true;
        var named = filter.ToHashSet();
        return Project.Tracks.All(t => named.Contains(t.Id));
    }

    /// <summary>How many rack levels a rack spans: 1 for a rack without nested racks, one more per level below it.</summary>
    private int RackHeight(ulong trackId, DeviceRackModel rack)
    {
        var racks = RacksOf(trackId);
        int Height(DeviceRackModel r, int guard) =>
            guard > 64 ? 1 : 1 + racks.Where(c => c.ParentRackId == r.Id).Select(c => Height(c, guard + 1)).DefaultIfEmpty(0).Max();
        return Height(rack, 0);
    }

    /// <summary>A marker someone placed, as against a section the arrangement tools made.</summary>
    private static bool IsNotAuto(ArrangementMarker marker) => !marker.IsSection;

    /// <summary>
    /// A knob name cut to fit <see cref="DeviceRackModel.MacroNameLength"/> with the suffix kept
    /// whole at its end (an ellipsis marks the cut).
    /// </summary>
    private static string Clip(string name, string suffix)
    {
        int room = DeviceRackModel.MacroNameLength - suffix.Length;
        if (name.Length + suffix.Length <= DeviceRackModel.MacroNameLength) return name + suffix;
        return (room > 1 ? name[..(room - 1)].TrimEnd() + "…" : "") + suffix;
    }

    /// <summary>
    /// Note ids taken in a block from a clip's next note id: the block's first id, and the clip's
    /// next id once the block is used. Ids stay within <see cref="int"/>, as notes hold them.
    /// </summary>
    private static class NoteIdReservation
    {
        /// <summary>Reserves <paramref name="count"/> ids from <paramref name="nextNoteId"/>; the first of them.</summary>
        public static ulong Reserve(int nextNoteId, int count)
        {
            if (nextNoteId < 1 || count < 0 || (long)nextNoteId + count > int.MaxValue)
                throw new ArgumentException("The clip has no note ids left.");
            return (ulong)nextNoteId;
        }

        /// <summary>The first id of a reserved block.</summary>
        public static ulong First(ulong reserved) => reserved;

        /// <summary>The clip's next note id after a block ending before <paramref name="next"/>.</summary>
        public static int New(ulong next) => checked((int)next);
    }

    // ────────────── Render versions ──────────────

    /// <summary>
    /// A render job for one delivery version: the tracks muted now stay muted, the listed ones are
    /// muted too, and the given tracks move by the given dB.
    /// </summary>
    private static RenderJob DeliverableJob(string name, IEnumerable<ulong> mutedNow, IEnumerable<ulong>? mute,
        IReadOnlyDictionary<ulong, double>? gains)
    {
        var muted = mutedNow.Concat(mute ?? []).Distinct().ToImmutableList();
        return new RenderJob(name)
        {
            Muted = muted.Count > 0 ? muted : null,
            Gains = gains is { Count: > 0 } ? gains.ToImmutableDictionary() : null,
        };
    }

    /// <summary>The project with these jobs in its render queue, each replacing a queued job of the same name.</summary>
    private static Project WithRenderJobs(Project project, IReadOnlyCollection<RenderJob> jobs)
    {
        var names = jobs.Select(j => j.Name).ToHashSet(StringComparer.Ordinal);
        return project with { RenderQueue = project.RenderQueue.RemoveAll(j => names.Contains(j.Name)).AddRange(jobs) };
    }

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

    // ────────────── Fit mix context ──────────────

    /// <summary>
    /// A Fit context scored on a heard mix: the mix bands summed from every sounding stem but the
    /// target track's, the bass bands from the bass tracks' stems, and how many other parts play.
    /// <paramref name="source"/> names where the stems came from, <paramref name="seconds"/> what
    /// hearing them cost; with nothing sounding the bands stay empty ("none").
    /// </summary>
    private static FitMixContext ScoredOn(FitMixContext song, IReadOnlyList<(ulong TrackId, StemFeatures Features)> stems,
        string source, double seconds, ulong? targetTrackId, IReadOnlySet<ulong> bassTracks)
    {
        var others = stems.Where(s => s.TrackId != targetTrackId && !s.Features.IsSilent).ToList();
        var bass = others.Where(s => bassTracks.Contains(s.TrackId)).ToList();
        return song with
        {
            MixBandDb = others.Count > 0 ? SumBands(others.Select(s => s.Features)) : null,
            BassBandDb = bass.Count > 0 ? SumBands(bass.Select(s => s.Features)) : null,
            Source = others.Count > 0 ? source : "none",
            Tracks = others.Count,
            RenderSeconds = seconds,
        };
    }

    // ────────────── Drums to Rack ──────────────

    /// <summary>
    /// The level (dB against the piece's usual peak, as the drum analysis measures it) a piece's
    /// loudest hit needs for the piece to count at all: the lowest peak the analysis keeps for any
    /// piece (20·log10 0.12).
    /// </summary>
    private const double MinimumPieceLevelDb = -18.4;

    /// <summary>
    /// The level a piece's loudest hit needs for its hits to become rack notes: the peak the
    /// analysis holds its main pieces to (20·log10 0.3).
    /// </summary>
    private const double MinDrumLevelDb = -10.5;

    /// <summary>How long, in beats, each note made from a drum hit lasts (a 16th).</summary>
    private const double DrumHitNoteBeats = 0.25;

    /// <summary>
    /// Drum hits of an audio clip as notes, one each, in time order: at the hit's beat in the clip
    /// (hits the clip does not play are left out), on the pitch <paramref name="pitchOf"/> gives
    /// its piece, with a velocity from its level against the loudest hit of the same piece.
    /// </summary>
    private static IEnumerable<NoteModel> ExplodeStemHits(AudioClipModel clip, IEnumerable<Stems.DrumHit> hits, double tempo,
        Func<Stems.DrumPiece, int> pitchOf)
    {
        var placed = hits.Select(h => (Hit: h, Beat: ClipBeatAt(clip, h.Seconds, tempo)))
            .Where(p => p.Beat >= 0 && p.Beat < clip.Length).OrderBy(p => p.Beat).ToList();
        var loudest = placed.GroupBy(p => p.Hit.Piece).ToDictionary(g => g.Key, g => g.Max(p => p.Hit.LevelDb));
        return placed.Select((p, i) => new NoteModel(i + 1, pitchOf(p.Hit.Piece), p.Beat,
            DrumHitNoteBeats, DrumVelocity(p.Hit.LevelDb, loudest[p.Hit.Piece])));
    }

    // ────────────── Closure scopes (fields their members read) ──────────────

    private sealed partial class ajq
    {
        public DawSession osp;
        public int firstTrack;
        public int firstScene;
        public bool fromArrangement;
        public double[] arrangementStarts = [];
        public double firstBeat;
    }

    private sealed partial class amy
    {
        /// <summary>An automation point moved like the markers and gain points: its beat scaled by the ratio.</summary>
        private AutomationPoint ozt(AutomationPoint p) => p with { Beat = p.Beat * ratio };
    }

    private sealed partial class abv
    {
        public ulong trackId;
        public ulong clipId;
        public ulong nextId;
        public IEnumerable<ClipModel> placed = [];
        public Func<TrackModel, TrackModel>? nyv;
        public Predicate<ClipModel>? nyu;
    }

    /// <summary>The listenings being checked and the prints they are checked against.</summary>
    private sealed class ListeningScope
    {
        public DawSession session;
        public Dictionary<ulong, object[]> prints = [];
    }

    private sealed partial class ListeningMatch
    {
        public ListeningScope mpt;
        public ulong id;
    }

    /// <summary>One collision walk: this track's stem and the collisions found so far.</summary>
    private sealed class CollisionWalk
    {
        public AutoMixStem mine;
        public List<MixSpaceCollision> found = [];
    }

    /// <summary>The other track a walk compares against.</summary>
    private sealed class CollisionPair
    {
        public CollisionWalk nce;
        public TrackModel other;
    }

    private sealed partial class sv
    {
        public CollisionPair ncg;
        public AutoMixStem theirs;
        public double?[] open = new double?[3];
    }
}
