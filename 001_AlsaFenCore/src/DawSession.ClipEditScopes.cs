/*
 * Small holder classes that each carry the values one session edit needs as fields, and expose
 * methods that are passed as predicates, selectors or project transforms to LINQ and
 * immutable-collection calls. Each transform builds a new model with a record `with` copy and
 * leaves its input unchanged; the exceptions are the clip-id counter in the duplicate holder and
 * the lazily cached delegate fields. Callers must fill the fields before handing out a method,
 * since the methods read them when they run. Several holders point at another holder or at the
 * owning session, so one set of captured values serves several delegates.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    private sealed partial class ClipTransferScope
    {
        /// <summary>
        /// Resolves a (track id, clip id) key. It throws ArgumentException for an unknown track and
        /// lets RequireEditableClip reject the clip. If a session slot already holds the same clip,
        /// that slot's content is reused. Otherwise the clip is wrapped in a new session clip
        /// carrying enabled, non-empty automation lanes, each sliced to the clip's start and end.
        /// </summary>
        internal (TrackModel track, SessionClipModel content, int trackIndex, int scene) ReadSource((ulong, ulong) key)
        {
            TrackModel track = session.Project.FindTrack(key.Item1) ?? throw new ArgumentException("Unknown source track.");
            ClipModel clip = session.RequireEditableClip(key.Item1, key.Item2);
            // When nothing matches, FirstOrDefault yields a default pair whose Value is null, and
            // the code below uses that to tell an arrangement clip apart.
            KeyValuePair<ulong, SessionClipModel> existing = track.SessionClips.FirstOrDefault(s => s.Value.Clip.Id == clip.Id);
            SessionClipModel content = existing.Value ?? new SessionClipModel(clip)
            {
                Automation = track.Automation
                    .Where(l => l.Enabled && l.Points.Count > 0)
                    .Select(l => session.SliceAutomation(track.Id, l, clip.Start, clip.End))
                    .ToImmutableList()
            };
            // The returned track keeps its settings but has no clips, slots, take lanes or frozen
            // state. The scene is 0 for an arrangement clip, otherwise the index of the matching
            // slot's scene.
            return (track with { Clips = [], SessionClips = ImmutableDictionary<ulong, SessionClipModel>.Empty, TakeLanes = [], Frozen = null }, content,
                session.Project.IndexOfTrack(track.Id), existing.Value is null ? 0 : session.Project.IndexOfScene(existing.Key));
        }

        internal bool HasClip((ulong, ulong) k)
        {
            return session.Project.FindTrack(k.Item1).FindClip(k.Item2) != null;
        }

        /// <summary>
        /// Turns absolute positions into offsets from the first track, scene and beat of the
        /// transfer. Example: track index 5 with firstTrack 3 gives 2, and a clip starting at beat
        /// 16 with firstBeat 8 is stored at 8. For arrangement sources, the scene is the position
        /// of the clip start in arrangementStarts, which Array.IndexOf reports as -1 when absent.
        /// </summary>
        internal ClipTransferItem ToItem((TrackModel, SessionClipModel clip, int track, int scene) e)
        {
            int track = e.Item3 - firstTrack;
            int scene = fromArrangement ? Array.IndexOf(arrangementStarts, e.Item2.Clip.Start) : e.Item4 - firstScene;
            return new ClipTransferItem(track, scene, e.Item1, e.Item2 with { Clip = e.Item2.Clip with { Start = e.Item2.Clip.Start - firstBeat } });
        }
    }
    /// <summary>
    /// Finds the session slot holding this clip by id, and slices automation lanes to the clip's
    /// span through the session reached via scope.
    /// </summary>
    private sealed class SourceClipScope
    {
        public ClipModel clip;
        public TrackModel track;
        public DawSession.ClipTransferScope scope;

        internal bool MatchesClip(KeyValuePair<ulong, SessionClipModel> s)
        {
            return s.Value.Clip.Id == clip.Id;
        }

        internal AutomationLane Slice(AutomationLane l)
        {
            return scope.session.SliceAutomation(track.Id, l, clip.Start, clip.End);
        }
    }
    /// <summary>
    /// Swaps in the first clip of media track i, so media.Tracks must line up with item indices and
    /// each of those tracks needs at least one clip.
    /// </summary>
    private sealed class MediaClipScope
    {
        public Project media;

        internal ClipTransferItem WithMediaClip(ClipTransferItem item, int i)
        {
            return item with { Content = item.Content with { Clip = media.Tracks[i].Clips[0] } };
        }
    }
    /// <summary>
    /// Working state for a duplicate. New tracks, scenes and id counters build up here, and Commit
    /// writes them back in a single project copy. before is the project the lane and send checks
    /// consult.
    /// </summary>
    private sealed class DuplicateScope
    {
        public Project before;
        public ulong nextClip;
        public ImmutableList<TrackModel> tracks;
        public ulong nextTrack;
        public ImmutableList<SceneModel> scenes;
        public ulong nextScene;
        public Func<AutomationLane, bool> keepLane;
        public Func<KeyValuePair<ulong, double>, bool> keepSend;
        public Func<ulong> takeClipId;

        /// <summary>
        /// Lanes that are not sends are always kept; a send lane is kept only if its target is a
        /// return track in before. The property pattern is false for a missing track too.
        /// </summary>
        internal bool KeepsLane(AutomationLane l)
        {
            return l.Target.Kind != AutomationKind.Send || before.FindTrack(l.Target.Id) is { IsReturn: true };
        }

        /// <summary>
        /// Same rule for send levels, keyed by target track id.
        /// </summary>
        internal bool KeepsSend(KeyValuePair<ulong, double> s)
        {
            return before.FindTrack(s.Key) is { IsReturn: true };
        }

        /// <summary>
        /// Post-increment hands out the current id and then advances it, so a counter of 7 returns
        /// 7 and leaves 8. Commit must run after the last id is taken.
        /// </summary>
        internal ulong TakeClipId()
        {
            return nextClip++;
        }

        internal Project Commit(Project p)
        {
            return p with { Tracks = tracks, NextTrackId = nextTrack, NextClipId = nextClip, Scenes = scenes, NextSceneId = nextScene };
        }
    }
    /// <summary>
    /// Shared by DestinationSceneScope, which reads destination through its reference.
    /// </summary>
    private sealed class DestinationScope
    {
        public ulong destination;

        internal bool IsDestination(TrackModel t)
        {
            return t.Id == destination;
        }
    }
    private sealed class DestinationSceneScope
    {
        public ulong scene;
        public DawSession.DestinationScope destinationScope;

        /// <summary>
        /// A clip matches only when both its track and scene equal the destination pair.
        /// </summary>
        internal bool IsAtScene(TransferredClip p)
        {
            return p.TrackId == destinationScope.destination && p.SceneId == scene;
        }
    }
    private sealed class HitpointSettingsScope
    {
        public double sensitivity;
        public double grid;

        /// <summary>
        /// Overwrites both hitpoint detection settings on every clip it is applied to.
        /// </summary>
        internal AudioClipModel Apply(AudioClipModel c)
        {
            return c with { HitpointSensitivity = sensitivity, HitpointGrid = grid };
        }
    }
    private sealed class MediaRemovalScope
    {
        public HashSet<string> paths;
        public Func<DeviceModel, DeviceModel> deviceMap;

        /// <summary>
        /// Lookups compare full paths, so paths must hold paths already passed through
        /// Path.GetFullPath; a null path never counts as removed.
        /// </summary>
        internal bool IsRemoved(string path)
        {
            return path != null && paths.Contains(Path.GetFullPath(path));
        }

        internal InstrumentModel StripInstrument(InstrumentModel instrument)
        {
            // Returns the same instance when nothing references a removed file, which StripDevice
            // relies on to detect a change. Otherwise it clears a removed main sample and drops
            // pad entries whose sample was removed.
            return instrument == null ? null :
                !IsRemoved(instrument.SamplePath) && !instrument.PadSamples.Values.Any(IsRemoved) ? instrument : instrument with
                {
                    SamplePath = IsRemoved(instrument.SamplePath) ? null : instrument.SamplePath,
                    PadSamples = instrument.PadSamples.Where(p => !IsRemoved(p.Value)).ToImmutableDictionary()
                };
        }

        internal TrackModel StripTrack(TrackModel t)
        {
            // The device mapper is cached on first use. Clips is rebuilt as a new list holding the
            // same clips.
            return t with { Clips = [.. t.Clips], Instrument = StripInstrument(t.Instrument), Devices = t.Devices.Select(deviceMap ??= StripDevice).ToImmutableList() };
        }

        internal DeviceModel StripDevice(DeviceModel d)
        {
            InstrumentModel source = d.Source;
            InstrumentModel changed;
            // The embedded source instrument is checked first. If stripping it produced a new
            // instance, only Source is replaced and the device's own media path is not examined.
            // Otherwise, a device whose file path, as derived from type and state, was removed
            // gets a copy of its state array; any other device is returned as is.
            return source is not null && !ReferenceEquals(changed = StripInstrument(source), source)
                ? d with { Source = changed }
                : IsRemoved(DeviceMedia.FilePath(d.Type, d.State)) ? d with { State = (byte[])d.State.Clone() } : d;
        }
    }
    private sealed class HitpointAddScope
    {
        public double seconds;
        public Predicate<double> nearSeconds;

        internal AudioClipModel AddHitpoint(AudioClipModel c)
        {
            // The new manual position is added and the list is re-sorted. Removal entries within
            // HitpointMatchSeconds of it are cleared. Example: adding at 1.000 clears a removal at
            // 1.000 plus any offset smaller than that window.
            return c with { HitpointsAdded = c.HitpointsAdded.Add(seconds).Sort(), HitpointsRemoved = c.HitpointsRemoved.RemoveAll(nearSeconds ??= IsNear) };
        }

        internal bool IsNear(double r)
        {
            return Math.Abs(r - seconds) < HitpointMatchSeconds;
        }
    }
    private sealed class HitpointMoveScope
    {
        public AudioHitpoint hit;
        public double target;
        public Predicate<double> nearHit;

        internal AudioClipModel MoveHitpoint(AudioClipModel c)
        {
            // For a manual hitpoint, added entries near the old position are removed before the
            // target is added. For a detected hitpoint, the added list is kept, the target is
            // appended, and the old seconds go into HitpointsRemoved. The added list is sorted in
            // both cases.
            return c with
            {
                HitpointsAdded = (hit.Manual ? c.HitpointsAdded.RemoveAll(nearHit ??= IsNearHit) : c.HitpointsAdded).Add(target).Sort(),
                HitpointsRemoved = hit.Manual ? c.HitpointsRemoved : c.HitpointsRemoved.Add(hit.Seconds)
            };
        }

        internal bool IsNearHit(double s)
        {
            return Math.Abs(s - hit.Seconds) < HitpointMatchSeconds;
        }
    }
    private sealed class HitpointDeleteScope
    {
        public AudioHitpoint hit;
        public Predicate<double> nearHit;

        internal AudioClipModel DeleteHitpoint(AudioClipModel c)
        {
            // Manual hitpoints vanish by dropping nearby added entries; detected ones are
            // suppressed by recording their seconds as removed.
            return hit.Manual
                ? c with { HitpointsAdded = c.HitpointsAdded.RemoveAll(nearHit ??= IsNearHit) }
                : c with { HitpointsRemoved = c.HitpointsRemoved.Add(hit.Seconds) };
        }

        internal bool IsNearHit(double s)
        {
            return Math.Abs(s - hit.Seconds) < HitpointMatchSeconds;
        }
    }
    private sealed class CrossfadeScope
    {
        public ulong leftId;
        public ulong rightId;
        public TrackModel updated;

        /// <summary>
        /// The pair is ordered, so swapping left and right does not match.
        /// </summary>
        internal bool IsPair(AudioCrossfade p)
        {
            return p.LeftId == leftId && p.RightId == rightId;
        }

        /// <summary>
        /// Ignores its argument and returns the prepared track.
        /// </summary>
        internal TrackModel Replace(TrackModel a)
        {
            return updated;
        }
    }
    private sealed class CrossfadeRangeScope
    {
        public ulong leftId;
        public ulong rightId;
        public double to;
        public double from;

        internal bool IsLeft(ClipModel c)
        {
            return c.Id == leftId;
        }

        internal bool IsOther(ClipModel c)
        {
            return c.Id != leftId && c.Id != rightId;
        }

        internal bool Overlaps(ClipModel c)
        {
            // Overlap is strict with a 1e-9 margin, so clips that only touch the range do not
            // count. Example: with from 4 and to 6, a clip from 6 to 8 fails Start < 6 - 1e-9 and
            // is excluded.
            return c.Start < to - 1e-9 && c.End > from + 1e-9;
        }
    }
    private sealed class HitpointWarpScope
    {
        public IReadOnlyList<AudioHitpoint> hits;
        public AudioClipModel warped;
        public ImmutableList<WarpMarker> sorted;

        internal bool IsUnmatched(WarpMarker m)
        {
            // A marker is unmatched when no hitpoint lies within HoldGap seconds of it.
            return !hits.Any(h => Math.Abs(h.Seconds - m.Seconds) < HoldGap);
        }

        internal AudioClipModel ApplyWarp(AudioClipModel a)
        {
            // Ignores its input and returns the prepared warped clip with warping on, reverse off
            // and the sorted markers.
            return warped with { Warp = true, Reverse = false, WarpMarkers = sorted };
        }
    }
    private sealed class HitpointNeighbourScope
    {
        public AudioHitpoint hit;

        internal bool IsBefore(WarpMarker m)
        {
            // Comparisons are strict, so a marker exactly at the hitpoint is neither before nor
            // after it.
            return m.Seconds < hit.Seconds;
        }

        internal bool IsAfter(WarpMarker m)
        {
            return m.Seconds > hit.Seconds;
        }
    }
    private sealed class HitpointNotesScope
    {
        public int pitch;
        public double noteLength;
        public IReadOnlyList<AudioHitpoint> hits;
        public AudioClipModel clip;
        public bool dynamicVelocity;
        public ImmutableList<NoteModel> notes;

        internal NoteModel ToNote(AudioHitpoint h, int i)
        {
            // Note ids run from 1. Length is the gap to the next hit, or to clip length for the
            // last hit, capped at noteLength and floored at 1/64 beat. Example: hits at beats 2
            // and 2.5 with noteLength 1 give 0.5. Dynamic velocity maps 0 dB to 127 and -48 dB to
            // 20. For -24 dB it computes 127 - 53.5 = 73.5, which Math.Round's default to-even
            // rounding turns into 74, and clamps to 20..127. Otherwise velocity is fixed at 100.
            return new NoteModel(i + 1, pitch, h.Beat,
                Math.Max(1 / 64.0, Math.Min(noteLength, (i + 1 < hits.Count ? hits[i + 1].Beat : clip.Length) - h.Beat)),
                dynamicVelocity ? (int)Math.Clamp(Math.Round(127 + (h.LevelDb * 107.0 / 48)), 20, 127) : 100);
        }

        internal MidiClipModel ApplyNotes(MidiClipModel c)
        {
            // NextNoteId follows the 1..n ids given by ToNote.
            return c with { Notes = notes, NextNoteId = notes.Count + 1 };
        }
    }
    private sealed class SampleEditScope
    {
        public SampleEdit stroke;

        internal AudioClipModel ApplyStroke(AudioClipModel c)
        {
            // SampleEditing.Apply merges the stroke into the clip's existing edit list.
            return c with { SampleEdits = SampleEditing.Apply(c.SampleEdits, stroke) };
        }
    }
    private sealed class VariAudioScope
    {
        public bool enabled;
        public ImmutableList<VariAudioSegment> segments;
        public DawSession session;

        internal AudioClipModel Apply(AudioClipModel c)
        {
            // Segments are converted with the session's tempo at the moment of applying.
            return (c with { VariAudio = enabled }).WithVariAudioSegments(segments, session.Project.Tempo);
        }
    }
    private sealed class LoopScope
    {
        public LoopRegion updated;

        /// <summary>
        /// Replaces the loop region with the precomputed one.
        /// </summary>
        internal Project SetLoop(Project p)
        {
            return p with { Loop = updated };
        }
    }
    private sealed class LoopMoveScope
    {
        public LoopRegion updated;

        /// <summary>
        /// Same replacement, used for loop moves.
        /// </summary>
        internal Project SetLoop(Project p)
        {
            return p with { Loop = updated };
        }
    }
    /// <summary>
    /// Working state for wrapping selected tracks in a new group track with id id. Only topmost
    /// selections are reparented, and Commit places the group at insertAt with the moved tracks
    /// directly after it.
    /// </summary>
    private sealed class GroupScope
    {
        public Project project;
        public List<TrackModel> selected;
        public TrackModel parent;
        public List<TrackModel> blocks;
        public HashSet<ulong> topIds;
        public ulong id;
        public ImmutableList<TrackModel> rest;
        public int insertAt;
        public TrackModel group;
        public IEnumerable<TrackModel> moved;

        internal TrackModel RequireTrack(ulong id)
        {
            return project.FindTrack(id) ?? throw new ArgumentException($"Unknown track id {id}.");
        }

        internal bool IsTopmost(TrackModel t)
        {
            // A track is topmost when it does not sit inside any other selected track.
            return !selected.Any(o => o.Id != t.Id && project.IsWithin(t, o.Id));
        }

        internal int IndexOf(TrackModel t)
        {
            return project.IndexOfTrack(t.Id);
        }

        internal bool IsSibling(TrackModel t)
        {
            return project.ParentGroup(t)?.Id == parent.Id;
        }

        internal IEnumerable<TrackModel> SubtreeOf(TrackModel t)
        {
            return project.Subtree(t.Id);
        }

        internal bool IsBlock(TrackModel t)
        {
            return blocks.Contains(t);
        }

        internal TrackModel Reparent(TrackModel t)
        {
            // Only topmost selected tracks are routed to the new group; their children keep their
            // outputs.
            return topIds.Contains(t.Id) ? t with { Output = id } : t;
        }

        internal Project Commit(Project p)
        {
            // Example: with insertAt 2, the group lands at 2 and the moved tracks at 3 onward.
            // NextTrackId becomes id + 1 because the group consumed id.
            return p with { Tracks = rest.Insert(insertAt, group).InsertRange(insertAt + 1, moved), NextTrackId = id + 1 };
        }
    }
    private sealed class ClipGainScope
    {
        public double db;

        internal AudioClipModel ApplyGain(AudioClipModel c)
        {
            // NaN resets to 0 dB; other values are clamped to -70..24 dB, so 30 becomes 24.
            return c with { GainDb = double.IsNaN(db) ? 0 : Math.Clamp(db, -70.0, 24.0) };
        }
    }
    private sealed class WarpModeScope
    {
        public WarpMode mode;

        internal AudioClipModel ApplyMode(AudioClipModel c)
        {
            return c with { WarpMode = mode };
        }
    }
    private sealed class BeatsSettingsScope
    {
        public double? preserve;
        public BeatsLoop? loop;
        public double? envelope;

        internal AudioClipModel ApplySettings(AudioClipModel c)
        {
            // A null setting keeps the clip's current value.
            return c with { BeatsPreserve = preserve ?? c.BeatsPreserve, BeatsLoop = loop ?? c.BeatsLoop, BeatsEnvelope = envelope ?? c.BeatsEnvelope };
        }
    }
    private sealed class WarpMarkerAddScope
    {
        public double beat;
        public ImmutableList<WarpMarker> markers;

        internal bool IsAtBeat(WarpMarker m)
        {
            // Markers within TransitionBeatTolerance of the beat count as being at it.
            return Math.Abs(m.Beat - beat) < TransitionBeatTolerance;
        }

        internal AudioClipModel ApplyMarkers(AudioClipModel c)
        {
            return c with { WarpMarkers = markers };
        }
    }
    private sealed class WarpMarkerMoveScope
    {
        public int index;
        public double beat;

        internal AudioClipModel MoveMarker(AudioClipModel c)
        {
            // index must be valid for the clip's marker list, or the immutable list call throws.
            return c with { WarpMarkers = c.WarpMarkers.SetItem(index, c.WarpMarkers[index] with { Beat = beat }) };
        }
    }
    private sealed class WarpMarkerDeleteScope
    {
        public int index;

        internal AudioClipModel DeleteMarker(AudioClipModel c)
        {
            // Same index rule as the move.
            return c with { WarpMarkers = c.WarpMarkers.RemoveAt(index) };
        }
    }
    private sealed class WarpRetimeScope
    {
        public WarpMarker origin;
        public double bpm;

        internal WarpMarker Retime(WarpMarker m)
        {
            // Beat follows the elapsed seconds from origin at the given tempo. Example: origin at
            // beat 4 and 1 s, bpm 120, and a marker at 2 s gives 4 + 1 × 120 / 60 = 6.
            return m with { Beat = origin.Beat + ((m.Seconds - origin.Seconds) * bpm / 60) };
        }
    }
    private sealed class ReverseScope
    {
        public bool reverse;

        internal AudioClipModel ApplyReverse(AudioClipModel c)
        {
            // Reversing always turns warp off; un-reversing keeps the clip's current warp flag.
            return c with { Reverse = reverse, Warp = !reverse && c.Warp };
        }
    }
    private sealed class NotesScope
    {
        public ImmutableList<NoteModel> notes;

        internal MidiClipModel ApplyNotes(MidiClipModel c)
        {
            // Replaces all notes and sets the next id one past the note count.
            return c with { Notes = notes, NextNoteId = notes.Count + 1 };
        }
    }
    private sealed class ClipMoveScope
    {
        /// <summary>
        /// isClip is filled lazily by ClipMoveTracksScope and then reused as the removal predicate.
        /// </summary>
        public ulong clipId;
        public double oldStart;
        public double oldEnd;
        public double delta;
        public Predicate<ClipModel> isClip;

        internal bool IsClip(ClipModel c)
        {
            return c.Id == clipId;
        }

        internal TrackModel MoveAutomation(TrackModel t)
        {
            // Shifts automation lying in the clip's old span by delta.
            return MoveAutomationInRange(t, oldStart, oldEnd, delta);
        }
    }
    private sealed class ClipMoveTracksScope
    {
        public TrackModel newSource;
        public TrackModel newTarget;
        public DawSession.ClipMoveScope move;

        internal TrackModel UpdateSource(TrackModel a)
        {
            // Drops the moved clip from the updated source; the target already holds it.
            return newSource with { Clips = newSource.Clips.RemoveAll(move.isClip ??= move.IsClip) };
        }

        internal TrackModel UpdateTarget(TrackModel a)
        {
            return newTarget;
        }
    }
    private sealed class SourceTrackScope
    {
        public ulong srcId;

        /// <summary>
        /// The three predicates split moves by whether they start at the source track, land on it,
        /// or land elsewhere.
        /// </summary>
        internal bool FromSource((ulong fromTrack, ClipModel clip, double delta, ulong toTrack, double snapStart) v)
        {
            return v.fromTrack == srcId;
        }

        internal bool ToSource((ulong fromTrack, ClipModel clip, double delta, ulong toTrack, double snapStart) v)
        {
            return v.toTrack == srcId;
        }

        internal bool ToOther((ulong fromTrack, ClipModel clip, double delta, ulong toTrack, double snapStart) v)
        {
            return v.toTrack != srcId;
        }
    }
    private sealed class ClipsMoveScope
    {
        public List<(double lo, double hi, double d)> sameTrackRanges;
        public HashSet<ulong> clipIdsToRemove;
        public Predicate<ClipModel> isRemoved;

        internal TrackModel MoveAutomation(TrackModel t)
        {
            // Shifts automation in each (lo, hi) range by its delta for moves that stay on one
            // track.
            return MoveAutomationInRanges(t, sameTrackRanges);
        }

        internal TrackModel RemoveClips(TrackModel t)
        {
            // The removal predicate is cached on first use and matches clips by id in
            // clipIdsToRemove.
            return t with { Clips = t.Clips.RemoveAll(isRemoved ??= IsRemoved) };
        }

        internal bool IsRemoved(ClipModel c)
        {
            return clipIdsToRemove.Contains(c.Id);
        }
    }
    private sealed class TrackPairScope
    {
        public TrackModel newSource;
        public TrackModel newTarget;

        /// <summary>
        /// Both methods ignore their argument and return the prepared tracks.
        /// </summary>
        internal TrackModel UpdateSource(TrackModel a)
        {
            return newSource;
        }

        internal TrackModel UpdateTarget(TrackModel a)
        {
            return newTarget;
        }
    }
    private sealed class SessionClipScope
    {
        public ulong clipId;

        internal bool Matches(KeyValuePair<ulong, SessionClipModel> kv)
        {
            // Finds a session slot by the id of the clip it holds.
            return kv.Value.Clip.Id == clipId;
        }
    }
    private sealed partial class BeatScaleScope
    {
        public double ratio;
        public Func<AutomationPoint, AutomationPoint> scalePoint;

        internal WarpMarker ScaleMarker(WarpMarker m)
        {
            // Every beat position is multiplied by ratio, so with ratio 2 a marker at beat 3 moves
            // to 6. Gain points and automation points are scaled the same way, the latter through
            // a cached ScaleAutomationPoint delegate.
            return m with { Beat = m.Beat * ratio };
        }

        internal ClipGainPoint ScaleGainPoint(ClipGainPoint p)
        {
            return p with { Beat = p.Beat * ratio };
        }

        internal AutomationLane ScaleLane(AutomationLane l)
        {
            return l with { Points = l.Points.Select(scalePoint ??= ScaleAutomationPoint).ToImmutableList() };
        }
    }
}
