using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>
/// Track operations, routing and metering. A new track is inserted directly
/// after the selected one; returns always live after the last non-return track.
/// </summary>
public sealed partial class DawSession : IDisposable
{
    /// <summary>Creates a track of the given type. New MIDI/audio/group tracks go
    /// directly below the selected one, returns after the last return;
    /// <paramref name="index"/> overrides the position. New tracks take the default
    /// channel preset.</summary>
    public ulong CreateTrack(TrackType type, int? index = null)
    {
        // All edits below share this undo group, so the track creation and the preset load undo as
        // one step.
        using var tx = BeginUndoGroup("Create " + type + " Track");
        var p = Project;
        int firstReturn = p.ReturnsStart;
        var selected = SelectedTrackId is { } sel ? p.FindTrack(sel) : null;

        int insertAt;
        if (type == TrackType.Return)
            insertAt = index.HasValue ? Math.Clamp(index.Value, firstReturn, p.Tracks.Count) : p.Tracks.Count;
        else if (index.HasValue)
            insertAt = index.Value;
        // Directly below the selected cell, after any group it starts.
        else if (selected is { IsReturn: false })
            insertAt = p.Tracks.IndexOf(p.Subtree(selected.Id)[^1]) + 1;
        else
            insertAt = firstReturn;

        // Non-return tracks (including groups) live in the non-return range;
        // returns live after it.
        if (insertAt < 0 || insertAt > p.Tracks.Count ||
            (type != TrackType.Return && insertAt > firstReturn))
            throw new ArgumentOutOfRangeException(nameof(index));

        ulong id = p.NextTrackId;
        // The number counts non-return tracks only. With 3 normal tracks and 2 returns, a new MIDI
        // track is named "4-MIDI".
        int ordinal = p.Tracks.Count(t => !t.IsReturn) + 1;
        string name = type switch
        {
            TrackType.Midi => $"{ordinal}-MIDI",
            TrackType.Audio => $"{ordinal}-Audio",
            TrackType.Group => $"{ordinal}-Group",
            _ => $"{(char)('A' + p.Returns.Count() % 26)}-Return",
        };
        // New tracks are routed to the enclosing group of the selected track (or the master).
        ulong output = type != TrackType.Return && index is null &&
            selected is { IsReturn: false, IsGroup: false } ? selected.Output : 0UL;
        // The colour comes from the id rather than the position, so a track's default colour stays
        // the same after it is moved.
        var track = new TrackModel(id, type, name, TrackColors.ForIndex((int)(id - 1)), 0)
        {
            Output = output,
            VolumeDb = Preferences?.NewTrackVolumeDb ?? 0,
        };

        // Default channel preset: MIDI tracks get it directly; other tracks skip its instrument and
        // MIDI effects (they cannot live on an audio track).
        var preset = DefaultChannelPreset();
        // Only non-MIDI tracks are filtered. A MIDI track keeps the full preset.
        if (preset is not null && type != TrackType.Midi)
        {
            // A device with a Source counts as MIDI-side along with built-in MIDI effects. Their
            // ids are collected so that modulations pointing at them can be dropped too.
            var removedMidi = preset.Inserts.Where(d => d.Source is not null ||
                DeviceTypes.FindBuiltIn(d.Type)?.Category == DeviceCategory.MidiEffect)
                .Select(d => d.Id).ToHashSet();
            // A modulation whose source or target device was removed is dropped, so none is left
            // pointing at a missing device.
            preset = preset with
            {
                Inserts = preset.Inserts.RemoveAll(d => removedMidi.Contains(d.Id)),
                Racks = [.. preset.Racks.Select(r => r with { InstrumentRack = false })],
                Modulations = preset.Modulations.RemoveAll(m =>
                    removedMidi.Contains(m.SourceDeviceId) || removedMidi.Contains(m.TargetDeviceId)),
            };
        }
        // The preset's macro dependencies are checked before the track is created.
        if (preset is not null)
            ValidatePresetMacroDependencies(preset, id);
        Update(p => p with { Tracks = p.Tracks.Insert(insertAt, track), NextTrackId = id + 1 }, type switch
        {
            TrackType.Midi => "Create MIDI Track",
            TrackType.Audio => "Create Audio Track",
            TrackType.Group => "Create Group Track",
            _ => "Create Return Track",
        });
        if (preset is not null)
            ApplyChannelPreset(id, preset, "Load Channel Preset");
        SelectTrack(id);
        return id;
    }

