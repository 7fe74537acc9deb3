using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>
/// One editable copy of a project, plus the engine it is played by.
/// </summary>
public sealed partial class DawSession : IDisposable
{
    // ------------------------------------------------------------------
    // Auto Mix bookkeeping
    // ------------------------------------------------------------------

    /// <summary>
    /// Clear every problem marker the last redo left — an undoable edit.
    /// Returns the number cleared, 0 when there was nothing to clear.
    /// </summary>
    public int ClearAutoMixProblemMarkers()
    {
        // The ids are collected into a list first because deleting markers while enumerating
        // Project.Markers would read a changing project.
        var stale = Project.Markers
            .Where(m => m.Name.StartsWith(ProblemMarkerPrefix, StringComparison.Ordinal))
            .Select(m => m.Id)
            .ToList();
        // Returning early avoids recording an empty undo step.
        if (stale.Count == 0)
        {
            return 0;
        }
        // All deletions share one undo group, so a single undo brings every marker back.
        using (BeginUndoGroup(ProblemMarkersLabel))
        {
            foreach (var id in stale)
            {
                DeleteMarker(id);
            }
        }
        return stale.Count;
    }

    /// <summary>The ids of the Mix Space tracks whose role is
    /// <paramref name="role"/>.</summary>
    public IReadOnlyList<ulong> MixSpaceTracksOfRole(string role)
    {
        if (!AutoMixRoles.TryParse(role, out var wanted))
        {
            throw new ArgumentException($"Unknown role '{role}'.");
        }
        var out_ = new List<ulong>();
        out_.AddRange(MixSpaceTracks
            .Where(t => MixSpaceDevice(t.Id) is not null && MixSpaceRoleOf(t.Id) == wanted)
            .Select(t => t.Id));
        return out_;
    }

    /// <summary>The ids of the placed tracks on one distance plane —
    /// <see cref="MixSpaceLayout"/>'s notion of "on the same plane".</summary>
    public IReadOnlyList<ulong> MixSpaceTracksOfPlane(int plane)
    {
        // Valid planes run from 0 to one less than the number of layout planes.
        if (plane < 0 || plane >= MixSpaceLayout.Planes.Length)
        {
            throw new ArgumentException($"A plane is 0…{MixSpaceLayout.Planes.Length - 1}.");
        }
        var out_ = new List<ulong>();
        out_.AddRange(MixSpaceTracks
            .Where(t => MixSpaceDevice(t.Id) is not null
                && MixSpaceLayout.PlaneOf(MixSpacePlacementOf(t.Id).Distance) == plane)
            .Select(t => t.Id));
        return out_;
    }

    /// <summary>
    /// Turn the named tracks by the one number, rounded to two decimals, that
    /// brings their mean azimuth to the front. The number is returned so the
    /// caller can say how far it was; 0 when there was nothing to turn.
    /// </summary>
    public double CentreMixSpace(IReadOnlyCollection<ulong> trackIds)
    {
        var ids = MovableMixSpace(trackIds);
        if (ids.Count == 0)
        {
            throw new ArgumentException("Choose placed tracks that are not pinned.");
        }
        // Example: azimuths 10 and 30 give a mean of 20, so every track turns by -20.00.
        var d = Math.Round(-ids.Average(id => MixSpacePlacementOf(id).Azimuth), 2);
        // A turn smaller than the tolerance is treated as already centred and makes no undo step.
        if (Math.Abs(d) < TransitionBeatTolerance)
        {
            return 0;
        }
        using (BeginUndoGroup(CentreGroupLabel))
        {
            foreach (var id in ids)
            {
                SetMixSpacePosition(id,
                    azimuth: MixSpacePlacementOf(id).Azimuth + d, distance: null, height: null, width: null);
            }
        }
        return d;
    }

    /// <summary>Keyframe each named placed track at where it is at
    /// <paramref name="beat"/>, as one undo step; returns the number of
    /// tracks keyframed.</summary>
    public int KeyframeMixSpaceGroup(IReadOnlyCollection<ulong> trackIds, double beat)
    {
        if (!double.IsFinite(beat) || beat < 0)
        {
            throw new ArgumentException("A beat ≥ 0.");
        }
        // Tracks not in the Mix Space list or without a device are silently ignored; only when
        // none remain is it an error.
        var ids = MixSpaceTracks
            .Where(t => trackIds.Contains(t.Id) && MixSpaceDevice(t.Id) is not null)
            .Select(t => t.Id)
            .ToList();
        if (ids.Count == 0)
        {
            throw new ArgumentException("Choose placed tracks.");
        }
        using (BeginUndoGroup(GroupKeyframeLabel))
        {
            foreach (var id in ids)
            {
                // The placement is read at the beat, so a moving track is pinned at its
                // interpolated position there.
                var at = MixSpacePlacementAt(id, beat);
                // False adds this keyframe beside the existing ones instead of replacing the
                // trajectory.
                AutomateMixSpacePlace(id,
                [
                    new MixSpaceKeyframe(beat, at.Azimuth, at.Distance, at.Height, at.Width, null),
                ], false, null);
            }
        }
        return ids.Count;
    }

