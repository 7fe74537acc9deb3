using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    public IReadOnlyList<MixSpaceKeyframe>
        KeyframeMixSpacePlace(ulong trackId, double beat)
    {
        RequireMixSpaceTrack(trackId);
        var placement = MixSpacePlacementOf(trackId);
        return AutomateMixSpacePlace(
            trackId,
            [
                new MixSpaceKeyframe(
                    Math.Max(0d, beat),
                    placement.Azimuth,
                    placement.Distance,
                    placement.Height,
                    placement.Width)
            ]);
    }

    public bool MixSpacePlaceAutomated(
        ulong trackId,
        params string[] ids) =>
        MixSpaceDevice(trackId) is { } device
        && Project.FindTrack(trackId) is { } track
        && PlaceLanes(track, device.Id).Keys
            .Any(k => ids.Length == 0 || ids.Contains(k));

    /// <summary>
    ///     The placement automation: the non-empty lanes among the four Place parameters,
    ///     keyed by parameter id.
    /// </summary>
    private static Dictionary<string, AutomationLane>
        PlaceLanes(TrackModel track, ulong deviceId) =>
        PlaceParams
            .Select(id => (id, lane: track.FindLane(AutomationTarget.Device(deviceId, id))))
            .Where(x => x.lane is { Enabled: true, Points: { Count: > 0 } })
            .ToDictionary(x => x.id, x => x.lane!);

    /// <summary>
    ///     The placement at a beat: each channel read from its lane, the still value where
    ///     it has no lane or its lane gives no value there.
    /// </summary>
    private static Place PlaceAt(
        Dictionary<string, AutomationLane> lanes, Place still, double beat)
    {
        // A lane that exists but yields null at this beat falls back to the still value, the same
        // as a missing lane.
        double V(string id) => lanes.TryGetValue(id, out var lane)
            ? lane.ValueAt(beat) ?? still.Value(id)
            : still.Value(id);
        return new Place(beat, V("azimuth"), V("distance"), V("height"), V("width"));
    }

    /// <summary>
    ///     The placement at a beat off sorted, beat-distinct frames: before the first and
    ///     after the last they hold, between two they interpolate.
    /// </summary>
    private static Place PlaceAt(IReadOnlyList<Place> frames, double beat)
    {
        if (beat <= frames[0].Beat)
        {
            return frames[0] with { Beat = beat };
        }
        if (beat >= frames[^1].Beat)
        {
            return frames[^1] with { Beat = beat };
        }
        var i = 1;
        // Both end checks above guarantee a frame whose beat is at or beyond this one, so the scan
        // stops before running off the list.
        while (frames[i].Beat < beat)
        {
            i++;
        }
        var (a, b) = (frames[i - 1], frames[i]);
        // Interpolation here is linear in distance too (log false), since these frames are read
        // back as sampled values. The ratio guard only matters if two frames share a beat, which
        // sorted beat-distinct input rules out.
        return Lerp(a, b, b.Beat > a.Beat ? (beat - a.Beat) / (b.Beat - a.Beat) : 1d, false)
            with { Beat = beat };
    }

    // Between keys: smooth eases in eight steps, hold stays until just before the next
    // key, anything else moves in steps by the distance ratio.
    private static List<Place> Subdivide(IReadOnlyList<Place> keys)
    {
        var frames = new List<Place> { keys[0] };
        for (var k = 1; k < keys.Count; k++)
        {
            var (a, b) = (keys[k - 1], keys[k]);
            if (a.Ease == "smooth" && b.Beat > a.Beat)
            {
                // Smoothstep between the keys in eight steps.
                const int n = 8;
                for (var s = 1; s < n; s++)
                {
                    var x = (double)s / n;
                    // Smoothstep 3x² − 2x³: at x = 0.5 it gives 0.5, at x = 0.25 it gives 0.15625,
                    // so motion is slow near each key.
                    var f = x * x * (3d - 2d * x);
                    // Inner frames drop the ease so that only the authored keys carry it.
                    frames.Add(Lerp(a, b, f, true) with
                    {
                        Beat = a.Beat + (b.Beat - a.Beat) * x, Inner = true, Ease = null
                    });
                }
            }
            else if (a.Ease == "hold" && b.Beat > a.Beat)
            {
                // The held key is repeated just before b, at most HoldGap early and never past the
                // midpoint. For keys 1 beat apart and a larger HoldGap, the copy lands at half a
                // beat.
                frames.Add(a with
                {
                    Beat = b.Beat - Math.Min(HoldGap, (b.Beat - a.Beat) / 2d), Inner = true, Ease = null
                });
            }
            else
            {
                // One step per 25% change in distance, clamped to 1..16. Example: distance 1 to 4
                // gives ln 4 / ln 1.25 ≈ 6.2, so 7 steps; equal distances give 1, which adds no
                // inner frames.
                var steps = Math.Clamp((int)Math.Ceiling(
                    Math.Abs(Math.Log(b.Distance / a.Distance)) / Math.Log(1.25)), 1, 16);
                for (var s = 1; s < steps; s++)
                {
                    frames.Add(Lerp(a, b, (double)s / steps, true) with
                    {
                        Beat = a.Beat + (b.Beat - a.Beat) * s / steps
                    });
                }
            }
            // The key itself always follows its inner frames, so every authored key remains in the
            // output.
            frames.Add(b);
        }
        return frames;
    }

    /// <summary>From a to b; distance per <paramref name="log"/> (audibly log, lerp-able linear).</summary>
    private static Place Lerp(Place a, Place b, double t, bool log) => a with
    {
        Azimuth = a.Azimuth + (b.Azimuth - a.Azimuth) * t,
        Distance = log ? a.Distance * Math.Pow(b.Distance / a.Distance, t)
            : a.Distance + (b.Distance - a.Distance) * t,
        Height = a.Height + (b.Height - a.Height) * t,
        Width = a.Width + (b.Width - a.Width) * t,
    };

    public IReadOnlyList<MixSpaceScene> MixSpaceScenes => Project.MixSpaceScenes;

    private static string SceneName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.Trim().Length <= 64
            ? name.Trim()
            : throw new ArgumentException("A scene has a name of 1…64 characters.");

    private MixSpaceScene Scene(string name) =>
        Project.MixSpaceScenes.FirstOrDefault(s => s.Name == SceneName(name))
        ?? throw new ArgumentException($"No Mix Space scene '{name}'.");

    // Everything placed in Mix Space, at where the playhead is right now: one move
    // records a whole moment, to be recalled by name or morphed into from another moment.
    public int SaveMixSpaceScene(string name)
    {
        name = SceneName(name);
        var beat = GetTransportState().Beat;
        var places = MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null)
            .ToImmutableDictionary(t => t.Id, t =>
            {
                // Automated tracks are sampled at the playhead, so the scene stores what is heard
                // there and not the still position.
                var p = MixSpacePlaceAutomated(t.Id) ? MixSpacePlacementAt(t.Id, beat)
                    : MixSpacePlacementOf(t.Id);
                return new MixSpaceScenePlace(p.Azimuth, p.Distance, p.Height, p.Width);
            });
        if (places.Count == 0)
        {
            throw new InvalidOperationException("No track is placed in Mix Space yet.");
        }
        var scenes = Project.MixSpaceScenes;
        // Saving under an existing name replaces that scene in place. The 32-scene limit only
        // blocks new names.
        var at = scenes.FindIndex(s => s.Name == name);
        if (at < 0 && scenes.Count >= 32)
        {
            throw new InvalidOperationException(
                "A project keeps at most 32 scenes.");
        }
        var roomDevice = MixSpaceRoomTrack?.Devices.FirstOrDefault(d => d.Type == "spaceroom");
        var room = roomDevice is null ? null : DeviceParameters(MixSpaceRoomTrack!.Id, roomDevice.Id)
            .ToImmutableDictionary(p => p.Id,
                p => GetDeviceParam(MixSpaceRoomTrack.Id, roomDevice.Id, p.Id));
        var scene = new MixSpaceScene(name, places)
        {
            Room = room is { Count: > 0 } ? room : null
        };
        Update(p => p with
        {
            MixSpaceScenes = at < 0 ? scenes.Add(scene) : scenes.SetItem(at, scene)
        }, SaveSceneLabel);
        return places.Count;
    }

    // A track already automated gets the scene as one keyframe at the playhead, any other
    // one is moved there; without `only` the room is recalled too.
    public int RecallMixSpaceScene(string name, IReadOnlyCollection<ulong>? only = null)
    {
        var scene = Scene(name);
        var beat = GetTransportState().Beat;
        var moved = 0;
        // All moves and the room recall form one undo step.
        using var undo = BeginUndoGroup(RecallSceneLabel);
        if (only is null)
        {
            // The room is only recalled for a full recall. Passing any track subset, even an empty
            // one, skips it.
            ApplySceneRoom(scene);
        }
        foreach (var (id, s) in scene.Places)
        {
            if (only is not null && !only.Contains(id))
            {
                continue;
            }
            // Return tracks and tracks no longer in Mix Space are skipped silently, and they are
            // not counted in the result.
            if (Project.FindTrack(id) is not { IsReturn: false } || !MixSpaceTracks.Any(t => t.Id == id))
            {
                continue;
            }
            if (MixSpacePlaceAutomated(id))
            {
                // A single keyframe is added to the existing automation, so the automation keeps
                // winning over a plain position.
                AutomateMixSpacePlace(id, [new MixSpaceKeyframe(
                    beat, s.Azimuth, s.Distance, s.Height, s.Width)]);
            }
            else
            {
                SetMixSpacePosition(id, s.Azimuth, s.Distance, s.Height, s.Width);
            }
            moved++;
        }
        return moved;
    }

    /// <summary>
    ///     Sets the room device's parameters to the scene's, skipping those already there
    ///     and those the device no longer knows.
    /// </summary>
    private void ApplySceneRoom(MixSpaceScene scene)
    {
        if (scene.Room is not { } room || MixSpaceRoomTrack is not { } track ||
            track.Devices.FirstOrDefault(d => d.Type == "spaceroom") is not { } device)
        {
            return;
        }
        foreach (var (id, v) in room)
        {
            try
            {
                // Values within 1e-9 are left alone, so the undo group gets no no-op changes.
                if (Math.Abs(GetDeviceParam(track.Id, device.Id, id) - v) > 1e-9)
                {
                    SetDeviceParam(track.Id, device.Id, id, v);
                }
            }
            catch (ArgumentException)
            {
            }
        }
    }

    /// <summary>
    ///     Turns each room parameter the scene changes into a two-point curve from its
    ///     current value at start to the scene's value at end.
    /// </summary>
    private void MorphSceneRoom(MixSpaceScene target, double start, double end)
    {
        if (target.Room is not { } room || MixSpaceRoomTrack is not { } track ||
            track.Devices.FirstOrDefault(d => d.Type == "spaceroom") is not { } device)
        {
            return;
        }
        foreach (var (id, v) in room)
        {
            double current;
            try
            {
                current = GetDeviceParam(track.Id, device.Id, id);
            }
            catch (ArgumentException)
            {
                continue;
            }
            // An unchanged parameter gets no curve, which leaves any automation already on it as
            // it was.
            if (Math.Abs(current - v) < 1e-9)
            {
                continue;
            }
            try
            {
                SetAutomationPoints(
                    track.Id,
                    AutomationTarget.Device(device.Id, id),
                    [
                        new AutomationPoint(start, current),
                        new AutomationPoint(end, v)
                    ],
                    MorphSceneLabel);
            }
            catch (ArgumentException)
            {
            }
        }
    }

    public void DeleteMixSpaceScene(string name)
    {
        var scene = Scene(name);
        Update(p => p with { MixSpaceScenes = p.MixSpaceScenes.Remove(scene) }, DeleteSceneLabel);
    }

    // Glides each track the scene names from its place at start (or the `from` scene's
    // place) to the scene's by end, the room along with it; returns the tracks moved.
    public int MorphMixSpaceScene(string to, double start, double end, string? from = null)
    {
        var target = Scene(to);
        var source = from is null ? null : Scene(from);
        // These checks run after both scene names resolve, so an unknown scene is reported first.
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0d || end <= start)
        {
            throw new ArgumentException("A morph runs from a beat ≥ 0 to a later one.");
        }
        var moved = 0;
        using var undo = BeginUndoGroup(MorphSceneLabel);
        // The room curves and the track curves go into the same undo group as the track moves.
        MorphSceneRoom(target, start, end);
        foreach (var (id, t) in target.Places)
        {
            if (Project.FindTrack(id) is not { IsReturn: false } || !MixSpaceTracks.Any(t => t.Id == id))
            {
                continue;
            }
            if (source is null || !source.Places.TryGetValue(id, out var now))
            {
                // Without a source scene entry, the start is the heard placement at start,
                // including any automation.
                var m = MixSpacePlacementAt(id, start);
                now = new MixSpaceScenePlace(m.Azimuth, m.Distance, m.Height, m.Width);
            }
            AutomateMixSpacePlace(id,
                [
                    new MixSpaceKeyframe(start, now.Azimuth, now.Distance, now.Height, now.Width),
                    new MixSpaceKeyframe(end, t.Azimuth, t.Distance, t.Height, t.Width)
                ],
                false, Math.Max(0d, start - TransitionBeatTolerance));
            moved++;
        }
        return moved;
    }

    // A scene per section: the later entry wins for the same section, `glide` beats ramp it
    // in before its section. Writes automation, so later scene edits don't reach the
    // sections. Returns the sections taken, in order: (begin, end, scene name).
    public IReadOnlyList<(double Begin, double End, string Scene)> ApplyMixSpaceScenesToSections(
        IReadOnlyList<(double Beat, string Scene)> parts, double glide = 4)
    {
        if (parts.Count == 0)
        {
            throw new ArgumentException("Give at least one section and its scene.");
        }
        if (!double.IsFinite(glide) || glide < 0)
        {
            throw new ArgumentException("The glide is a number of beats ≥ 0.");
        }
        var sections = parts.Select(p =>
            {
                var s = Scene(p.Scene);
                var (b, e) = SectionAt(p.Beat) ?? throw new ArgumentException(
                    "No section there: add markers to the arrangement.");
                return (b, e, s);
            })
            .GroupBy(s => s.b).Select(g => g.Last()).OrderBy(s => s.b).ToList();
        var end = MasteringEnd;
        using var undo = BeginUndoGroup(SceneToSectionsLabel);
        foreach (var (begin, over, scene) in sections)
        {
            // The glide is capped at half the section. For an 8-beat section with glide 4, the
            // ramp is 4 beats; for a 6-beat section, it is 3.
            var span = Math.Min(glide, (over - begin) / 2d);
            foreach (var (id, t) in scene.Places)
            {
                if (Project.FindTrack(id) is not { IsReturn: false } ||
                    !MixSpaceTracks.Any(t => t.Id == id))
                {
                    continue;
                }
                var keys = new List<MixSpaceKeyframe>();
                void Key(double beat, MixSpaceScenePlace p) => keys.Add(
                    new MixSpaceKeyframe(beat, p.Azimuth, p.Distance, p.Height, p.Width));
                // This is taken before any of this track's keys are written. For later sections it
                // already sees the automation written for earlier ones.
                var next = over < end ? SnapshotPlace(id, over) : null;
                if (begin > 0d && span > 0)
                {
                    // The ramp-in starts from what plays span beats earlier. At beat 0, or with no
                    // glide, the scene starts cold.
                    Key(begin - span, SnapshotPlace(id, begin - span));
                }
                Key(begin, t);
                if (next is not null && span > 0)
                {
                    // The scene holds until span beats before the section end, then glides to what
                    // follows. At or past MasteringEnd, it simply holds to the end.
                    Key(over - span, t);
                    Key(over, next);
                }
                else
                {
                    Key(over, t);
                }
                AutomateMixSpacePlace(id, keys,
                    false, Math.Max(0d, keys[0].Beat - TransitionBeatTolerance));
            }
        }
        var result = new List<(double, double, string)>();
        result.AddRange(sections.Select(s => (s.b, s.e, s.s.Name)));
        return result;
    }
}
