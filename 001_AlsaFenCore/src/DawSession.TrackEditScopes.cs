/*
 * Private helper classes that hold the state for DawSession edit operations. Each class keeps its
 * inputs in fields and exposes small methods that are passed as predicates, per-track mappers or
 * Project-to-Project transforms, so an edit can be handed to a list or MapTracks as one delegate.
 * Several transforms store their MapTracks delegate in a field with ??=, so one instance reuses
 * the same delegate. Copy and renumber methods advance counters such as nextClip, nextMod or next,
 * and the matching Apply, With or Build method writes those counters back into the Project, so the
 * copying has to finish before the transform runs.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AlsaFen.Core.AutoMix;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    private sealed partial class ClipPlacementScope
    {
        /// <summary>
        /// Maps every track through PlaceInTrack, caching the delegate in placeInTrack on first
        /// use, and sets NextClipId to nextId.
        /// </summary>
        internal Project WithPlaced(Project p)
            => p with { Tracks = MapTracks(p.Tracks, placeInTrack ??= PlaceInTrack), NextClipId = nextId };

        internal TrackModel PlaceInTrack(TrackModel t)
        {
            // Only the target track changes: the clip with clipId is removed, the placed clips are
            // appended, and all are sorted by Start. OrderBy is stable, so a kept clip and a
            // placed clip with the same start stay in that order. For example, clips at 0 and 8
            // with the one at 8 replaced by pieces at 8 and 12 give 0, 8, 12.
            if (t.Id == trackId)
                return t with { Clips = t.Clips.RemoveAll(isReplaced ??= IsReplaced).AddRange(placed).OrderBy(c => c.Start).ToImmutableList() };
            return t;
        }

        internal bool IsReplaced(ClipModel c) => c.Id == clipId;

        /// <summary>
        /// Builds a (track id, clip id) pair, the same key shape ClipReplacement uses for its
        /// dictionary.
        /// </summary>
        internal (ulong, ulong) ClipKey(ClipModel c) => (trackId, c.Id);
    }

    private sealed class SliceMatch
    {
        public AudioClipModel slice;

        internal bool IsSlice(ClipModel c) => c.Id == slice.Id;
    }

    private sealed class WarpRegion
    {
        public AudioClipModel audio;
        public double spb;
        public SampleInfo info;
        public double regionStart;
        public double regionEnd;
        public ulong trackId;

        /// <summary>
        /// Maps an arrangement beat to a source position: SourceStart plus the beat's offset from
        /// the clip start, scaled by spb. With Start 4, SourceStart 1 and spb 0.5, beat 6 gives 1 +
        /// 2 × 0.5 = 2.
        /// </summary>
        internal double SourceBeat(double beat) => audio.SourceStart + (beat - audio.Start) * spb;

        /// <summary>
        /// Pairs the beat with its source position as a fraction of info.Duration, rescaled so
        /// regionStart maps to 0 and regionEnd maps to 1. A source position of 2 with Duration 10
        /// gives 0.2, which in a 0.1–0.5 region becomes 0.25.
        /// </summary>
        internal (double, double) Anchor(double p) => (p, (SourceBeat(p) / info.Duration - regionStart) / (regionEnd - regionStart));

        internal bool IsTrack(TrackModel t) => t.Id == trackId;
    }

    private sealed class DeviceChainFilter
    {
        public DawSession session;
        public ulong trackId;
        public List<ulong> chain;
        public DeviceRackModel rack;
        public ulong id;

        internal bool IsChainable(ulong id)
        {
            // Id 0 is accepted without a lookup. Any other id must resolve to a device on trackId
            // that is neither a macro rack nor a modulator or CV device.
            return id == 0 || (session.FindDeviceModel(trackId, id) is { } device
                && device.Type != MacroRackType && !DeviceTypes.IsModulatorOrCv(device.Type));
        }

        internal bool IsTopLevelRackHolding(DeviceRackModel r)
        {
            // Needs a rack with no parent that holds every id in chain. An empty chain matches any
            // top-level rack.
            return r.ParentRackId is null && chain.All(r.Devices.Contains);
        }

        /// <summary>
        /// Like IsChainable, but also rejects the rack's own id.
        /// </summary>
        internal bool IsOtherThanRack(ulong d) => d != rack.Id && IsChainable(d);

        /// <summary>
        /// Like IsChainable, but also rejects the device with id.
        /// </summary>
        internal bool IsOtherThanDevice(ulong d) => d != id && IsChainable(d);
    }

    private sealed class SmartTempoClip
    {
        public SmartTempoResult result;
        public double start;
        public double length;
        public ImmutableList<WarpMarker>.Builder markers;

        /// <summary>
        /// Turns warping on and stretching off, and takes a snapshot of the marker builder, so
        /// markers added to the builder later do not reach this clip.
        /// </summary>
        internal AudioClipModel Rebuild(AudioClipModel c) => c with
        {
            Start = start,
            Length = length,
            Warp = true,
            Stretch = false,
            WarpMarkers = markers.ToImmutable()
        };
    }

    private sealed class SegmentCursor
    {
        public int i;
        public SmartTempoClip tempo;

        /// <summary>
        /// Compares a time in seconds against the start of segment i, pulled earlier by HoldGap, so
        /// a point just before a segment already counts as past the gap.
        /// </summary>
        internal bool StartsAfterGap((double, int) p) => p.Item1 >= tempo.result.Segments[i].StartSeconds - HoldGap;
    }

    private sealed class ShiftedWarp
    {
        public double shift;
        public double length;
        public ImmutableList<WarpMarker> shifted;

        /// <summary>
        /// Moves each marker earlier by shift beats to match the clip's later start in Apply.
        /// </summary>
        internal WarpMarker Shift(WarpMarker m) => m with { Beat = m.Beat - shift };

        /// <summary>
        /// Moves the start later by shift and takes the length from the stored length, not
        /// c.Length. With shift 2, start 4 and length 16 you get start 6 and length 14, and a
        /// marker at beat 3 becomes 1.
        /// </summary>
        internal AudioClipModel Apply(AudioClipModel c) => c with
        {
            Start = c.Start + shift,
            Length = length - shift,
            Warp = true,
            Stretch = false,
            WarpMarkers = shifted
        };
    }

    private sealed class StemExport
    {
        public string scratch;
        public string folder;
        public string prefix;
        public AutoMixAnalysis analysis;

        /// <summary>
        /// Each track renders to a scratch file named after its id, which is the path WriteGroup
        /// checks for.
        /// </summary>
        internal RenderOutput ScratchOutput(ulong id) => new RenderOutput(id, Path.Combine(scratch, $"{id}.wav"));
    }

    private sealed class StemGroupWriter
    {
        public Project project;
        public List<ulong> ids;
        public uint rate;
        public List<(string, string, IReadOnlyList<ulong>)> written;
        public StemExport export;

        internal bool HasTrack(ulong id) => project.FindTrack(id) is not null;

        internal void WriteGroup(string name, IEnumerable<ulong> members)
        {
            // Keeps only members that are in the export list and already have a scratch WAV.
            List<ulong> present = members.Where(ids.Contains)
                .Where(id => File.Exists(Path.Combine(export.scratch, $"{id}.wav"))).ToList();
            // A group with no rendered members writes no file and adds nothing to written.
            if (present.Count == 0) return;
            string path = Path.Combine(export.folder, export.prefix + name + ".wav");
            SumWavs([.. present.Select(id => Path.Combine(export.scratch, $"{id}.wav"))], path, rate);
            // Records only the members actually summed, not every requested member.
            written.Add((name, path, present));
        }
    }

    private sealed class RoleFilter
    {
        public AutoMixRole[] roles;
        public StemGroupWriter writer;

        internal bool HasRole(ulong id)
            => roles.Contains(writer.export.analysis.Roles.GetValueOrDefault(id, AutoMixRole.Other));
    }

    private sealed class StemSeparationState
    {
        public string folder;
        public DawSession session;
        public IProgress<double> progress;

        internal bool StemExists(string n) => File.Exists(StemFile(folder, n));

        internal void Report(double value)
        {
            // Sends each value to both the optional progress sink and the session's
            // StemSeparationProgress event, and either may be absent.
            progress?.Report(value);
            session.StemSeparationProgress?.Invoke(value);
        }
    }

    private sealed class SampleLease
    {
        public bool released;
        public (ulong, SampleInfo) sample;
        public CancellationToken token;
        public StemSeparationState separation;

        internal void Release()
        {
            // The released flag makes further calls do nothing, so the engine sample is released
            // at most once through this lease.
            if (released) return;
            released = true;
            separation.session.Samples.Engine.ReleaseSample(sample.Item1);
        }
    }

    private sealed class SourceWriter
    {
        public string source;
        public SampleLease lease;

        /// <summary>
        /// Writes the leased sample to the source path and passes on the lease's cancellation
        /// token.
        /// </summary>
        internal void Write() => lease.separation.session.WriteSourceWav(lease.sample, source, lease.token);
    }

    private sealed class ClipReplacement
    {
        public DawSession session;
        public Dictionary<(ulong, ulong), List<ClipModel>> replaced;
        public ulong nextId;
        public Func<TrackModel, TrackModel> mapTrack;

        internal bool IsAudioClip((ulong, ulong) k)
            => session.Project.FindTrack(k.Item1)?.FindClip(k.Item2) is AudioClipModel;

        internal Project WithReplaced(Project p)
            => p with { Tracks = MapTracks(p.Tracks, mapTrack ??= ReplaceInTrack), NextClipId = nextId };

        internal TrackModel ReplaceInTrack(TrackModel t)
        {
            // The double negative means some replaced key belongs to this track, and tracks with
            // no key are returned unchanged.
            if (!replaced.Keys.All(k => k.Item1 != t.Id))
                return t with
                {
                    Clips = t.Clips.RemoveAll(c => replaced.ContainsKey((t.Id, c.Id)))
                        .AddRange(replaced.Where(r => r.Key.Item1 == t.Id).SelectMany(r => r.Value))
                        .OrderBy(c => c.Start).ToImmutableList()
                };
            return t;
        }

        internal bool IsNotReplaced((ulong, ulong) k) => !replaced.ContainsKey(k);
    }

    private sealed class TakeSlice
    {
        public ulong takeId;
        public double from;
        public double to;
        public TakeLaneModel lane;

        internal bool IsTake(TakeLaneModel l) => l.Id == takeId;

        /// <summary>
        /// Slices against the lane's own tempo and tempo map rather than the project's.
        /// </summary>
        internal ClipModel Slice(ClipModel c) => c.Slice(from, to, lane.Tempo, lane.TempoMap);

        internal ClipModel Repitch(ClipModel c)
        {
            // Only audio clips get their repitch source span recalculated from the lane's tempo
            // map, and other clips pass through.
            if (c is not AudioClipModel a) return c;
            return a with { RepitchSourceSpanSeconds = lane.TempoMap.SourceSpanSeconds(a, lane.Tempo) };
        }
    }

    private sealed class TakeAuditionRestore
    {
        public TakeAuditionPlayback audition;
        public TrackModel track;

        internal bool IsAuditionedTake(TakeLaneModel l) => l.Id == audition.Info.TakeId;

        /// <summary>
        /// Puts the clip list saved when audition started back onto the auditioned track.
        /// </summary>
        internal TrackModel RestoreClips(TrackModel t) => t.Id != track.Id ? t : t with { Clips = audition.Clips };
    }

    private sealed class TakeCommit
    {
        public ulong takeId;
        public DawSession session;
        public TrackModel track;
        public ulong trackId;
        public TrackModel edited;
        public ulong next;
        public Func<TrackModel, TrackModel> mapTrack;

        internal bool IsTake(TakeLaneModel l) => l.Id == takeId;

        internal bool MatchesProject(TakeLaneModel l)
            => l.Tempo == session.Project.Tempo && l.TempoMap == session.Project.TempoMap && l.Clips.SequenceEqual(track.Clips);

        internal Project WithEdited(Project p)
            => p with { Tracks = MapTracks(p.Tracks, mapTrack ??= ReplaceTrack), NextClipId = next };

        internal TrackModel ReplaceTrack(TrackModel x) => x.Id == trackId ? edited : x;
    }

    private sealed class TempoMapToggle
    {
        public TempoMapModel map;
        public bool enabled;

        internal Project Apply(Project p) => p with { TempoMap = map with { Enabled = enabled } };
    }

    private sealed class TempoPointMove
    {
        public ulong id;
        public TempoMapPoint moved;
        public TempoMapModel map;
        public TempoMapPoint previous;

        internal bool IsPoint(TempoMapPoint p) => p.Id == id;

        /// <summary>
        /// Any other point within 1e-9 beats of the moved point's new beat counts as a collision.
        /// </summary>
        internal bool CollidesWithMoved(TempoMapPoint p) => p.Id != id && Math.Abs(p.Beat - moved.Beat) < 1e-9;

        internal Project Apply(Project p) => p with
        {
            TempoMap = map with { Points = map.Points.Replace(previous, moved).Sort((a, b) => a.Beat.CompareTo(b.Beat)) }
        };
    }

    private sealed class TempoPointEdit
    {
        public ulong id;
        public TempoMapModel map;
        public TempoMapPoint previous;
        public TempoMapPoint moved;

        internal bool IsPoint(TempoMapPoint p) => p.Id == id;

        /// <summary>
        /// Unlike TempoPointMove, this does not sort, so the point keeps its list position.
        /// </summary>
        internal Project Apply(Project p) => p with { TempoMap = map with { Points = map.Points.Replace(previous, moved) } };
    }

    private sealed class TempoMapRebuild
    {
        public ulong next;
        public ImmutableList<TempoMapPoint> points;

        /// <summary>
        /// Post-increment hands out the current counter and then advances it. Starting at 1, three
        /// points get ids 1, 2 and 3 and leave next at 4, which Apply stores as the map's next id.
        /// </summary>
        internal TempoMapPoint Renumber(TempoMapPoint p) => p with { Id = next++ };

        /// <summary>
        /// The rebuilt map is always enabled.
        /// </summary>
        internal Project Apply(Project p) => p with { TempoMap = new TempoMapModel(true, points, next) };
    }

    private sealed class TrackDuplication
    {
        public HashSet<ulong> originalIds;
        public ulong nextTrack;
        public Dictionary<ulong, ulong> ids;
        public ulong nextClip;
        public ulong nextMod;
        public ulong id;
        public Project source;
        public int position;
        public ImmutableList<TrackModel> copies;
        public ImmutableList<ModulationModel> modulations;

        internal bool IsOriginal(TrackModel t) => originalIds.Contains(t.Id);

        /// <summary>
        /// Ignores the track and just hands out the next track id.
        /// </summary>
        internal ulong NextTrackId(TrackModel _) => nextTrack++;

        internal void AddFrozenSources(TrackModel track)
        {
            if (track.Frozen is not { } frozen) return;
            // Gives each frozen source in the chain its own new id, recursing through nested
            // frozen sources. TryAdd keeps an existing mapping.
            ids.TryAdd(frozen.Source.Id, nextTrack++);
            AddFrozenSources(frozen.Source);
        }

        /// <summary>
        /// Ids outside the copied set map to themselves, so outputs and sidechains that point at
        /// other tracks still point at the originals.
        /// </summary>
        internal ulong Map(ulong track) => ids.GetValueOrDefault(track, track);

        internal ClipModel CopyClip(ClipModel clip) => clip with { Id = nextClip++ };

        internal ModulationModel CopyModulation(ModulationModel m) => m with
        {
            Id = nextMod++,
            SourceTrackId = Map(m.SourceTrackId),
            TargetTrackId = Map(m.TargetTrackId)
        };

        internal TrackModel CopyTrack(TrackModel track)
        {
            // Only the track whose id equals id gets " Copy" added to its name, and arm is cleared
            // on every copy. All timeline and session clips get fresh ids from nextClip.
            return track with
            {
                Id = Map(track.Id),
                Name = track.Id == id ? track.Name + " Copy" : track.Name,
                Arm = false,
                Output = Map(track.Output),
                Devices = RemapDeviceSources(track.Devices, source => Map(source)),
                Instrument = RemapInstrumentSource(track.Instrument, source => Map(source)),
                Clips = track.Clips.Select(CopyClip).ToImmutableList(),
                SessionClips = track.SessionClips.ToImmutableDictionary(kv => kv.Key, kv => kv.Value with { Clip = CopyClip(kv.Value.Clip) }),
                Frozen = track.Frozen is { } frozen ? frozen with
                {
                    Source = CopyTrack(frozen.Source),
                    Mappings = [],
                    Modulations = frozen.Modulations.Where(m => ids.ContainsKey(m.TargetTrackId)).Select(CopyModulation).ToImmutableList()
                } : null
            };
        }

        internal bool IsOriginalTarget(ModulationModel m) => originalIds.Contains(m.TargetTrackId);

        /// <summary>
        /// Ignores its argument and builds from source, inserting the copies at position and
        /// storing the advanced counters.
        /// </summary>
        internal Project BuildProject(Project _) => source with
        {
            Tracks = source.Tracks.InsertRange(position, copies),
            NextTrackId = nextTrack,
            NextClipId = nextClip,
            Modulations = source.Modulations.AddRange(modulations),
            NextModulationId = nextMod
        };
    }

    private sealed class DeviceSourceRemap
    {
        public Func<ulong, ulong?> map;

        internal DeviceModel Remap(DeviceModel d) => d with
        {
            Sidechain = d.Sidechain is { } sidechain && map(sidechain.SourceTrackId) is { } sourceId
                ? sidechain with { SourceTrackId = sourceId } : null,
            MidiFrom = d.MidiFrom is { } from ? map(from) : null
        };
    }

    private sealed class AlternativeSwitch
    {
        public ulong active;
        public TrackModel track;
        public ulong nextClip;
        public ulong trackId;
        public ImmutableList<TrackAlternative> list;
        public ulong id;
        public ulong next;
        public ImmutableList<ClipModel> clips;
        public Func<TrackModel, TrackModel> mapTrack;

        /// <summary>
        /// Saves the track's current clips into the alternative that is active before the switch.
        /// </summary>
        internal TrackAlternative StoreActive(TrackAlternative a) => a.Id != active ? a : a with { Clips = track.Clips };

        internal ClipModel CopyClip(ClipModel c) => c with { Id = nextClip++ };

        internal Project Apply(Project p)
            => p with { Tracks = MapTracks(p.Tracks, mapTrack ??= UpdateTrack), NextClipId = nextClip };

        internal TrackModel UpdateTrack(TrackModel t) => t.Id != trackId ? t : t with
        {
            Alternatives = list,
            ActiveAlternative = id,
            NextAlternativeId = next,
            Clips = clips
        };
    }

    private sealed class AlternativeSelect
    {
        public ulong alternativeId;
        public ulong next;
        public TrackModel track;
        public ulong trackId;
        public ImmutableList<TrackAlternative> list;
        public ImmutableList<ClipModel> clips;

        internal bool IsAlternative(TrackAlternative a) => a.Id == alternativeId;

        internal ClipModel CopyClip(ClipModel c) => c with { Id = next++ };

        /// <summary>
        /// The active alternative stores the track's current clips. The chosen alternative, when it
        /// is not the active one, is left with an empty clip list.
        /// </summary>
        internal TrackAlternative Store(TrackAlternative a)
        {
            if (a.Id != track.ActiveAlternative)
                return a.Id != alternativeId ? a : a with { Clips = [] };
            return a with { Clips = track.Clips };
        }

        /// <summary>
        /// Unlike AlternativeSwitch, this leaves NextAlternativeId unchanged. Here next counts clip
        /// ids.
        /// </summary>
        internal TrackModel UpdateTrack(TrackModel t) => t.Id != trackId ? t : t with
        {
            Alternatives = list,
            ActiveAlternative = alternativeId,
            Clips = clips
        };
    }
}