    // ------------------------------------------------------------------
    // One-click Mix Space: the devices can be turned off as one, and a lone
    // track can be spotlit for playback. Both are marks on the player, not on
    // the Project.
    // ------------------------------------------------------------------

    /// <summary>Every Mix Space device is off for playback.</summary>
    public bool AutoMixDevicesOff
    {
        // The off flag only holds for the generation it was set in; once the project generation
        // moves on the devices play again without anyone clearing the flag.
        get => _autoMixDevicesOff && _autoMixDevicesOffGeneration == ProjectGeneration;
    }

    /// <summary>How many Auto Mix devices on the tracks and the master are not
    /// bypassed.</summary>
    public int AutoMixDeviceCount => Project.Tracks
        .SelectMany(t => t.Devices)
        .Concat(Project.Master.Devices)
        .Count(d => !d.Bypass && IsAutoMixDevice(d));

    /// <summary>A device whose name starts with
    /// <see cref="AutoMixDevicePrefix"/>.</summary>
    private static bool IsAutoMixDevice(DeviceModel d) =>
        d.Name?.StartsWith(AutoMixDevicePrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// Turn every Auto Mix device off — for playback only: the project itself
    /// is untouched.
    /// </summary>
    public void SetAutoMixDevicesOff(bool off)
    {
        if (AutoMixDevicesOff == off)
        {
            return;
        }
        _autoMixDevicesOff = off;
        // Stamping the current generation is what keeps the flag alive; without it the getter
        // would read false straight after being set.
        _autoMixDevicesOffGeneration = ProjectGeneration;
        // Dropping the cached view forces the next sync to rebuild it from the current project
        // instead of reusing a stale copy.
        _autoMixOffView = null;
        // Re-applying the unchanged project pushes the new playback view to the engine; the
        // project itself is not edited, so no undo step is made.
        _sync.Apply(Project, false);
        RaiseChanged();
    }

    /// <summary>The project with every Auto Mix device bypassed, cached against
    /// the project object.</summary>
    private Project AutoMixDevicesOffView(Project project)
    {
        if (!AutoMixDevicesOff)
        {
            return project;
        }
        // The view is reused only for the very same project object; any edit yields a new project
        // instance and so a fresh view.
        if (_autoMixOffView is var (from, view) && ReferenceEquals(from, project))
        {
            return view;
        }
        // Only tracks that carry an Auto Mix device are rebuilt; others are passed through as the
        // same objects.
        var muted = project with
        {
            Tracks = MapTracks(project.Tracks, t => !t.Devices.Any(IsAutoMixDevice)
                ? t
                : t with
                {
                    Devices = ImmutableList.Create([.. t.Devices.Select(d =>
                        IsAutoMixDevice(d) ? d with { Bypass = true } : d)]),
                }),
            Master = project.Master.Devices.Any(IsAutoMixDevice)
                ? project.Master with
                {
                    Devices = ImmutableList.Create([.. project.Master.Devices.Select(d =>
                        IsAutoMixDevice(d) ? d with { Bypass = true } : d)]),
                }
                : project.Master,
        };
        _autoMixOffView = (project, muted);
        return muted;
    }

    // ------------------------------------------------------------------
    // Mix Space from MIDI
    // ------------------------------------------------------------------

    /// <summary>
    /// While this is set and transport is playing, a move is automated at the
    /// transport beat; otherwise it is a static change of the position.
    /// </summary>
    public bool MixSpaceRecordsMidi { get; set; }

    private void MidiMoveMixSpace(ulong trackId, string param, double value)
    {
        var transport = _engine.GetTransportState();
        if (!MixSpaceRecordsMidi || !transport.Playing)
        {
            // A static move ends any recording run, so the next recorded move starts at its own
            // beat rather than sliding from an old one.
            _midiRecordedAt.Remove(trackId);
            SetMixSpacePosition(trackId,
                azimuth: param == "azimuth" ? value : null,
                distance: param == "distance" ? value : null,
                height: param == "height" ? value : null,
                width: param == "width" ? value : null);
            return;
        }
        // The transport beat can be below zero, as in a count-in; keyframes are never written
        // before beat 0.
        var beat = Math.Max(0, transport.Beat);
        var at = MixSpacePlacementAt(trackId, beat);
        var key = new MixSpaceKeyframe(beat,
            param == "azimuth" ? value : at.Azimuth,
            param == "distance" ? value : at.Distance,
            param == "height" ? value : at.Height,
            param == "width" ? value : at.Width,
            null);
        // Within one beat after the last recorded move, the write slides from
        // that beat; otherwise it starts at the current beat.
        var from = _midiRecordedAt.TryGetValue(trackId, out var last) && last <= beat && beat - last <= 1
            ? last
            : beat;
        AutomateMixSpacePlace(trackId, [key], false, from);
        _midiRecordedAt[trackId] = beat;
    }

    // ------------------------------------------------------------------
    // Auto Mix answers
    // ------------------------------------------------------------------

    /// <summary>
    /// Snap every keyframe of one track's trajectory to <paramref name="grid"/>
    /// beats. Keyframes the snap merges onto one beat keep the later of them.
    /// One undoable edit; returns the keyframe count it wrote back.
    /// </summary>
    public int QuantizeMixSpaceMotion(ulong trackId, double grid)
    {
        RequireMixSpaceTrack(trackId);
        if (!double.IsFinite(grid) || grid <= 0)
        {
            throw new ArgumentException("The grid is a number of beats over 0.");
        }
        var keys = MixSpaceKeyframesOf(trackId);
        if (keys.Count == 0)
        {
            throw new ArgumentException("The track does not move: nothing to quantize.");
        }
        // Example with grid 0.5: beats 1.2 and 1.3 both round to 1.0 and only the later keyframe
        // is kept; a negative result is clamped to 0.
        var snapped = keys
            .Select(k => k with { Beat = Math.Max(0, Math.Round(k.Beat / grid) * grid) })
            .GroupBy(k => k.Beat)
            .Select(g => g.Last())
            .OrderBy(k => k.Beat)
            .ToList();
        using (BeginUndoGroup(QuantizeMotionLabel))
        {
            // True replaces the whole trajectory, so keyframes merged away are removed rather than
            // left beside the snapped ones.
            AutomateMixSpacePlace(trackId, snapped, true, null);
        }
        return snapped.Count;
    }

    /// <summary>
    /// Replace <paramref name="to"/>'s trajectory by <paramref name="from"/>'s
    /// shifted by <paramref name="offset"/> beats. Azimuth is given mirrored when
    /// <paramref name="mirror"/>. Keyframes that land before beat 0 are dropped;
    /// returns the keyframe count written.
    /// </summary>
    public int CopyMixSpaceMotion(ulong from, ulong to, bool mirror = false, double offset = 0)
    {
        RequireMixSpaceTrack(from);
        RequireMixSpaceTrack(to);
        if (from == to)
        {
            throw new ArgumentException("Copy the movement to another track.");
        }
        if (!double.IsFinite(offset))
        {
            throw new ArgumentException("The offset is a number of beats.");
        }
        var keys = MixSpaceKeyframesOf(from)
            .Select(k => k with
            {
                Beat = k.Beat + offset,
                Azimuth = mirror ? -(k.Azimuth ?? 0) : k.Azimuth,
            })
            .Where(k => k.Beat >= 0)
            .ToList();
        if (keys.Count == 0)
        {
            throw new ArgumentException("That track does not move: nothing to copy.");
        }
        using (BeginUndoGroup(CopyMotionLabel))
        {
            AutomateMixSpacePlace(to, keys, true, null);
        }
        return keys.Count;
    }

    /// <summary>
    /// Rotate each track's every placement — all Mix Space tracks when
    /// <paramref name="trackIds"/> is null — by <paramref name="degrees"/> in
    /// the horizontal circle. A moving track has each of its keyframes rotated,
    /// a static track simply moves; one undoable edit. Returns the track count
    /// rotated.
    /// </summary>
    public int RotateMixSpace(double degrees, IReadOnlyCollection<ulong>? trackIds = null)
    {
        if (!double.IsFinite(degrees))
        {
            throw new ArgumentException("Turn by a number of degrees.");
        }
        // Distinct stops a track named twice from being rotated twice.
        var ids = (trackIds ?? MixSpaceTracks.Select(t => t.Id).ToList()).Distinct().ToList();
        // A turn goes round the horizontal circle, so the result is wrapped into -180..180.
        double Rotated(double azimuth) => Math.IEEERemainder(azimuth + degrees, 360);
        MixSpaceKeyframe RotatedAt(MixSpaceKeyframe key) =>
            key.Azimuth is { } azimuth ? key with { Azimuth = Rotated(azimuth) } : key;
        using (BeginUndoGroup(RotateLabel))
        {
            foreach (var id in ids)
            {
                // An unknown track throws partway through the group, after earlier tracks were
                // already rotated inside the open undo group.
                RequireMixSpaceTrack(id);
                var keys = MixSpaceKeyframesOf(id);
                if (keys.Count > 0)
                {
                    AutomateMixSpacePlace(id, keys.Select(RotatedAt).ToList(), true, null);
                }
                else
                {
                    SetMixSpacePosition(id,
                        azimuth: Rotated(MixSpacePlacementOf(id).Azimuth), null, null, null);
                }
            }
        }
        return ids.Count;
    }

    // ------------------------------------------------------------------
    // Spotlight: one track on the renderer for playback only — the project
    // keeps every device, only the engine's view is bypassed, and the view is
    // cached against the project object.
    // ------------------------------------------------------------------

    /// <summary>The track that alone is on the renderer, null when none.</summary>
    public ulong? MixSpaceSpotlight
    {
        // The spotlight is stamped with the project generation, so any later project change or
        // deletion of the track ends it without an explicit reset.
        get => _spotlight is var (trackId, generation) && generation == ProjectGeneration
            && Project.FindTrack(trackId) is not null
            ? trackId
            : null;
    }

    /// <summary>
    /// Put one track on the renderer alone for playback — every other Mix Space
    /// device is bypassed in the view — or null for the whole image again.
    /// </summary>
    public void SpotlightMixSpace(ulong? trackId)
    {
        if (trackId is { } id && (Project.FindTrack(id) is not { } track || track.IsReturn))
        {
            throw new ArgumentException("A track of the project, not a return.");
        }
        if (MixSpaceSpotlight == trackId)
        {
            return;
        }
        _spotlight = trackId is null ? null : (trackId.Value, ProjectGeneration);
        _spotlightView = null;
        _sync.Apply(Project, false);
        RaiseChanged();
    }

    private Project SpotlightPlaybackView(Project project)
    {
        // With no spotlight, a stale generation or a removed track, the engine gets the project as
        // it is.
        if (_spotlight is not var (spot, generation) || generation != ProjectGeneration
            || project.FindTrack(spot) is null)
        {
            return project;
        }
        if (_spotlightView is var (from, view) && ReferenceEquals(from, project))
        {
            return view;
        }
        // Unlike the off view, the master is left alone here: only other tracks' Auto Mix devices
        // are bypassed, and the spotlit track keeps its own.
        var muted = project with
        {
            Tracks = MapTracks(project.Tracks, t => t.Id == spot || !t.Devices.Any(IsAutoMixDevice)
                ? t
                : t with
                {
                    Devices = ImmutableList.Create([.. t.Devices.Select(d =>
                        IsAutoMixDevice(d) ? d with { Bypass = true } : d)]),
                }),
        };
        _spotlightView = (project, muted);
        return muted;
    }

    // ------------------------------------------------------------------
    // Scenes
    // ------------------------------------------------------------------

    /// <summary>
    /// Write the named scenes (all of the project's scenes when
    /// <paramref name="names"/> is null) to a share file: each scene's name and,
    /// per track, its name, role and placement. Places of tracks that are not
    /// in the project are dropped.
    /// </summary>
    public void ExportMixSpaceScenes(string path, IReadOnlyCollection<string>? names = null)
    {
        var scenes = Project.MixSpaceScenes
            .Where(s => names is null || names.Contains(s.Name))
            .ToList();
        if (scenes.Count == 0)
        {
            throw new ArgumentException("No scene to export.");
        }
        var file = new JsonObject
        {
            ["format"] = ScenesFormat,
            ["version"] = 1,
            ["scenes"] = new JsonArray(scenes.Select(s => (JsonNode)new JsonObject
            {
                ["name"] = s.Name,
                ["places"] = new JsonArray(s.Places
                    .Where(p => Project.FindTrack(p.Key) is not null)
                    .Select(p => (JsonNode)new JsonObject
                    {
                        ["track"] = Project.FindTrack(p.Key)!.Name,
                        ["role"] = MixSpaceRoleOf(p.Key) is { } r ? AutoMixRoles.Id(r) : null,
                        ["azimuth"] = p.Value.Azimuth,
                        ["distance"] = p.Value.Distance,
                        ["height"] = p.Value.Height,
                        ["width"] = p.Value.Width,
                    })
                    .ToArray()),
            }).ToArray()),
        };
        // The file is overwritten if it exists.
        File.WriteAllText(path, file.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
        }));
    }
}
