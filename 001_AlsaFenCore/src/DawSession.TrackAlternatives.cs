/*
 * Covers a track's structural edits, its alternatives (switchable sets of clips) and stepping
 * playback through the transitions between marker sections. Each edit builds a new immutable
 * Project and commits it through Update with a label. For alternatives, the track's own Clips list
 * is the live content, and the stored clips of the active alternative are only refreshed when a
 * new alternative is made or another is switched in. An audition run lives in _transitionAudition:
 * starting it locates and plays the engine, GoToTransition moves between steps, and
 * EndTransitionAudition clears the run and can restore the transport to PreviousBeat.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;
using AlsaFen.Engine;
namespace AlsaFen.Core;
/// <summary>The editable project plus engine, undo and project operations shared by every UI.</summary>
public sealed partial class DawSession : IDisposable
{
    /// <summary>Duplicates the track and everything it contains, chosen routes, sends and plugins included.</summary>
    /// <remarks>
    /// External input and MIDI output are left off so the copy cannot talk over the original.
    /// </remarks>
    public ulong DuplicateTrack(ulong id)
    {
        RequireTrackIndex(id);
        // Ids of the whole subtree are taken before the capture call, which matches the track or
        // any track inside it.
        HashSet<ulong> originalIds = Project.Subtree(id).Select(t => t.Id).ToHashSet();
        CapturePluginStates(t => t.Id == id || originalIds.Contains(t.Id), false, false);
        // Project is read only after CapturePluginStates runs, so anything that call stores for
        // the subtree is part of what gets copied.
        Project source = Project;
        var family = source.Subtree(id);
        ulong nextTrack = source.NextTrackId, nextClip = source.NextClipId, nextMod = source.NextModulationId;
        // Fresh ids are handed out in subtree order from NextTrackId; with NextTrackId 10 and
        // family [5, 7, 8], the map is 5→10, 7→11, 8→12 and nextTrack ends at 13.
        var ids = family.ToDictionary(t => t.Id, _ => nextTrack++);

        // Never returns null: a source inside the family is redirected to its copy, and any other
        // source keeps its id, so a copy keeps listening to outside sidechain sources.
        ulong? MapSource(ulong trackId) => ids.TryGetValue(trackId, out ulong copy) ? copy : trackId;
        var copies = family.Select(t => t with
        {
            Id = ids[t.Id],
            // A track inside the family feeds its group's copy; the family's top keeps its output.
            Output = ids.TryGetValue(t.Output, out ulong output) ? output : t.Output,
            Name = t.Name + " copy",
            // The MIDI input port is left off so the copy cannot take the original's notes.
            MidiInputPortId = "",
            MidiInputPortName = "",
            Devices = RemapDeviceSources(t.Devices, MapSource),
            Instrument = RemapInstrumentSource(t.Instrument, MapSource),
            Clips = t.Clips.Select(clip => clip with { Id = nextClip++ }).ToImmutableList()
        }).ToImmutableList();
        // Only modulations whose source lies in the family are copied, and only when the target is
        // in the family or is the master, so the copy never drives a track outside it.
        ImmutableList<ModulationModel> modulations = source.Modulations.Where(item =>
            ids.ContainsKey(item.SourceTrackId) &&
            (item.TargetTrackId == 0 || ids.ContainsKey(item.TargetTrackId))).Select(item => item with
        {
            Id = nextMod++,
            SourceTrackId = ids[item.SourceTrackId],
            TargetTrackId = item.TargetTrackId == 0 ? 0 : ids[item.TargetTrackId],
        }).ToImmutableList();

        // The copies go straight after the last track of the family as Subtree returns it; with
        // the family at indices 3 to 5, the copies start at index 6.
        int position = source.Tracks.IndexOf(family[^1]) + 1;
        Update(p => p with
        {
            Tracks = p.Tracks.InsertRange(position, copies),
            Modulations = p.Modulations.AddRange(modulations),
            NextTrackId = nextTrack,
            NextClipId = nextClip,
            NextModulationId = nextMod
        }, "Duplicate Track");
        // The copy of the top track becomes selected and is the id returned.
        SelectTrack(ids[id]);
        return ids[id];
    }

    /// <summary>
    /// A null instrument or one without a sidechain comes back as is; if the map gives null the
    /// sidechain is dropped, which MapSource never does.
    /// </summary>
    private static InstrumentModel? RemapInstrumentSource(InstrumentModel? instrument, Func<ulong, ulong?> map) =>
        instrument?.Sidechain is { } sidechain
            ? instrument with
            {
                Sidechain = map(sidechain.SourceTrackId) is { } source ? sidechain with { SourceTrackId = source } : null
            }
            : instrument;

    private static ImmutableList<DeviceModel> RemapDeviceSources(ImmutableList<DeviceModel> devices, Func<ulong, ulong?> map)
    {
        // When no device has a sidechain, the same list instance is returned and nothing is
        // rebuilt.
        if (!devices.Any(d => d.Sidechain != null))
            return devices;
        return devices.Select(d => d.Sidechain is { } sidechain && map(sidechain.SourceTrackId) is { } source
            ? d with { Sidechain = sidechain with { SourceTrackId = source } }
            : d).ToImmutableList();
    }

    public void ReorderTracks(IReadOnlyList<ulong> ids, int index)
    {
        Project project = Project;
        // The index is a position in the current list and may equal Count, meaning the end;
        // duplicate or unknown ids are refused.
        if (ids.Count == 0 || ids.Distinct().Count() != ids.Count ||
            ids.Any(id => project.FindTrack(id) == null) || index < 0 || index > project.Tracks.Count)
            throw new ArgumentException("Select existing tracks and a valid position.");
        var selected = ids.Select(id => project.FindTrack(id)!).ToArray();
        // Selected tracks that sit inside another selected track are dropped, the rest are ordered
        // by position and expanded to their subtrees, so a group always moves with its children
        // and in its existing order.
        TrackModel[] block = [.. selected
            .Where(t => !selected.Any(parent => parent.Id != t.Id && project.IsWithin(t, parent.Id)))
            .OrderBy(t => project.IndexOfTrack(t.Id))
            .SelectMany(t => project.Subtree(t.Id))
            .Distinct()];
        var remainder = project.Tracks.RemoveAll(block.Contains);
        // Counts block tracks before the index to turn it into a position in the remainder; moving
        // B in [A, B, C, D] to index 4 gives removed 1 and inserts at 3 of [A, C, D], the end.
        int removed = project.Tracks.Take(index).Count(block.Contains);
        var moving = block.Where(t => !t.IsReturn).ToImmutableList();
        var returns = block.Where(t => t.IsReturn).ToImmutableList();
        int returnIndex = remainder.FindIndex(t => t.IsReturn);
        if (returnIndex < 0)
            returnIndex = remainder.Count;
        // Ordinary tracks are clamped so they land before the first return track.
        var proposed = remainder.InsertRange(Math.Clamp(index - removed, 0, returnIndex), moving);
        returnIndex = proposed.FindIndex(t => t.IsReturn);
        if (returnIndex < 0)
            returnIndex = proposed.Count;
        // Return tracks are clamped to land at or after the first return track, so returns stay
        // below all other tracks.
        proposed = proposed.InsertRange(Math.Clamp(index - removed + moving.Count, returnIndex, proposed.Count), returns);
        // An unchanged order adds no undo step.
        if (proposed.SequenceEqual(project.Tracks))
            return;
        Update(_ => project with { Tracks = proposed }, "Reorder Tracks");
    }

    public void SetTrackDisabled(ulong trackId, bool disabled)
    {
        var track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if (track.Disabled == disabled) return;
        // An armed track cannot be disabled while the transport records.
        if (disabled && GetTransportState().Recording && track.Arm)
            throw new ArgumentException("Stop recording before disabling a track that records.");
        // Captured for the track and every track within it before the change is made.
        if (disabled)
            CapturePluginStates(t => t.Id == trackId || Project.IsWithin(t, trackId), false, false);
        // Disabling also clears Arm and Solo, and enabling clears only Disabled, so those are not
        // brought back.
        UpdateTrack(trackId, t => disabled
            ? t with { Disabled = true, Arm = false, Solo = false }
            : t with { Disabled = false }, disabled ? "Disable Track" : "Enable Track");
    }

    public void SetTrackHidden(ulong trackId, bool hidden)
    {
        var track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        // Setting the current value does nothing and adds no undo step.
        if (track.Hidden == hidden) return;
        UpdateTrack(trackId, t => t with { Hidden = hidden }, hidden ? "Hide Track" : "Show Track");
    }

    public int ShowAllTracks()
    {
        // The count returned is the number of tracks made visible; when it is zero no undo step is
        // added.
        int count = Project.Tracks.Count(t => t.Hidden);
        if (count > 0)
            Update(p => p with { Tracks = MapTracks(p.Tracks, t => t.Hidden ? t with { Hidden = false } : t) }, "Show All Tracks");
        return count;
    }

    /// <summary>
    /// Adds an alternative as a new version of the track content.
    /// </summary>
    /// <remarks>
    /// Every clip lives in an alternative once the first one exists, so switching can never lose a
    /// musical idea and the comping lane always has something to play. The new alternative becomes
    /// active because that is the point of creating one.
    /// </remarks>
    public ulong NewTrackAlternative(ulong trackId, bool duplicate, string? name = null)
    {
        var track = AlternativeTrack(trackId);
        // Checked before anything else, so a 65th alternative is refused with the track unchanged.
        if (track.Alternatives.Count >= 64)
            throw new ArgumentException("A track holds at most 64 alternatives.");
        var list = track.Alternatives;
        ulong next = track.NextAlternativeId;
        ulong active = track.ActiveAlternative;
        if (list.Count == 0)
        {
            // The content that exists before the first alternative becomes alternative A.
            active = next++;
            // Created with no clips; the next step fills the active one, this included, with the
            // track's current clips.
            list = ImmutableList.Create(new TrackAlternative(active, AlternativeName(0), ImmutableList<ClipModel>.Empty));
        }
        ulong id = next++;
        // The default name follows the count after the first one is made; with [A] the new one is
        // B, and with 26 alternatives it is "Alt 27".
        string label = string.IsNullOrWhiteSpace(name) ? AlternativeName(list.Count) : name.Trim();
        // The outgoing active alternative stores a snapshot of the live clips, and the new one is
        // appended with an empty stored list.
        list = [.. list.Select(a => a.Id == active ? a with { Clips = track.Clips } : a), new TrackAlternative(id, label, ImmutableList<ClipModel>.Empty)];
        ulong nextClip = Project.NextClipId;
        // Duplicating copies the live clips with new ids from NextClipId; otherwise the new
        // alternative starts with no clips, and NextClipId only advances when clips are copied.
        var clips = duplicate
            ? track.Clips.Select(c => c with
            {
                Id = nextClip++,
            }).ToImmutableList()
            : ImmutableList<ClipModel>.Empty;
        // The track's Clips become the new alternative's live content, while its stored list stays
        // empty until another alternative is switched in.
        Update(p => p with
        {
            Tracks = MapTracks(p.Tracks, t => t.Id != trackId ? t : t with { Clips = clips, Alternatives = list, ActiveAlternative = id, NextAlternativeId = next }),
            NextClipId = nextClip
        }, duplicate ? "Duplicate Alternative" : "New Alternative");
        return id;
    }

    /// <summary>
    /// Makes one alternative the track's content, keeping the clips it was edited as.
    /// </summary>
    public void SelectTrackAlternative(ulong trackId, ulong alternativeId)
    {
        var track = AlternativeTrack(trackId);
        // Selecting the active alternative returns before the id is checked, so it never throws
        // for that case.
        if (track.ActiveAlternative == alternativeId) return;
        RequireAlternative(track, alternativeId);
        Update(p => SwitchAlternative(p, trackId, alternativeId), "Select Alternative");
    }

    public void RenameTrackAlternative(ulong trackId, ulong alternativeId, string name)
    {
        // Looked up directly rather than through AlternativeTrack, so renaming is allowed on
        // frozen tracks and while recording.
        var track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        var alternative = RequireAlternative(track, alternativeId);
        // The name is trimmed first, so a blank name or one equal to the current name after
        // trimming is rejected or skipped.
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Name the alternative.");
        if (name == alternative.Name) return;
        UpdateTrack(trackId, t => t with
        {
            Alternatives = t.Alternatives.Replace(alternative, alternative with { Name = name })
        }, "Rename Alternative");
    }

    /// <summary>
    /// Removes an alternative, switching to a neighbour first when it is the active one.
    /// </summary>
    public void DeleteTrackAlternative(ulong trackId, ulong alternativeId)
    {
        var track = AlternativeTrack(trackId);
        var alternative = RequireAlternative(track, alternativeId);
        Update(p =>
        {
            // Deleting the active alternative first switches to the one before it, or to the
            // second when it is the first; the outgoing clips are then stored in the alternative
            // that is about to be removed.
            if (track.ActiveAlternative == alternativeId)
            {
                int index = track.Alternatives.IndexOf(alternative);
                // Relies on at least two alternatives, which this code keeps: they are created two
                // at a time and cleared once fewer than two remain.
                ulong neighbour = track.Alternatives[index > 0 ? index - 1 : 1].Id;
                p = SwitchAlternative(p, trackId, neighbour);
            }
            return p with
            {
                Tracks = MapTracks(p.Tracks, t =>
                {
                    if (t.Id != trackId) return t;
                    var remaining = t.Alternatives.RemoveAll(a => a.Id == alternativeId);
                    // When one alternative would remain, the whole list is cleared and
                    // ActiveAlternative set to 0, leaving the switched-in clips as plain track
                    // content.
                    return remaining.Count >= 2
                        ? t with { Alternatives = remaining }
                        : t with { Alternatives = ImmutableList<TrackAlternative>.Empty, ActiveAlternative = 0 };
                })
            };
        }, "Delete Alternative");
    }

    /// <summary>
    /// Loads the alternative's clips and stores the outgoing arrangement in its own list.
    /// </summary>
    private static Project SwitchAlternative(Project p, ulong trackId, ulong alternativeId)
    {
        var track = p.FindTrack(trackId)!;
        var chosen = track.Alternatives.First(a => a.Id == alternativeId);
        // Remapping keeps the two alternatives' clips from sharing ids.
        ulong next = p.NextClipId;
        // Both sides get new ids from NextClipId; with NextClipId 100, two chosen clips and three
        // live clips, the chosen become 100–101, the outgoing 102–104, and NextClipId ends at 105.
        var clips = chosen.Clips.Select(c => c with { Id = next++ }).ToImmutableList();
        // The chosen alternative is tested first, so its stored list is replaced with the same
        // clips now on the track.
        var list = track.Alternatives.Select(a => a.Id == track.ActiveAlternative || a.Id == alternativeId
            ? a with
            {
                Clips = a.Id == alternativeId ? clips : track.Clips.Select(c => c with { Id = next++ }).ToImmutableList()
            }
            : a).ToImmutableList();
        return p with
        {
            Tracks = MapTracks(p.Tracks, t => t.Id != trackId ? t : t with { Clips = clips, Alternatives = list, ActiveAlternative = alternativeId }),
            NextClipId = next
        };
    }

    /// <summary>
    /// Shared guard for creating, selecting and deleting alternatives: the track must exist, hold
    /// clips, not be frozen, and no audio or MIDI recording may be running.
    /// </summary>
    private TrackModel AlternativeTrack(ulong trackId)
    {
        var track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if (!track.HasClips)
            throw new ArgumentException("Only audio and MIDI tracks have alternatives.");
        if (track.IsFrozen)
            throw new ArgumentException("Unfreeze the track before changing its alternatives.");
        if (GetTransportState().Recording || IsRecordingMidi)
            throw new ArgumentException("Stop recording before changing alternatives.");
        return track;
    }

    /// <summary>
    /// Looks up by id only among this track's alternatives.
    /// </summary>
    private static TrackAlternative RequireAlternative(TrackModel track, ulong alternativeId) =>
        track.Alternatives.FirstOrDefault(a => a.Id == alternativeId)
        ?? throw new ArgumentException($"Unknown alternative {alternativeId}.");

    /// <summary>A–Z, then numbered.</summary>
    internal static string AlternativeName(int index) => index < 26 ? $"{(char)('A' + index)}" : $"Alt {index + 1}";

    public bool IsAuditioningTransitions => _transitionAudition != null;

    public TransitionAuditionStatus? TransitionAudition
    {
        get
        {
            var run = _transitionAudition;
            if (run == null) return null;
            TransitionAuditionStep step = run.Steps[run.Index];
            // The joint is looked up again by marker id so marker edits made during the run show
            // up, falling back to the joint stored in the step if the marker no longer forms one.
            TransitionJoint joint = TransitionJoints().FirstOrDefault(j => j.MarkerId == step.Joint.MarkerId) ?? step.Joint;
            return new TransitionAuditionStatus(run.Mode, run.Bars, run.Index, run.Steps.Count, joint, step.From, step.To);
        }
    }

    public IReadOnlyList<TransitionJoint> TransitionJoints() => TransitionAuditionPlan.Joints(Project.Markers);

    public void SetTransitionReview(ulong markerId, TransitionReview review)
    {
        // IsDefined rejects integers cast to TransitionReview that name no member.
        if (!Enum.IsDefined(review))
            throw new ArgumentException("Transition state must be none, weak or ok.");
        var marker = Project.Markers.FirstOrDefault(m => m.Id == markerId) ?? throw new ArgumentException("Unknown marker.");
        // Only markers that form a joint can be reviewed, so the first section cannot.
        if (TransitionJoints().All(j => j.MarkerId != markerId))
            throw new ArgumentException("A transition is marked on the section it leads into: choose a section after the first one.");
        if (marker.Review == review) return;
        // The undo label follows the new review value, with any other value counted as clearing
        // the mark.
        Update(p => p with { Markers = p.Markers.Replace(marker, marker with { Review = review }) }, review switch
        {
            TransitionReview.Weak => MarkTransitionWeakLabel,
            TransitionReview.Ok => MarkTransitionOkLabel,
            _ => ClearTransitionMarkLabel
        });
    }

    public void SetAuditionBars(int bars)
    {
        // Stored in the transport settings, which AuditionTransitions uses when no bar count is
        // passed.
        if (bars is < 1 or > 8)
            throw new ArgumentException("Audition 1 to 8 bars around a transition.");
        UpdateTransportSettings(_transportSettings with { AuditionBars = bars });
    }

    public TransitionAuditionStatus? AuditionTransitions(TransitionAuditionMode mode = TransitionAuditionMode.All, int? bars = null, ulong? startMarkerId = null)
    {
        if (DjEnabled)
            throw new ArgumentException("Leave DJ mode before auditioning transitions.");
        TransportState transport = _engine.GetTransportState();
        // Audition is refused during recording, count-in or slot recording, so it cannot move the
        // playhead under a take.
        if (transport.Recording || transport.CountingIn || _recordingActive || _slotRecording != null)
            throw new ArgumentException("Stop recording before auditioning transitions.");
        int length = bars ?? _transportSettings.AuditionBars;
        if (length is < 1 or > 8)
            throw new ArgumentException("Audition 1 to 8 bars around a transition.");
        var joints = TransitionJoints();
        if (joints.Count == 0)
            throw new ArgumentException("Audition Transitions needs at least two sections: drag sections in the marker lane or insert a song structure.");
        var steps = TransitionAuditionPlan.Steps(joints, mode, length, Project.TimeSignature.BeatsPerBar);
        if (steps.Count == 0)
            throw new ArgumentException(mode switch
            {
                TransitionAuditionMode.Unreviewed => "Every transition is reviewed already: audition All or Weak.",
                TransitionAuditionMode.Weak => "No transition is marked weak.",
                TransitionAuditionMode.Drops => "No transition leads into or out of a Drop, Peak or Chorus section.",
                _ => "No transitions to audition."
            });
        int index = 0;
        if (startMarkerId is { } start)
        {
            // A start marker picks its step in the current mode; a marker without a step in this
            // mode is refused.
            index = steps.ToList().FindIndex(s => s.Joint.MarkerId == start);
            if (index < 0)
                throw new ArgumentException("That section has no transition in this audition mode.");
        }
        // When a run is already going, its PreviousBeat is kept, so a restarted audition still
        // returns to where the first one began.
        double previousBeat = _transitionAudition?.PreviousBeat ?? transport.Beat;
        StopTakeAudition();
        // Only an explicit bar count is saved as the new default.
        if (bars.HasValue)
            SetAuditionBars(length);
        _transitionAudition = new TransitionAuditionRun(mode, length, steps, index, previousBeat, true, 0);
        // If applying, locating or playing throws, the run is ended and the transport restored
        // before the exception is passed on.
        try
        {
            _sync.Apply(Project, false);
            _engine.Locate(steps[index].From);
            _engine.Play();
        }
        catch
        {
            EndTransitionAudition(true);
            throw;
        }
        RaiseChanged();
        return TransitionAudition;
    }

    /// <summary>
    /// Stepping past the last step ends the audition through GoToTransition.
    /// </summary>
    public void AuditionNextTransition() => GoToTransition(RequireTransitionAudition().Index + 1);

    /// <summary>
    /// Going back from the first step replays it.
    /// </summary>
    public void AuditionPreviousTransition() => GoToTransition(Math.Max(0, RequireTransitionAudition().Index - 1));

    public void ReplayTransition() => GoToTransition(RequireTransitionAudition().Index);

    /// <summary>
    /// Returns whether an audition was running, restoring the transport when one was.
    /// </summary>
    public bool StopTransitionAudition()
    {
        if (_transitionAudition == null) return false;
        EndTransitionAudition(true);
        return true;
    }

    private TransitionAuditionRun RequireTransitionAudition() =>
        _transitionAudition ?? throw new ArgumentException("Transitions are not being auditioned: start Audition Transitions first.");

    private void GoToTransition(int index)
    {
        var run = RequireTransitionAudition();
        // An index past the last step ends the run and restores the transport instead of throwing.
        if (index >= run.Steps.Count)
        {
            EndTransitionAudition(true);
            return;
        }
        _transitionAudition = run with { Index = index, Settling = true, SettlePolls = 0 };
        _engine.Locate(run.Steps[index].From);
        // Play is only called when the engine is stopped; a running transport just jumps.
        if (!_engine.GetTransportState().Playing)
            _engine.Play();
        RaiseChanged();
    }

    private void CancelTransitionAudition()
    {
        // Ends the run without stopping or moving the transport.
        if (_transitionAudition != null)
            EndTransitionAudition(false);
    }

    private void EndTransitionAudition(bool restore)
    {
        var run = _transitionAudition;
        if (run == null) return;
        // The run is cleared before the sync and change events, so a call back into this method
        // from them returns at the null check.
        _transitionAudition = null;
        _transitionViewBase = _transitionView = null;
        _sync.Apply(Project, false);
        // Restoring stops playback and puts the playhead back at the beat saved when the audition
        // began.
        if (restore)
        {
            _engine.Stop();
            _engine.Locate(run.PreviousBeat);
        }
        RaiseChanged();
    }
}