    /// <summary>Deletes a track; its subtree goes with a group.</summary>
    public void DeleteTrack(ulong id)
    {
        // An unknown id throws here, before any plugin state is captured or the project changes.
        int index = RequireTrackIndex(id);
        var removedIds = Project.Subtree(id).Select(t => t.Id).ToHashSet();
        // Plugin state for the whole subtree is captured before removal so that undo can restore
        // it.
        CapturePluginStates(t => removedIds.Contains(t.Id));
        // Deleting a return also removes the sends to it (no dangling targets).
        bool targetIsReturn = Project.FindTrack(id).IsReturn;
        Update(p => p with
        {
            Tracks = MapTracks(p.Tracks.RemoveAll(t => removedIds.Contains(t.Id)), t =>
                targetIsReturn && (t.Sends.ContainsKey(id) || t.FindLane(AutomationTarget.Send(id)) is not null)
                    ? t with
                    {
                        Sends = t.Sends.Remove(id),
                        Automation = t.Automation.RemoveAll(l => l.Target == AutomationTarget.Send(id)),
                    } : t),
        }, Project.FindTrack(id).IsGroup ? "Delete Group" : "Delete Track");
        if (SelectedTrackId is { } sel && removedIds.Contains(sel))
        {
            // Selection moves to the track that now holds the deleted index, or to the new last
            // track. Deleting index 4 of 5 tracks selects index 3.
            SelectedTrackId = Project.Tracks.Count == 0 ? null : Project.Tracks[Math.Min(index, Project.Tracks.Count - 1)].Id;
            RaiseChanged();
        }
    }

    /// <summary>Deletes several tracks within one undoable change.</summary>
    public int DeleteTracks(IReadOnlyCollection<ulong> ids)
    {
        var distinct = ids.Distinct().ToList();
        // Every id is checked before anything is deleted, so one unknown id makes the whole call
        // throw with nothing removed.
        foreach (ulong id in distinct)
            RequireTrackIndex(id);
        if (distinct.Count == 1)
        {
            // A single id takes the plain path and keeps the "Delete Track" or "Delete Group"
            // label.
            DeleteTrack(distinct[0]);
            return 1;
        }

        int deleted = 0;
        using var tx = BeginUndoGroup("Delete Tracks");
        foreach (ulong id in distinct)
        {
            // A track already deleted as part of an earlier group's subtree is skipped and not
            // counted.
            if (Project.FindTrack(id) is null) continue;
            DeleteTrack(id);
            deleted++;
        }
        return deleted;
    }

    /// <summary>Deletes normal tracks that have no clip, device, routing state or
    /// automation left. Returns, groups and frozen tracks are intentionally kept.</summary>
    public int DeleteUnusedTracks()
    {
        // The candidates are collected up front, before any deletion changes Project.
        var ids = Project.Tracks.Where(t =>
                (t.Type is TrackType.Audio or TrackType.Midi) && !t.IsGroup && !t.IsReturn &&
                t.Frozen is null && t.Clips.Count == 0 &&
                t.Instrument is null && t.Devices.Count == 0 && t.Sends.Count == 0 &&
                t.TakeLanes.All(l => l.Clips.Count == 0) && t.SessionClips.Count == 0 &&
                t.Automation.All(l => l.Points.Count == 0))
            .Select(t => t.Id).ToList();
        if (ids.Count == 0) return 0;

        using var tx = BeginUndoGroup("Delete Unused Tracks");
        foreach (ulong id in ids)
        {
            // A previous deletion in this transaction may have removed this one.
            if (Project.FindTrack(id) is not null) DeleteTrack(id);
        }
        return ids.Count;
    }

