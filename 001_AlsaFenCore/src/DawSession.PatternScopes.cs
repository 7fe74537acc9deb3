/*
 * Groups the working state and small predicates behind several DawSession operations: mix-space
 * collisions and spreading, solo muting, clip activity and finding relevance, scattering, removal
 * matching, modular parameter rebinding, analysis segmenting, level moves and step-pattern edits.
 * Callers fill each scope's public fields first, then pass its methods as delegates to LINQ,
 * ImmutableList.RemoveAll or clip rewriters. Several scopes cache those delegates in fields on
 * first use, so repeated scans reuse one instance. ModularRebindScope first fills its dropped set
 * in RebindParams, and its pruning methods then read that set to remove stale automation, mappings
 * and modulations. The pattern scopes each expose an Apply that turns one MidiClipModel into an
 * edited copy, and timing and row edits finish through DawSession.Reshape.
 */
using System.Security.Cryptography;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Modular;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : System.IDisposable
{
    private sealed partial class CollisionBandScope
    {
        /// <summary>
        /// Returns the first item of the pair that StemFeatures.Frames builds from this walk's own
        /// features and the other stem's features. The band index selects the group in
        /// MixSpaceBandGroups, so it must be a valid index into that array.
        /// </summary>
        internal bool[] BandFrames(int band)
        {
            return AlsaFen.Core.AutoMix.StemFeatures.Frames(this.pair.walk.mine.Features, this.theirs.Features, AlsaFen.Core.DawSession.MixSpaceBandGroups[band]).Item1;
        }

        /// <summary>
        /// Ends the span for one band at "at". A MixSpaceCollision against the paired track is
        /// recorded only if a span was open and it lasted at least 1 in the units of "at".
        /// </summary>
        internal void CloseBand(int band, double at)
        {
            double openedAt;
            System.Nullable<double> opened = this.open[band];
            if (opened.HasValue)
            {
                openedAt = opened.GetValueOrDefault();
                // For example, a span opened at 3.0 and closed at 3.6 records nothing, while
                // closing it at 4.0 records the span 3.0 to 4.0.
                if (at - openedAt >= 1d)
                {
                    this.pair.walk.found.Add(new AlsaFen.Core.DawSession.MixSpaceCollision(this.pair.other.Id, this.pair.other.Name, band, openedAt, at));
                }
            }
            // The slot is cleared even when nothing was recorded or no span was open, so the next
            // opening starts a fresh span.
            this.open[band] = default(System.Nullable<double>);
        }
    }

    /// <summary>
    /// Builds mix-space keyframes that keep one track's azimuth away from another track over a beat
    /// range. The caller sets every field before use.
    /// </summary>
    private sealed class SpreadScope
    {
        /// <summary>
        /// Start beat of the range. InRange includes it.
        /// </summary>
        public double start;

        /// <summary>
        /// End beat of the range. InRange also includes this bound, so a beat equal to either end
        /// counts as inside.
        /// </summary>
        public double end;

        public AlsaFen.Core.DawSession session;

        public ulong trackId;

        public ulong other;

        /// <summary>
        /// Azimuth differences are multiplied by this value, so opposite signs put the track on
        /// opposite sides of the other track.
        /// </summary>
        public int side;

        public SpreadScope()
        {
        }

        internal bool InRange(double beat)
        {
            return beat >= this.start && beat <= this.end;
        }

        /// <summary>
        /// When apart is false, the track's own placement at that beat is copied unchanged.
        /// Otherwise only the azimuth is moved, and distance, height and width stay the track's
        /// own.
        /// </summary>
        internal MixSpaceKeyframe KeyframeAt(double beat, bool apart)
        {
            MixSpacePlacement own = this.session.MixSpacePlacementAt(this.trackId, beat);
            if (!apart)
            {
                return new MixSpaceKeyframe(beat, new System.Nullable<double>(own.Azimuth), new System.Nullable<double>(own.Distance), new System.Nullable<double>(own.Height), new System.Nullable<double>(own.Width), null);
            }
            MixSpacePlacement rival = this.session.MixSpacePlacementAt(this.other, beat);
            // The required gap is 20 plus SingingBelowPeakDb times the mean of both widths, with
            // each width first clamped to 0..2. Two tracks of width 4 therefore count the same as
            // two of width 2.
            double spread = 20d + AlsaFen.Core.DawSession.SingingBelowPeakDb * (System.Math.Clamp(own.Width, 0d, 2d) + System.Math.Clamp(rival.Width, 0d, 2d)) / 2d;
            // With side +1, own at 10 and rival at 0, the own azimuth is kept if 10 is at least
            // the gap. Otherwise the track is placed exactly one gap past the rival on the chosen
            // side.
            double azimuth = (this.side * (own.Azimuth - rival.Azimuth)) >= spread ? own.Azimuth : (rival.Azimuth + this.side * spread);
            // If the chosen position goes beyond JumpDegrees in magnitude, the track is moved one
            // gap to the rival's other side instead.
            if (System.Math.Abs(azimuth) > AlsaFen.Core.DawSession.JumpDegrees)
            {
                azimuth = rival.Azimuth - this.side * spread;
            }
            // The final azimuth is clamped to the range from -90 to JumpDegrees, even after the
            // side flip.
            return new MixSpaceKeyframe(beat, new System.Nullable<double>(System.Math.Clamp(azimuth, -90d, AlsaFen.Core.DawSession.JumpDegrees)), new System.Nullable<double>(own.Distance), new System.Nullable<double>(own.Height), new System.Nullable<double>(own.Width), null);
        }

        internal MixSpaceKeyframe ApartKeyframeAt(double beat)
        {
            return this.KeyframeAt(beat, true);
        }
    }

    private sealed class SoloScope
    {
        /// <summary>
        /// Item1 is the set of soloed track ids that IsSoloed checks.
        /// </summary>
        public System.ValueTuple<System.Collections.Immutable.ImmutableHashSet<ulong>, long> solo;

        public AlsaFen.Core.Model.Project project;

        public SoloScope()
        {
        }

        internal bool IsSoloed(AlsaFen.Core.Model.TrackModel t)
        {
            AlsaFen.Core.Model.TrackModel track = t;
            // This walks up through parent groups, so a track counts as soloed when it or any
            // group above it is in the solo set. The walk ends when ParentGroup returns null.
            // The walk is capped by the track count, so a cycle in group outputs still ends.
            int steps = 0;
            while (track is not null && steps++ <= this.project.Tracks.Count)
            {
                if (this.solo.Item1.Contains(track.Id))
                {
                    return true;
                }
                track = this.project.ParentGroup(track);
            }
            return false;
        }

        /// <summary>
        /// Returns and groups are never muted, and neither is any track that IsSoloed accepts.
        /// Every other track comes back as a muted copy. Soloed tracks are returned as they are, so
        /// any mute they already have stays.
        /// </summary>
        internal AlsaFen.Core.Model.TrackModel MuteUnsoloed(AlsaFen.Core.Model.TrackModel t)
        {
            if (!t.IsReturn && !t.IsGroup && !this.IsSoloed(t))
            {
                return t with
                {
                    Mute = true
                };
            }
            return t;
        }
    }

    /// <summary>
    /// Decides which clips, tracks and findings fall inside a beat window. A clip counts only if it
    /// overlaps the open interval between start and end.
    /// </summary>
    private sealed class ActivityScope
    {
        public AlsaFen.Core.DawSession session;

        public double end;

        public double start;

        /// <summary>
        /// Both delegate fields start null and are built on first use, so every Any call after that
        /// reuses the same delegate.
        /// </summary>
        public System.Func<AlsaFen.Core.Model.ClipModel, bool> activeClip;

        public System.Func<ulong, bool> activeTrack;

        public ActivityScope()
        {
        }

        /// <summary>
        /// A plain track is checked alone, wrapped in a one-item list so both branches share the
        /// same Any call. A group is checked through Project.Subtree. An id that FindTrack cannot
        /// resolve gives false.
        /// </summary>
        internal bool HasActiveClips(ulong id)
        {
            AlsaFen.Core.Model.TrackModel track = this.session.Project.FindTrack(id);
            if (track is not null)
            {
                System.Collections.Generic.IReadOnlyList<AlsaFen.Core.Model.TrackModel> tracks;
                if (!track.IsGroup)
                {
                    System.Collections.Generic.IReadOnlyList<AlsaFen.Core.Model.TrackModel> single = new System.Collections.Generic.List<AlsaFen.Core.Model.TrackModel>(1)
                    {
                        track
                    };
                    tracks = single;
                }
                else
                {
                    tracks = this.session.Project.Subtree(id);
                }
                return System.Linq.Enumerable.Any<AlsaFen.Core.Model.TrackModel>((System.Collections.Generic.IEnumerable<AlsaFen.Core.Model.TrackModel>)tracks, new System.Func<AlsaFen.Core.Model.TrackModel, bool>(this.TrackHasActiveClip));
            }
            return false;
        }

        internal bool TrackHasActiveClip(AlsaFen.Core.Model.TrackModel x)
        {
            return System.Linq.Enumerable.Any<AlsaFen.Core.Model.ClipModel>((System.Collections.Generic.IEnumerable<AlsaFen.Core.Model.ClipModel>)x.Clips, this.activeClip ?? (this.activeClip = new System.Func<AlsaFen.Core.Model.ClipModel, bool>(this.IsActiveClip)));
        }

        /// <summary>
        /// Disabled clips never count, and the overlap test is strict. With a window from 8 to 16,
        /// a clip from 4 to 8 and a clip from 16 to 20 are both inactive, but a clip from 4 to 8.01
        /// is active.
        /// </summary>
        internal bool IsActiveClip(AlsaFen.Core.Model.ClipModel c)
        {
            return c.Enabled && c.Start < this.end && c.End > this.start;
        }

        /// <summary>
        /// A finding is global when it lists no tracks, or when every track it lists is id 0,
        /// cannot be found, or is a return.
        /// </summary>
        internal bool IsGlobal(AlsaFen.Core.AutoMix.AutoMixFinding f)
        {
            return f.Tracks.Count == 0 || System.Linq.Enumerable.All<ulong>((System.Collections.Generic.IEnumerable<ulong>)f.Tracks, new System.Func<ulong, bool>(this.IsGlobalTrack));
        }

        internal bool IsGlobalTrack(ulong id)
        {
            bool global = id == 0ul;
            if (!global)
            {
                AlsaFen.Core.Model.TrackModel track = this.session.Project.FindTrack(id);
                bool orphan;
                if (track is null || track.IsReturn)
                {
                    orphan = true;
                }
                else
                {
                    orphan = false;
                }
                global = orphan;
            }
            return global;
        }

        /// <summary>
        /// Global findings are always relevant. Any other finding is relevant only if at least one
        /// of its tracks passes IsActiveTrack.
        /// </summary>
        internal bool IsRelevant(AlsaFen.Core.AutoMix.AutoMixFinding f)
        {
            if (!this.IsGlobal(f))
            {
                return System.Linq.Enumerable.Any<ulong>((System.Collections.Generic.IEnumerable<ulong>)f.Tracks, this.activeTrack ?? (this.activeTrack = new System.Func<ulong, bool>(this.IsActiveTrack)));
            }
            return true;
        }

        /// <summary>
        /// Id 0, unknown ids and return tracks give false before any clip scan. Other tracks need
        /// an active clip, either on the track itself or, for groups, in the group's subtree.
        /// </summary>
        internal bool IsActiveTrack(ulong id)
        {
            if (id != 0ul)
            {
                AlsaFen.Core.Model.TrackModel track = this.session.Project.FindTrack(id);
                if (track is not null && !track.IsReturn)
                {
                    return this.HasActiveClips(id);
                }
            }
            return false;
        }
    }

    private sealed class ScatterScope
    {
        public AlsaFen.Core.DawSession session;

        public System.Collections.Generic.IReadOnlyCollection<ulong> trackIds;

        public System.Random dice;

        public ScatterScope()
        {
        }

        /// <summary>
        /// Tracks pinned in space, and tracks with no mix-space device, are never scattered. A null
        /// trackIds allows every remaining track, while a set limits scattering to its members.
        /// </summary>
        internal bool CanScatter(AlsaFen.Core.Model.TrackModel t)
        {
            return !t.SpacePinned && this.session.MixSpaceDevice(t.Id) is not null && (this.trackIds == null || System.Linq.Enumerable.Contains<ulong>((System.Collections.Generic.IEnumerable<ulong>)this.trackIds, t.Id));
        }

        /// <summary>
        /// Maps NextDouble's [0, 1) range onto [-1, 1). For example, 0.25 becomes -0.5 and 0.75
        /// becomes 0.5.
        /// </summary>
        internal double NextSigned()
        {
            return dice.NextDouble() * 2d - 1d;
        }
    }

    private sealed class RemovalScope
    {
        public ulong trackId;

        public string id;

        public RemovalScope()
        {
        }

        internal bool IsStem(AlsaFen.Core.AutoMix.AutoMixStem s)
        {
            return s.TrackId == this.trackId;
        }

        /// <summary>
        /// Splits the finding id on ':' and searches every segment except the first. For example,
        /// with id "7", "gap:7:9" matches but "7:gap" does not. An id with no ':' never matches.
        /// </summary>
        internal bool MentionsId(string findingId)
        {
            return System.Linq.Enumerable.Contains<string>(System.Linq.Enumerable.Skip<string>(findingId.Split(':', System.StringSplitOptions.None), 1), this.id);
        }

        internal bool InvolvesTrack(AlsaFen.Core.AutoMix.AutoMixFinding f)
        {
            return System.Linq.Enumerable.Contains<ulong>((System.Collections.Generic.IEnumerable<ulong>)f.Tracks, this.trackId);
        }

        /// <summary>
        /// An accepted entry matches when its FindingId mentions the removed id in the same way a
        /// finding id does.
        /// </summary>
        internal bool IsAcceptedFor(AlsaFen.Core.AutoMix.AutoMixAccepted a)
        {
            return this.MentionsId(a.FindingId);
        }
    }

    private sealed class KeyframeScope
    {
        public double beat;

        public MixSpaceKeyframe moved;

        public KeyframeScope()
        {
        }

        /// <summary>
        /// Both beat tests use a strict tolerance, so a keyframe exactly TransitionBeatTolerance
        /// away does not match.
        /// </summary>
        internal bool IsAtBeat(MixSpaceKeyframe k)
        {
            return System.Math.Abs(k.Beat - this.beat) < AlsaFen.Core.DawSession.TransitionBeatTolerance;
        }

        internal bool IsAtMovedBeat(MixSpaceKeyframe k)
        {
            return System.Math.Abs(k.Beat - this.moved.Beat) < AlsaFen.Core.DawSession.TransitionBeatTolerance;
        }
    }

    private sealed class ModularRebindScope
    {
        /// <summary>
        /// Holds (track, device, param id) keys whose exposed parameter was removed or changed by a
        /// rebind. RebindParams fills this set, and the pruning methods below read it.
        /// </summary>
        public System.Collections.Generic.HashSet<(ulong, ulong, string)> dropped;

        /// <summary>
        /// The project as it was before the edit. It is used to look up each master device's
        /// previous version.
        /// </summary>
        public AlsaFen.Core.Model.Project before;

        public ModularRebindScope()
        {
        }

        /// <summary>
        /// Rebuilds one modular device's parameter values after its patch may have changed. Params
        /// exposed by the old patch but gone or changed in the new one are recorded as dropped.
        /// Values bound to slots the new patch lacks are removed. Newly exposed params are filled
        /// in from the current module settings.
        /// </summary>
        internal System.Collections.Immutable.ImmutableDictionary<string, double> RebindParams(ulong trackId, ulong deviceId, string type, byte[] state, System.Collections.Immutable.ImmutableDictionary<string, double> values, string oldType, byte[] oldState, bool existed)
        {
            AlsaFen.Core.Modular.ModularPatch b;
            AlsaFen.Core.Modular.ModularPatch c;
            try
            {
                // The new patch comes from the stored state, or from the catalog default for the
                // type when no state is stored.
                b = (state == null) ? AlsaFen.Core.Modular.ModularCatalog.DefaultPatch(type) : AlsaFen.Core.Modular.ModularPatch.FromState(state);
                // A device that did not exist before, or whose old type was not modular, is
                // compared against an empty patch. Every one of its exposed params then counts as
                // new, and none counts as dropped.
                c = (!existed || !AlsaFen.Core.Modular.ModularCatalog.IsModular(oldType)) ? AlsaFen.Core.Modular.ModularPatch.Empty : ((oldState == null) ? AlsaFen.Core.Modular.ModularCatalog.DefaultPatch(oldType) : AlsaFen.Core.Modular.ModularPatch.FromState(oldState));
            }
            catch (System.Exception ex) when (ex is System.FormatException or System.ArgumentException)
            {
                // If either patch fails to parse, the values come back unchanged and nothing is
                // added to the dropped set.
                return values;
            }
            // Maps each slot to its exposed entry in the new patch. Slots must be unique, because
            // ToDictionary throws on a repeated key and this call sits outside the try.
            System.Collections.Generic.Dictionary<int, AlsaFen.Core.Modular.ModularExposed> bound = System.Linq.Enumerable.ToDictionary<AlsaFen.Core.Modular.ModularExposed, int>((System.Collections.Generic.IEnumerable<AlsaFen.Core.Modular.ModularExposed>)b.Exposed, (AlsaFen.Core.Modular.ModularExposed e) => e.Slot);
            foreach (AlsaFen.Core.Modular.ModularExposed e2 in c.Exposed)
            {
                AlsaFen.Core.Modular.ModularExposed other;
                // An old entry is dropped when its slot is missing from the new patch or holds a
                // different entry there. Moving a param to another slot counts as a drop.
                if (!bound.TryGetValue(e2.Slot, out other) || other != e2)
                {
                    this.dropped.Add((trackId, deviceId, e2.ParamId));
                }
            }
            // The matching keys are copied into a list first, because values is reassigned inside
            // the loop. Keys that SlotOf cannot map to a slot are always kept.
            foreach (string item in System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.Where<string>(values.Keys, (string k) =>
            {
                int? num = AlsaFen.Core.Modular.ModularExposed.SlotOf(k);
                {
                    if (num.HasValue)
                    {
                        int num2 = num.GetValueOrDefault();
                        return !bound.ContainsKey(num2);
                    }
                    return false;
                }
            })))
            {
                values = values.Remove(item);
            }
            foreach (AlsaFen.Core.Modular.ModularExposed e3 in b.Exposed)
            {
                // For a device that already existed, every newly exposed param is overwritten. For
                // a new device, a value that is already present wins, and only missing params are
                // filled.
                if (!c.Exposed.Contains(e3) && (existed || !values.ContainsKey(e3.ParamId)))
                {
                    // The stored value is the module parameter's current setting, converted to a
                    // position by the exposed spec.
                    values = values.SetItem(e3.ParamId, b.ExposedSpec(e3).ToPosition(b.Find(e3.Module).Param(e3.Param)));
                }
            }
            return values;
        }

        /// <summary>
        /// Walks the devices by index while writing into a separate result list. SetItem keeps the
        /// count the same, so index i still points at the same device in both lists.
        /// </summary>
        internal System.Collections.Immutable.ImmutableList<AlsaFen.Core.Model.DeviceModel> RebindDevices(ulong trackId, System.Collections.Immutable.ImmutableList<AlsaFen.Core.Model.DeviceModel> devices, System.Func<ulong, AlsaFen.Core.Model.DeviceModel> oldDevice)
        {
            System.Collections.Immutable.ImmutableList<AlsaFen.Core.Model.DeviceModel> result = devices;
            for (int i = 0; i < devices.Count; i++)
            {
                AlsaFen.Core.Model.DeviceModel d = devices[i];
                if (AlsaFen.Core.Modular.ModularCatalog.IsModular(d.Type))
                {
                    AlsaFen.Core.Model.DeviceModel old = oldDevice(d.Id);
                    // A device is skipped when an old version exists with the same type and the
                    // same State and Params references. Both checks compare references, so an
                    // equal but newly built array or dictionary still triggers a rebind.
                    if ((old == null) || !(old.Type == d.Type) || old.State != d.State || old.Params != d.Params)
                    {
                        System.Collections.Immutable.ImmutableDictionary<string, double> values = this.RebindParams(trackId, d.Id, d.Type, d.State, d.Params, old?.Type, old?.State, old is not null);
                        // The copy is made only when RebindParams returned a different dictionary,
                        // so unchanged devices keep their original instance.
                        if (values != d.Params)
                        {
                            result = result.SetItem(i, d with
                            {
                                Params = values
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null for a master device that did not exist before, which RebindParams then
        /// treats as a new device.
        /// </summary>
        internal AlsaFen.Core.Model.DeviceModel OldMasterDevice(ulong id)
        {
            return this.before.Master.Devices.Find((AlsaFen.Core.Model.DeviceModel d) => d.Id == id);
        }

        /// <summary>
        /// Only device-parameter targets can be dropped. The master track is looked up under track
        /// id 0.
        /// </summary>
        internal bool IsDropped(ulong trackId, AlsaFen.Core.Model.AutomationTarget target)
        {
            return target.Kind == AlsaFen.Core.Model.AutomationKind.DeviceParam && this.dropped.Contains((trackId, target.Id, target.Param));
        }

        /// <summary>
        /// Removes the track's automation lanes whose targets were dropped, and does the same
        /// inside each session clip. The original instance is returned when nothing was removed, so
        /// callers can detect a change by reference.
        /// </summary>
        internal AlsaFen.Core.Model.TrackModel PruneTrack(AlsaFen.Core.Model.TrackModel t)
        {
            AlsaFen.Core.DawSession.TrackPruneScope scope = new AlsaFen.Core.DawSession.TrackPruneScope();
            scope.owner = this;
            scope.t = t;
            System.Collections.Immutable.ImmutableList<AlsaFen.Core.Model.AutomationLane> lanes = scope.t.Automation.RemoveAll(new System.Predicate<AlsaFen.Core.Model.AutomationLane>(scope.IsDroppedLane));
            System.Collections.Immutable.ImmutableDictionary<ulong, AlsaFen.Core.Model.SessionClipModel> sessionClips = scope.t.SessionClips;
            foreach (System.Collections.Generic.KeyValuePair<ulong, AlsaFen.Core.Model.SessionClipModel> item in scope.t.SessionClips)
            {
                ulong id;
                AlsaFen.Core.Model.SessionClipModel value;
                ulong key;
                AlsaFen.Core.Model.SessionClipModel value2;
                item.Deconstruct(out key, out value2);
                id = key;
                value = value2;
                System.Collections.Immutable.ImmutableList<AlsaFen.Core.Model.AutomationLane> lanes2 = value.Automation.RemoveAll(scope.sessionLaneFilter ?? (scope.sessionLaneFilter = new System.Predicate<AlsaFen.Core.Model.AutomationLane>(scope.IsDroppedSessionLane)));
                // A session clip is replaced only when lanes were actually removed, judged by the
                // lane count.
                if (lanes2.Count != value.Automation.Count)
                {
                    sessionClips = sessionClips.SetItem(id, value with
                    {
                        Automation = lanes2
                    });
                }
            }
            if (lanes.Count != scope.t.Automation.Count || sessionClips != scope.t.SessionClips)
            {
                return scope.t with
                {
                    Automation = lanes,
                    SessionClips = sessionClips
                };
            }
            return scope.t;
        }

        internal bool IsDroppedMasterLane(AlsaFen.Core.Model.AutomationLane l)
        {
            return this.IsDropped(0ul, l.Target);
        }

        internal bool IsDroppedMapping(AlsaFen.Core.Model.MidiMapping m)
        {
            AlsaFen.Core.Model.AutomationTarget param = m.Target.Param;
            // Mappings without a parameter target are never dropped.
            return param != null && this.IsDropped(m.TrackId, param);
        }

        internal bool IsDroppedModulation(AlsaFen.Core.Model.ModulationModel m)
        {
            // Checked against the target endpoint only. Dropping a source parameter does not
            // remove a modulation.
            return this.dropped.Contains((m.TargetTrackId, m.TargetDeviceId, m.Param));
        }
    }

    /// <summary>
    /// Binds one track to its rebind owner, so the RemoveAll predicates can check that track's id
    /// against the dropped set.
    /// </summary>
    private sealed class TrackPruneScope
    {
        public AlsaFen.Core.Model.TrackModel t;

        public AlsaFen.Core.DawSession.ModularRebindScope owner;

        public System.Predicate<AlsaFen.Core.Model.AutomationLane> sessionLaneFilter;

        public TrackPruneScope()
        {
        }

        internal bool IsDroppedLane(AlsaFen.Core.Model.AutomationLane l)
        {
            return this.owner.IsDropped(this.t.Id, l.Target);
        }

        internal bool IsDroppedSessionLane(AlsaFen.Core.Model.AutomationLane l)
        {
            return this.owner.IsDropped(this.t.Id, l.Target);
        }
    }

    /// <summary>
    /// Checks modulation endpoints against the project as it stands after an edit.
    /// </summary>
    private sealed class ModulationCheckScope
    {
        public AlsaFen.Core.Model.Project next;

        public ModulationCheckScope()
        {
        }

        /// <summary>
        /// Track id 0 means the master track, which needs a nonzero device id found in the master's
        /// devices. On any other track, device id 0 refers to the track's instrument and requires
        /// one to exist. Unknown tracks always fail.
        /// </summary>
        internal bool EndpointExists(ulong trackId, ulong deviceId)
        {
            if (trackId == 0ul)
            {
                return (deviceId != 0ul) && (this.next.Master.FindDevice(deviceId) is not null);
            }
            AlsaFen.Core.Model.TrackModel track = this.next.FindTrack(trackId);
            if (track is not null)
            {
                if (deviceId != 0ul)
                {
                    return track.FindDevice(deviceId) is not null;
                }
                return track.Instrument is not null;
            }
            return false;
        }

        /// <summary>
        /// A modulation is dangling if either its source or its target endpoint no longer exists.
        /// </summary>
        internal bool IsDangling(AlsaFen.Core.Model.ModulationModel m)
        {
            return !this.EndpointExists(m.SourceTrackId, m.SourceDeviceId) || !this.EndpointExists(m.TargetTrackId, m.TargetDeviceId);
        }
    }

    /// <summary>
    /// Holds the beat window, project copy and sample rate for one analysis run. It also holds the
    /// callbacks used to report progress.
    /// </summary>
    private sealed class AnalysisScope
    {
        public double to;

        public double from;

        public AlsaFen.Core.Model.Project copy;

        public uint rate;

        public AlsaFen.Core.DawSession session;

        public System.IProgress<double> progress;

        public double totalSeconds;

        public System.Collections.Generic.Dictionary<ulong, double> energyOf;

        public AlsaFen.Core.DawSession.AnalysisOptions options;

        public AnalysisScope()
        {
        }

        /// <summary>
        /// Accepts only section markers that overlap the window strictly. A section ending exactly
        /// at "from" is excluded.
        /// </summary>
        internal bool IsSectionInRange(AlsaFen.Core.Model.ArrangementMarker m)
        {
            return m.IsSection && ((m.Start < this.to) && ((m.Start + m.Length) > this.from));
        }

        /// <summary>
        /// Converts a beat to seconds measured from the window start, after clamping the beat into
        /// the window. Any beat before "from" gives 0, and any beat after "to" gives the full
        /// window duration.
        /// </summary>
        internal double SecondsAt(double beat)
        {
            return this.copy.TempoMap.Duration(this.from, System.Math.Clamp(beat, this.from, this.to), this.copy.Tempo);
        }

        /// <summary>
        /// Item4 and Item5 are the start and end beats. At a rate of 48000, a start 1.5 seconds
        /// into the window becomes sample 72000.
        /// </summary>
        internal (long, long) SampleRange((string, ulong?, string, double, double) s)
        {
            return (
                (long)System.Math.Round((this.SecondsAt(s.Item4) * (double)this.rate)), 
                (long)System.Math.Round((this.SecondsAt(s.Item5) * (double)this.rate)));
        }

        internal TrackRole RoleOf(AlsaFen.Core.Model.TrackModel t)
        {
            return this.session.ArrangeRole(t).Role;
        }

        /// <summary>
        /// The session's progress property changes only while an analysis is marked as running. The
        /// optional IProgress receives every value regardless.
        /// </summary>
        internal void ReportProgress(double v)
        {
            if (this.session.IsAnalysisRunning)
            {
                this.session.AnalysisProgress = new System.Nullable<double>(v);
            }
            this.progress?.Report(v);
        }

        /// <summary>
        /// A null TrackIds means every skipped track was requested.
        /// </summary>
        internal bool IsRequested(AlsaFen.Core.AutoMix.AutoMixSkipped s)
        {
            return (this.options.TrackIds == null) || System.Linq.Enumerable.Contains<ulong>((System.Collections.Generic.IEnumerable<ulong>)this.options.TrackIds, s.TrackId);
        }
    }

    private sealed class SegmentScope
    {
        public System.Collections.Generic.List<AlsaFen.Core.AutoMix.AutoMixStem> heard;

        /// <summary>
        /// Measured values, indexed in step with the segment list passed to ToSegment. Index i must
        /// exist for each segment.
        /// </summary>
        public (double, double, double)[] measured;

        public AlsaFen.Core.DawSession.AnalysisScope analysis;

        public SegmentScope()
        {
        }

        /// <summary>
        /// Throws InvalidOperationException if the id is not among the heard stems.
        /// </summary>
        internal double LevelOf(ulong id)
        {
            return System.Linq.Enumerable.First<AlsaFen.Core.AutoMix.AutoMixStem>((System.Collections.Generic.IEnumerable<AlsaFen.Core.AutoMix.AutoMixStem>)this.heard, (AlsaFen.Core.AutoMix.AutoMixStem s) => s.TrackId == id).LevelLufs;
        }

        /// <summary>
        /// The fractions place the segment's start and end within the full analysed duration.
        /// Energy is NaN for a segment with no track id, or for a track with no energy entry.
        /// </summary>
        internal AlsaFen.Core.DawSession.AnalysisSegment ToSegment((string, ulong?, string, double, double) s, int i)
        {
            AlsaFen.Core.DawSession.AnalysisSegment segment = new AlsaFen.Core.DawSession.AnalysisSegment(s.Item1, s.Item2, s.Item3, s.Item4, s.Item5, this.measured[i].Item1, this.measured[i].Item2, this.measured[i].Item3)
            {
                FromFraction = this.analysis.SecondsAt(s.Item4) / this.analysis.totalSeconds,
                ToFraction = this.analysis.SecondsAt(s.Item5) / this.analysis.totalSeconds,
                Energy = s.Item2 is ulong trackId && this.analysis.energyOf.TryGetValue(trackId, out double energy) ? energy : double.NaN
            };
            return segment;
        }
    }

    private sealed class LevelScope
    {
        public AlsaFen.Core.DawSession session;

        public System.Collections.Generic.HashSet<ulong> chosen;

        public System.Collections.Generic.Dictionary<ulong, double> levelsAfter;

        public System.Func<AlsaFen.Core.AutoMix.AutoMixMove, bool> moveFilter;

        public LevelScope()
        {
        }

        /// <summary>
        /// Tracks that cannot be found count as unlocked.
        /// </summary>
        internal bool IsLocked(ulong id)
        {
            return this.session.Project.FindTrack(id)?.MixLocked ?? false;
        }

        internal bool IsChosen(AlsaFen.Core.AutoMix.AutoMixMove m)
        {
            return this.chosen.Contains(m.TrackId);
        }

        internal bool HasLevel(AlsaFen.Core.AutoMix.AutoMixMove m)
        {
            return this.levelsAfter.ContainsKey(m.TrackId);
        }

        /// <summary>
        /// Both level lookups throw KeyNotFoundException for a track with no level, so check
        /// HasLevel first.
        /// </summary>
        internal double LevelOfMove(AlsaFen.Core.AutoMix.AutoMixMove m)
        {
            return this.levelsAfter[m.TrackId];
        }

        internal double LevelOf(ulong id)
        {
            return this.levelsAfter[id];
        }
    }

    private sealed class PatternConvertScope
    {
        public AlsaFen.Core.Model.MidiClipModel clip;

        public int steps;

        public AlsaFen.Core.Model.MidiClipModel edited;

        public PatternConvertScope()
        {
        }

        /// <summary>
        /// Ignores its argument and always bakes the clip stored in this scope.
        /// </summary>
        internal AlsaFen.Core.Model.ClipModel Bake(AlsaFen.Core.Model.ClipModel current)
        {
            return AlsaFen.Core.Model.PatternModel.Bake(this.clip);
        }

        /// <summary>
        /// Notes that start at or after the clip length are excluded. Notes that start earlier but
        /// run past the end are kept.
        /// </summary>
        internal bool FitsClip(AlsaFen.Core.Model.NoteModel n)
        {
            return n.Start < this.clip.Length;
        }

        /// <summary>
        /// Snaps each start to the nearest quarter-beat step inside the step range, and clamps the
        /// length to between 1/128 beat and a quarter beat. With 4 steps, a start of 1.13 is 4.52
        /// steps, which rounds to 5 and is then clamped to 3, giving 0.75. Math.Round rounds halves
        /// to even, so 0.125 snaps to 0.
        /// </summary>
        internal AlsaFen.Core.Model.NoteModel SnapToStep(AlsaFen.Core.Model.NoteModel n)
        {
            return n with
            {
                Start = System.Math.Clamp(System.Math.Round((n.Start / 0.25)), 0d, (this.steps - 1)) * 0.25,
                Duration = System.Math.Clamp(n.Duration, 0.0078125, 0.25)
            };
        }

        /// <summary>
        /// Ignores its argument and returns the prepared edited clip.
        /// </summary>
        internal AlsaFen.Core.Model.ClipModel Edited(AlsaFen.Core.Model.ClipModel current)
        {
            return this.edited;
        }
    }

    private sealed class PatternTimingScope
    {
        public System.Nullable<int> steps;

        public System.Nullable<double> stepBeats;

        public System.Nullable<double> swing;

        public PatternTimingScope()
        {
        }

        /// <summary>
        /// Fields left null keep the pattern's current steps, step length and swing.
        /// </summary>
        internal AlsaFen.Core.Model.MidiClipModel Apply(AlsaFen.Core.Model.MidiClipModel c)
        {
            AlsaFen.Core.Model.PatternModel old = c.Pattern;
            AlsaFen.Core.Model.PatternModel pattern = old with
            {
                Steps = this.steps ?? old.Steps,
                StepBeats = this.stepBeats ?? old.StepBeats,
                Swing = this.swing ?? old.Swing
            };
            // The new cycle is checked before the phase is rescaled, so an invalid edit throws and
            // leaves the clip untouched.
            if (!(double.IsFinite(pattern.Cycle)&& pattern.Cycle > 0d))
            {
                throw new System.ArgumentException("Invalid pattern cycle.");
            }
            // The phase is scaled by the ratio of step lengths, so it stays on the same step.
            // Going from 0.25 to 0.5 beats per step turns a phase of 0.5 into 1.0, and the result
            // is then wrapped.
            pattern = pattern with {
                Phase = pattern.WrapPhase(old.Phase * pattern.StepBeats / old.StepBeats)
            };
            return AlsaFen.Core.DawSession.Reshape(c, old, pattern);
        }
    }

    private sealed class ReshapeScope
    {
        public AlsaFen.Core.Model.PatternModel pattern;

        public AlsaFen.Core.Model.PatternModel old;

        public ReshapeScope()
        {
        }

        /// <summary>
        /// A note survives only if its pitch still has a row and its old step index is below that
        /// row's new step count. Rescale depends on this filter, because it reads the row without a
        /// null check.
        /// </summary>
        internal bool Survives(AlsaFen.Core.Model.NoteModel n)
        {
            AlsaFen.Core.Model.PatternRow r = this.pattern.RowOf(n.Pitch);
            return (r != null) && this.old.Step(n) < this.pattern.StepsOf(r);
        }

        /// <summary>
        /// The step index is kept and the note is moved onto the row's new step length. Step 3 at
        /// 0.5 beats per step starts at 1.5. A length of 0.2 at the old 0.25 beats per step becomes
        /// 0.4.
        /// </summary>
        internal AlsaFen.Core.Model.NoteModel Rescale(AlsaFen.Core.Model.NoteModel n)
        {
            AlsaFen.Core.Model.PatternRow r = this.pattern.RowOf(n.Pitch);
            return n with
            {
                Start = (this.old.Step(n) * this.pattern.BeatsOf(r)),
                Duration = (n.Duration * this.pattern.BeatsOf(r)) / this.old.BeatsOf(n.Pitch)
            };
        }
    }

    private sealed class PatternRowScope
    {
        public int pitch;

        public System.Nullable<AlsaFen.Core.Model.PatternDirection> direction;

        public System.Nullable<int> steps;

        public System.Nullable<double> stepBeats;

        public System.Nullable<double> swing;

        public System.Nullable<bool> muted;

        public System.Nullable<bool> solo;

        public System.Predicate<AlsaFen.Core.Model.PatternRow> rowFilter;

        public PatternRowScope()
        {
        }

        /// <summary>
        /// Changes one row's settings, chosen by pitch, and then reshapes the clip's notes against
        /// the updated pattern.
        /// </summary>
        internal AlsaFen.Core.Model.MidiClipModel Apply(AlsaFen.Core.Model.MidiClipModel c)
        {
            AlsaFen.Core.Model.PatternModel old = c.Pattern;
            int index = old.Rows.FindIndex(this.rowFilter ?? (this.rowFilter = new System.Predicate<AlsaFen.Core.Model.PatternRow>(this.IsRow)));
            if (index < 0)
            {
                throw new System.ArgumentException("Unknown pattern row.");
            }
            // Values outside the PatternDirection enum are rejected.
            if (this.direction.HasValue && !System.Enum.IsDefined<AlsaFen.Core.Model.PatternDirection>(this.direction.GetValueOrDefault()))
            {
                throw new System.ArgumentException("Invalid pattern direction.");
            }
            AlsaFen.Core.Model.PatternRow current = old.Rows[index];
            // A requested value equal to the pattern-wide setting is stored as null, so the row
            // follows the pattern default. Steps must match exactly, while step length and swing
            // may differ by up to 1e-9. For example, asking for 0.25 beats per step on a 0.25-beat
            // pattern clears the override. Fields left null keep the row's current value.
            AlsaFen.Core.Model.PatternRow row = current with
            {
                Steps = this.steps.HasValue ? (this.steps.GetValueOrDefault() != old.Steps ? this.steps : null) : current.Steps,
                StepBeats = this.stepBeats.HasValue ? (System.Math.Abs(this.stepBeats.GetValueOrDefault() - old.StepBeats) < 1E-09 ? null : this.stepBeats) : current.StepBeats,
                Swing = this.swing.HasValue ? (System.Math.Abs(this.swing.GetValueOrDefault() - old.Swing) < 1E-09 ? null : this.swing) : current.Swing,
                Direction = this.direction ?? current.Direction,
                Muted = this.muted ?? current.Muted,
                Solo = this.solo ?? current.Solo
            };
            AlsaFen.Core.Model.PatternModel patternModel = old with
            {
                Rows = old.Rows.SetItem(index, row)
            };
            // The existing phase is wrapped again against the updated pattern before reshaping.
            return AlsaFen.Core.DawSession.Reshape(c, old, patternModel with
            {
                Phase = patternModel.WrapPhase(old.Phase)
            });
        }

        internal bool IsRow(AlsaFen.Core.Model.PatternRow r)
        {
            return r.Pitch == this.pitch;
        }
    }

    private sealed class PatternLayerScope
    {
        public System.Collections.Generic.IReadOnlyList<(int, int, double)> cells;

        public AlsaFen.Core.Model.PatternStepLayer layer;

        public PatternLayerScope()
        {
        }

        /// <summary>
        /// Sets a layer amount on existing notes, one cell at a time. Later cells see the notes
        /// already changed by earlier ones. Any missing cell throws before the new clip is built,
        /// so no partial edit is returned.
        /// </summary>
        internal AlsaFen.Core.Model.MidiClipModel Apply(AlsaFen.Core.Model.MidiClipModel c)
        {
            AlsaFen.Core.Model.PatternModel p = c.Pattern;
            System.Collections.Immutable.ImmutableList<AlsaFen.Core.Model.NoteModel> notes = c.Notes;
            foreach ((int pitch, int step, double amount) in this.cells)
            {
                // If several notes share a pitch and step, only the first one is changed.
                AlsaFen.Core.Model.NoteModel old = System.Linq.Enumerable.FirstOrDefault<AlsaFen.Core.Model.NoteModel>((System.Collections.Generic.IEnumerable<AlsaFen.Core.Model.NoteModel>)notes, (AlsaFen.Core.Model.NoteModel n) => n.Pitch == pitch && p.Step(n) == step) ?? throw new System.ArgumentException("Pattern layers belong to active steps.");
                notes = notes.Replace(old, p.WithLayer(old, this.layer, amount));
            }
            return c with
            {
                Notes = notes
            };
        }
    }

    /// <summary>
    /// Holds the pattern behind a reference, so StepScope reads whichever pattern the holder
    /// contains when IsCell runs.
    /// </summary>
    private sealed class PatternHolder
    {
        public AlsaFen.Core.Model.PatternModel p;
    }

    private sealed class StepScope
    {
        public int pitch;

        public int step;

        public AlsaFen.Core.DawSession.PatternHolder holder;

        public StepScope()
        {
        }

        /// <summary>
        /// A cell is matched by pitch and by the step that the held pattern computes for the note.
        /// </summary>
        internal bool IsCell(AlsaFen.Core.Model.NoteModel n)
        {
            return n.Pitch == this.pitch && this.holder.p.Step(n) == this.step;
        }
    }

    private sealed class PadScope
    {
        public System.Collections.Immutable.ImmutableList<AlsaFen.Core.Model.PatternRow> pads;

        public System.Func<AlsaFen.Core.Model.PatternRow, bool> laneFilter;

        public PadScope()
        {
        }

        /// <summary>
        /// Builds the new row list with the pad rows first, in the order given. The old rows kept
        /// by KeepsLane follow, but only those whose pitch matches no pad.
        /// </summary>
        internal AlsaFen.Core.Model.MidiClipModel Apply(AlsaFen.Core.Model.MidiClipModel c)
        {
            AlsaFen.Core.DawSession.PadClipScope scope = new AlsaFen.Core.DawSession.PadClipScope();
            scope.c = c;
            scope.p = scope.c.Pattern;
            System.Collections.Generic.List<AlsaFen.Core.Model.PatternRow> lanes = System.Linq.Enumerable.ToList<AlsaFen.Core.Model.PatternRow>(System.Linq.Enumerable.Where<AlsaFen.Core.Model.PatternRow>((System.Collections.Generic.IEnumerable<AlsaFen.Core.Model.PatternRow>)scope.p.Rows, new System.Func<AlsaFen.Core.Model.PatternRow, bool>(scope.KeepsLane)));
            // At most 32 rows are kept. Because pads come first, extra lanes are cut before pads
            // are: 8 pads plus 30 free lanes give 32 rows, and the last 6 lanes are lost.
            System.Collections.Immutable.ImmutableList<AlsaFen.Core.Model.PatternRow> rows = System.Collections.Immutable.ImmutableList.ToImmutableList<AlsaFen.Core.Model.PatternRow>(System.Linq.Enumerable.Take<AlsaFen.Core.Model.PatternRow>(System.Linq.Enumerable.Concat<AlsaFen.Core.Model.PatternRow>(System.Linq.Enumerable.Select<AlsaFen.Core.Model.PatternRow, AlsaFen.Core.Model.PatternRow>((System.Collections.Generic.IEnumerable<AlsaFen.Core.Model.PatternRow>)pads, new System.Func<AlsaFen.Core.Model.PatternRow, AlsaFen.Core.Model.PatternRow>(scope.TakeOverOldRow)), System.Linq.Enumerable.Where<AlsaFen.Core.Model.PatternRow>((System.Collections.Generic.IEnumerable<AlsaFen.Core.Model.PatternRow>)lanes, this.laneFilter ?? (this.laneFilter = new System.Func<AlsaFen.Core.Model.PatternRow, bool>(this.IsFreeLane)))), 32));
            return scope.c with
            {
                Pattern = scope.p with
                {
                    Rows = rows
                }
            };
        }

        /// <summary>
        /// A lane is free when no pad uses its pitch.
        /// </summary>
        internal bool IsFreeLane(AlsaFen.Core.Model.PatternRow r)
        {
            return System.Linq.Enumerable.All<AlsaFen.Core.Model.PatternRow>((System.Collections.Generic.IEnumerable<AlsaFen.Core.Model.PatternRow>)this.pads, (AlsaFen.Core.Model.PatternRow pad) => pad.Pitch != r.Pitch);
        }
    }

    private sealed partial class PadClipScope
    {
        /// <summary>
        /// The clip being changed, captured by PadScope.Apply. The pattern field holds that clip's
        /// pattern as read at the start of Apply.
        /// </summary>
        public AlsaFen.Core.Model.MidiClipModel c;

        public AlsaFen.Core.Model.PatternModel p;
    }
}