    /// <summary>Moves a track (with its subtree) to a new array position. Tracks
    /// and returns keep their own zones.</summary>
    public void MoveTrack(ulong id, int newIndex)
    {
        int fromIndex = RequireTrackIndex(id);
        var p = Project;
        var track = p.Tracks[fromIndex];
        var block = p.Subtree(id);
        // Positions are measured after the block is taken out. newIndex refers to the list without
        // the moved block.
        var rest = p.Tracks.RemoveAll(t => block.Contains(t));
        int firstReturn = rest.FindIndex(t => t.IsReturn);
        int bound = firstReturn >= 0 ? firstReturn : rest.Count;
        // A return is clamped into [bound, rest.Count] and anything else into [0, bound]. Asking
        // to move a normal track to index 100 puts it just before the first return.
        int insertAt = track.IsReturn
            ? Math.Clamp(newIndex, bound, rest.Count)
            : Math.Clamp(newIndex, 0, bound);
        var moved = rest.InsertRange(insertAt, block);
        if (moved.SequenceEqual(p.Tracks)) return; // clamped no-op: no undo entry
        Update(p => p with { Tracks = moved }, "Move Track");
    }

    /// <summary>Groups tracks (with their subtrees) into a new group, routed to
    /// their parent when they all share one.</summary>
    public ulong GroupTracks(IReadOnlyCollection<ulong> trackIds)
    {
        var project = Project;
        var selected = trackIds.Distinct().Select(RequireTrack).ToList();
        if (selected.Count == 0) throw new ArgumentException("Select one or more tracks to group.");
        if (selected.Any(t => t.IsReturn)) throw new ArgumentException("Return tracks cannot be grouped.");

        // A selected track nested inside another selected track is dropped, because it already
        // moves with its ancestor's subtree.
        var selectedTops = selected
            .Where(t => !selected.Any(o => o.Id != t.Id && project.IsWithin(t, o.Id)))
            .OrderBy(t => project.IndexOfTrack(t.Id)).ToList();
        var parent = project.ParentGroup(selectedTops[0]);
        // The new group routes to the shared parent only when every top shares it. Otherwise it
        // goes to the master.
        ulong output = parent is not null && selectedTops.All(t => project.ParentGroup(t) == parent)
            ? parent.Id : 0UL;

        ulong id = project.NextTrackId;
        var group = new TrackModel(id, TrackType.Group,
            $"{project.Tracks.Count(t => !t.IsReturn) + 1}-Group",
            TrackColors.ForIndex((int)(id - 1)), 0) { Output = output };
        var blocks = selectedTops.SelectMany(t => project.Subtree(t.Id)).ToList();
        var rest = project.Tracks.RemoveAll(t => blocks.Contains(t));

        // This index comes from the original list. It is capped to the length of rest and to the
        // first return so the group stays in the non-return zone.
        int insertAt = Math.Min(project.IndexOfTrack(selectedTops[0].Id), rest.Count);
        int firstReturn = rest.FindIndex(t => t.IsReturn);
        insertAt = Math.Min(insertAt, firstReturn >= 0 ? firstReturn : rest.Count);

        var topIds = selectedTops.Select(t => t.Id).ToHashSet();
        // Only the tops are rerouted into the new group. Nested tracks keep their outputs, so the
        // hierarchy below them is preserved.
        var moved = blocks.Select(t => topIds.Contains(t.Id) ? t with { Output = id } : t);
        Update(p => p with { Tracks = rest.Insert(insertAt, group).InsertRange(insertAt + 1, moved), NextTrackId = id + 1 },
            "Group Tracks");
        SelectTrack(id);
        return id;
    }

    /// <summary>Dissolves a group, routing its direct contents to the group's output;
    /// an empty group is simply removed.</summary>
    public void UngroupTrack(ulong groupId)
    {
        var group = Project.FindTrack(groupId);
        if (group is not { IsGroup: true })
            throw new ArgumentException("This is not a group track.");

        CapturePluginStates(t => t.Id == groupId);
        Update(p => p with
        {
            Tracks = MapTracks(p.Tracks.Remove(group), t =>
                t.Output != groupId ? t : t with { Output = group.Output }),
        }, "Ungroup Tracks");
        if (SelectedTrackId == groupId)
        {
            // Selection goes to the first track sharing the removed group's output, or to null if
            // there is none.
            SelectedTrackId = Project.Tracks.FirstOrDefault(t => t.Output == group.Output)?.Id;
            RaiseChanged();
        }
    }

    /// <summary>Routes a track's output bus
    /// (<c>0</c> master, <c>0xFFFFFFFFFFFFFFFF</c> none, else a group-track id).
    /// The track moves in the array to just behind its new target block, which keeps
    /// every edge pointing down the array.</summary>
    public void SetTrackOutput(ulong id, ulong output)
    {
        var project = Project;
        var track = project.FindTrack(id) ?? throw new ArgumentException($"Unknown track id {id}.");
        if (output is not (0UL or ulong.MaxValue))
        {
            if (track.IsReturn)
                throw new ArgumentException("Return tracks can only go to the master (or nowhere).");
            var target = project.FindTrack(output);
            if (target is not { IsGroup: true })
                throw new ArgumentException("The output must be the master, a group track or none.");
            // This check rejects routing a group into a group inside itself, which would create a
            // cycle.
            if (project.IsWithin(target, id))
                throw new ArgumentException("A group cannot be routed into itself.");
        }
        // Checked after validation, so an invalid target throws even when the output would not
        // change.
        if (track.Output == output) return;

        var block = project.Subtree(id);
        var oldParent = project.ParentGroup(track);
        var rest = project.Tracks.RemoveAll(t => block.Contains(t));
        var changed = block.Select(t => t.Id == id ? t with { Output = output } : t).ToList();
        int insertAt;
        if (output is not (0UL or ulong.MaxValue))
        {
            // The block is placed after the last track of the target's subtree, with the moved
            // block left out. This keeps it below every track it feeds into.
            var targetTop = project.Subtree(output).Where(t => !block.Contains(t)).Last();
            insertAt = rest.IndexOf(targetTop) + 1;
        }
        else if (oldParent is not null)
        {
            // Leaving a group for the master or none places the block right after the old parent's
            // remaining contents, which takes it out of that group's block.
            var parentTop = project.Subtree(oldParent.Id).Where(t => !block.Contains(t)).Last();
            insertAt = rest.IndexOf(parentTop) + 1;
        }
        else insertAt = project.IndexOfTrack(id);
        Update(p => p with { Tracks = rest.InsertRange(Math.Clamp(insertAt, 0, rest.Count), changed) }, "Set Track Output");
    }

    /// <summary>Sets a track's send level to a return (dB); the return must exist
    /// and the track must not be a return itself.</summary>
    public void SetSend(ulong trackId, ulong returnId, double db)
    {
        var returnTrack = Project.FindTrack(returnId);
        if (returnTrack is not { IsReturn: true })
            throw new ArgumentException("The send target must be a return track.");
        if ((Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.")).IsReturn)
            throw new ArgumentException("Return tracks have no sends.");
        // NaN is treated as -70. At -70 the send entry is removed rather than stored, so -70 means
        // no send.
        db = double.IsNaN(db) ? -70 : Math.Clamp(db, -70, 0);
        // Recorded before the model update, using the clamped value.
        TouchAutomated(trackId, AutomationTarget.Send(returnId), db);
        UpdateTrack(trackId, t => t with
        {
            Sends = db <= -70 ? t.Sends.Remove(returnId) : t.Sends.SetItem(returnId, db),
        }, "Set Send " + Project.ReturnLetter(returnId));
    }

    /// <summary>Sets whether a return's sends tap the signal before its fader.</summary>
    public void SetReturnPreFader(ulong returnId, bool preFader)
    {
        var track = Project.FindTrack(returnId);
        if (track is not { IsReturn: true })
            throw new ArgumentException("This is not a return track.");
        UpdateTrack(returnId, t => t with { PreFader = preFader },
            preFader ? "Sends Pre-Fader" : "Sends Post-Fader");
    }

    /// <summary>Reads a track's current meter and folds its peaks into a held tap, if any.</summary>
    public MeterReading ReadMeter(ulong trackId)
    {
        var now = _engine.ReadMeter(trackId);
        // Only a track with an existing tap entry accumulates peaks. A tap is started by
        // TakeMeter. RMS is always the latest value and is not held.
        if (_meterTaps.TryGetValue(trackId, out var tap))
            _meterTaps[trackId] = new MeterReading(
                Math.Max(tap.PeakLeft, now.PeakLeft), Math.Max(tap.PeakRight, now.PeakRight),
                now.RmsLeft, now.RmsRight,
                Math.Max(tap.TruePeakLeft, now.TruePeakLeft), Math.Max(tap.TruePeakRight, now.TruePeakRight));
        return now;
    }

    /// <summary>Returns the peaks held since the last call (or a fresh reading when
    /// none are held) for one track and resets the hold.</summary>
    public MeterReading TakeMeter(ulong trackId)
    {
        // A default tap means nothing has been held since the last take, so a fresh reading is
        // returned instead.
        var reading = _meterTaps.TryGetValue(trackId, out var tap) && tap != default
            ? tap
            : ReadMeter(trackId);
        // Tap state is cleared once the map grows, so it cannot grow without bound.
        if (_meterTaps.Count > 8 && !_meterTaps.ContainsKey(trackId)) _meterTaps.Clear();
        _meterTaps[trackId] = default;
        return reading;
    }

    public void RenameTrack(ulong id, string name)
    {
        // The name is trimmed first, so a name of only whitespace counts as empty.
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Track name must not be empty.");
        UpdateTrack(id, t => t with { Name = name }, "Rename Track");
    }

    public void SetTrackColor(ulong id, string color)
    {
        if (!IsHexColor(color)) throw new ArgumentException("Color must be #RRGGBB.");
        // The colour is stored in upper case, so "#ff0000" and "#FF0000" are saved the same way.
        UpdateTrack(id, t => t with { Color = color.ToUpperInvariant() }, "Set Track Color");
    }

    public void SetTrackVolume(ulong id, double db)
    {
        // An unknown id throws before automation is touched.
        RequireTrackIndex(id);
        TouchAutomated(id, AutomationTarget.Volume, Decibels.Clamp(db));
        UpdateTrack(id, t => t with { VolumeDb = Decibels.Clamp(db) }, "Set Volume");
    }

    public void SetTrackPan(ulong id, double pan)
    {
        RequireTrackIndex(id);
        TouchAutomated(id, AutomationTarget.Pan, ClampPan(pan));
        UpdateTrack(id, t => t with { Pan = ClampPan(pan) }, "Set Pan");
    }

    public void SetTrackMute(ulong id, bool mute)
        => UpdateTrack(id, t => t with { Mute = mute }, mute ? "Mute Track" : "Unmute Track");

    /// <summary>UI preferences; the App wires this.</summary>
    public Persistence.AppSettings? Preferences { get; set; }

    /// <summary>Whether soloing one track unsolos every other.</summary>
    public bool ExclusiveSolo => Preferences?.ExclusiveSolo ?? true;

    /// <summary>Whether arming one track disarms every other.</summary>
    public bool ExclusiveArm => Preferences?.ExclusiveArm ?? true;

    public void SetTrackSolo(ulong id, bool solo, bool? exclusive = null)
    {
        RequireTrackIndex(id);
        bool clearOthers = exclusive ?? ExclusiveSolo;
        // Other solos are cleared only when soloing with the exclusive option on. Unsoloing never
        // changes other tracks.
        Update(p => p with
        {
            Tracks = MapTracks(p.Tracks, t => t.Id == id ? t with { Solo = solo }
                : clearOthers && solo && t.Solo ? t with { Solo = false } : t),
        }, solo ? "Solo Track" : "Unsolo Track");
    }
}
