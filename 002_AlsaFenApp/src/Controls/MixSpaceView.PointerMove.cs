using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AM = Avalonia.Media;
using CM = AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>The Mix Space view: a top-down view of the room in which track discs are dragged to place them around the listener.</summary>
public sealed partial class MixSpaceView : Control
{
    /// <summary>Value fields for one dot's placement.</summary>
    private void OpenPlaceFields(ulong trackId, MixSpacePlacement place, Point at)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Each typed value moves the dot as one step (mixspace.setPosition), like a drag.
        NumericField Field(string label, string key, string text, string unit, double low, double high) => new(
            text, t => AlsaFen.Core.Model.NumericInput.Parse(t, unit),
            value =>
            {
                using var gesture = _vm.BeginGesture("Set Mix Space Position");
                Run("mixspace.setPosition", new System.Text.Json.Nodes.JsonObject { ["trackId"] = trackId, [key] = Math.Clamp(value, low, high) });
            }, label);
        NumericEntry.Open(this, [
            Field("Azimuth", "azimuth",
                place.Azimuth.ToString("0.#", inv) + "\u00B0", "\u00B0", -90, 90),
            Field("Distance", "distance",
                place.Distance.ToString("0.##", inv), "m", 0.5, 40),
            Field("Height", "height",
                place.Height.ToString("0.##", inv), "m", -2, 4),
            Field("Width", "width",
                place.Width.ToString("0.##", inv), "\u00D7", 0, 2),
        ], null,
            new Rect(at - new Point(32, 10), new Size(64, 20)));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = Unzoom(e.GetPosition(this));
        // Solo box: the rubber band follows the pointer.
        if (_soloBox is { } sb)
        {
            MoveSoloBox(p);
            return;
        }
        if (_drag is not { } d)
        {
            UpdateTip(p);
            return;
        }
        // Until a gesture exists, moves shorter than 3 px in Manhattan distance are ignored, so a
        // click with slight jitter opens no history step and moves nothing.
        if (_gesture is null && Math.Abs(p.X - d.Start.X) + Math.Abs(p.Y - d.Start.Y) < 3) return;
        // A real drag: whatever double-click history the origin press left must not
        // let the NEXT click pair with an unrelated earlier press.
        if (_gesture is null) _lastDotClick = null;
        // One history entry for the whole drag - the edits merge until release closes
        // the step. When the drag writes keyframes, the step is "Automate Mix Space Place".
        _gesture ??= _vm.BeginGesture(
            _dragKey is not null || (RecordMotion && TransportNow().Playing)
            || _vm.Session.MixSpacePlaceAutomated(d.Id)
                ? "Automate Mix Space Place"
                : "Set Mix Space Position");
        var args = new System.Text.Json.Nodes.JsonObject { ["trackId"] = d.Id };
        if (d.Height)
        {
            args["height"] = Math.Round(
                Math.Clamp(d.Place.Height - (p.Y - d.Start.Y) * 0.02, -2, 4), 2);
        }
        else
        {
            var view = Fit();
            var c = PlacePoint(view, d.Place.Azimuth, d.Place.Distance, d.Place.Height);
            var dx = p.X - d.Start.X;
            var dy = p.Y - d.Start.Y;
            if (AxisLock)
            {
                // The axis is chosen once per drag, after 8 px of Manhattan travel, by the larger
                // component; a tie goes to 'x'. Before that, both components pass.
                if (_axis is null && Math.Abs(dx) + Math.Abs(dy) >= 8)
                    _axis = Math.Abs(dx) >= Math.Abs(dy) ? 'x' : 'y';
                if (_axis == 'x') dy = 0;
                if (_axis == 'y') dx = 0;
            }
            // Vertical pointer motion scales distance exponentially: 110 px up multiplies it by e
            // (about 2.72), 110 px down divides it by e, so each pixel is the same ratio at any
            // range. The result is clamped to 0.5..40 m.
            var dist = Math.Clamp(d.Place.Distance * Math.Exp(-dy / 110), 0.5, 40);
            args["azimuth"] = Math.Round(AzimuthAt(view, c.X + dx), 1);
            // With no vertical movement the start distance is kept as is, so a purely sideways
            // drag never snaps the distance.
            args["distance"] = Math.Round(dy == 0 ? d.Place.Distance
                                          : MixSpaceLayout.SnapDistance(dist), 3);
            if (TopView)
            {
                // Top view replaces azimuth and distance with the point under the moved disc
                // centre, instead of using the pointer delta.
                var (wx, wz) = TopPlace(new(c.X + dx, c.Y + dy));
                dist = wz;
                args["azimuth"] = Math.Round(AxisLock && _axis == 'y' ? d.Place.Azimuth : wx, 1);
                args["distance"] = Math.Round(AxisLock && _axis == 'x' ? d.Place.Distance
                                                                       : MixSpaceLayout.SnapDistance(wz), 3);
            }
            if (AxisLock)
            {
                if (_axis == 'y') args["azimuth"] = d.Place.Azimuth;
            }
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            {
                // Control or Meta rounds azimuth to the nearest SnapDegrees step, clamped to
                // -90..90; with 15 degrees, 37.4 becomes 30.
                args["azimuth"] = Math.Clamp(
                    Math.Round((double)args["azimuth"]! / SnapDegrees) * SnapDegrees, -90, 90);
                // Distance snaps to the plane with the smallest log ratio to the raw distance, so
                // 3 m sits closer to 4 than to 2. In top view the raw distance is wz.
                args["distance"] = MixSpaceLayout.Planes
                    .MinBy(p => Math.Abs(Math.Log(p / dist)));
            }
            else
            {
                SnapToGuides(args, d.Id);
            }
            // The lock is applied again after snapping because both the Control snap and the
            // guides can rewrite either value.
            if (AxisLock)
            {
                if (_axis == 'x') args["distance"] = d.Place.Distance;   // horizontal drag: azimuth only
                if (_axis == 'y') args["azimuth"] = d.Place.Azimuth;     // vertical drag: distance only
            }
        }
        // When a reviewed keyframe is being dragged, the edit goes straight to that keyframe and
        // skips MovePlace, group following, linking and drag-hearing.
        if (_dragKey is { } key)
        {
            // A drag on a dot being reviewed as automated rewrites its keyframe at
            // the reviewed beat; merge keeps the object's other keyframes.
            Run("mixspace.automatePlace", new System.Text.Json.Nodes.JsonObject
            {
                ["trackId"] = d.Id,
                ["merge"] = true,
                ["keyframes"] = new System.Text.Json.Nodes.JsonArray(
                    KeyframeJson(args, key)),
            });
            // A height drag never gets a magnet; a place drag searches for a free spot at the
            // reviewed beat.
            SetMagnet(d.Id, d.Height ? null : key, !d.Height);
            return;
        }
        MovePlace(d.Id, args, d.Place);
        if (_groupFrom is { } group)
        {
            // Group: the drag moves the whole set by the same offset from each
            // member's start place.
            foreach (var (id, o) in group)
            {
                if (id == d.Id) continue;   // the grabbed disc has already moved
                var follower = new System.Text.Json.Nodes.JsonObject { ["trackId"] = id };
                // Height and azimuth are moved by the leader's offset, while distance is moved by
                // the leader's ratio, so a group keeps its depth proportions. With a leader going
                // from 2 m to 3 m, a follower at 4 m goes to 6 m, clamped to 0.5..40. The 0.001
                // floor guards against division by zero.
                if (args["height"] is { } dh)
                    follower["height"] = Math.Round(Math.Clamp(
                        o.Height + ((double)dh - d.Place.Height), -2, 4), 2);
                if (args["azimuth"] is { } da)
                    follower["azimuth"] = Math.Round(Math.Clamp(
                        o.Azimuth + ((double)da - d.Place.Azimuth), -90, 90), 1);
                if (args["distance"] is { } di)
                    follower["distance"] = Math.Round(Math.Clamp(
                        o.Distance * (double)di / Math.Max(d.Place.Distance, 0.001), 0.5, 40), 3);
                MovePlace(id, follower, o);
            }
            // A group drag sets no magnet and does no linking or drag-hearing.
            return;
        }
        // The magnet: the nearest free spot around the dropped position.
        SetMagnet(d.Id, null, !d.Height);
        FollowLink(d.Id, args);   // a linked partner mirrors the move
        HearMaskedWhileDragging(d.Id);   // the overlapping objects sound while dragging
    }

    private void FollowLink(ulong trackId, System.Text.Json.Nodes.JsonObject args)
    {
        // Nothing happens when there is no partner or when the partner is pinned in space.
        if (_vm.Session.MixSpaceLinkOf(trackId) is not { } me
            || (_vm.Session.Project.FindTrack(me)?.SpacePinned ?? false))
            return;

        MixSpacePlacement peer = _vm.Session.MixSpacePlacementOf(me);
        var follower = new System.Text.Json.Nodes.JsonObject { ["trackId"] = me };
        // The partner mirrors the azimuth across the centre line and copies distance, height and
        // width unchanged.
        if (args["azimuth"] is { } a) follower["azimuth"] = -(double)a;
        if (args["distance"] is { } d) follower["distance"] = (double)d;
        if (args["height"] is { } h) follower["height"] = (double)h;
        if (args["width"] is { } w) follower["width"] = (double)w;
        // The trackId key is always present, so a count above 1 means at least one value has to
        // move.
        if (follower.Count > 1) MovePlace(me, follower, peer);
    }

    private void SetMagnet(ulong trackId, double? beat, bool allowed)
    {
        // Snapping is disabled while recording motion during playback, so keyframes written live
        // are not pulled to a free spot.
        _magnet = allowed && Magnet && (!RecordMotion || !TransportNow().Playing)
            ? FreeSpot(trackId, beat) : null;
        _magnetTrack = trackId;
        _magnetBeat = beat;
        InvalidateVisual();   // redraw the ring
    }

    /// <summary>
    /// The best free spot around the dragged track's place. With a beat, every
    /// object is read at that beat.
    /// </summary>
    private MixSpaceFreeSpot? FreeSpot(ulong trackId, double? beat = null)
    {
        List<MixSpaceObject> objects =
        [
            .. _items.Where(i => i.Placed || i.Id == trackId)
                .Select(i =>
                {
                    // With a beat, every object is read at that beat. Without one, the dragged
                    // track reads the session's current placement, because its item may still hold
                    // the pre-drag place, while the others use their item.
                    var place = beat is { } b ? _vm.Session.MixSpacePlacementAt(i.Id, b)
                        : i.Id == trackId ? _vm.Session.MixSpacePlacementOf(i.Id)
                        : i.Place;
                    return new MixSpaceObject(i.Id, i.Name, place.Azimuth, place.Distance,
                        place.Height, place.Width, i.Bands);
                }),
        ];
        MixSpaceObject? mine = objects.FirstOrDefault(o => o.TrackId == trackId);
        if (mine is null) return null;   // the track is not in the space
        return MixSpaceMasking.FreeSpot(mine, objects,
            40, Together);
    }

    private void ApplyMagnet()
    {
        if (_magnet is not { } m) return;
        var args = new System.Text.Json.Nodes.JsonObject
        {
            ["trackId"] = _magnetTrack,
            ["azimuth"] = m.Azimuth,
            ["distance"] = m.Distance,
        };
        if (_magnetBeat is { } beat)
        {
            Run("mixspace.automatePlace", new System.Text.Json.Nodes.JsonObject
            {
                ["trackId"] = _magnetTrack,
                ["merge"] = true,
                ["keyframes"] = new System.Text.Json.Nodes.JsonArray(
                    KeyframeJson(args, beat)),
            });
        }
        else if (_items.FirstOrDefault(i => i.Id == _magnetTrack) is { } item)
        {
            MovePlace(_magnetTrack, args, item.Place);
        }
        _magnet = null;
    }

    private (bool Playing, double Beat) TransportNow()
    {
        if (Transport is { } transport) return transport();
        var state = _vm.Session.GetTransportState();
        return (state.Playing, state.Beat);
    }

    /// <summary>An automation keyframe at a beat: the placement values the edit carries.</summary>
    private static System.Text.Json.Nodes.JsonObject KeyframeJson(
        System.Text.Json.Nodes.JsonObject args, double beat)
    {
        var f = new System.Text.Json.Nodes.JsonObject { ["beat"] = beat };
        foreach (var name in new[] { "azimuth", "distance", "height", "width" })
            if (args[name] is { } v) f[name] = v.DeepClone();
        return f;
    }

    /// <summary>
    /// A drag step: with Record on while playing it writes keyframes - at most one per
    /// record step, the first one preceded by the object's starting state, each one
    /// clearing the lane since the last keyframe. On an automated object it merges a
    /// keyframe at the current beat; otherwise it sets the live position.
    /// </summary>
    private void MovePlace(ulong trackId, System.Text.Json.Nodes.JsonObject args,
        MixSpacePlacement from)
    {
        var (playing, beat) = TransportNow();
        // A copy is kept because args is still changed by the caller after this call, and it may
        // be reused later.
        _lastRecordArgs = (System.Text.Json.Nodes.JsonObject)args.DeepClone();
        if (RecordMotion && playing)
        {
            var batch = new System.Text.Json.Nodes.JsonArray();
            _recording = trackId;
            if (_recordSince is null)
            {
                _recordSince = beat;
                // the object's starting state, just before the first keyframe
                if (beat > RecordStepBeats)
                    batch.Add(new System.Text.Json.Nodes.JsonObject
                    {
                        ["beat"] = beat - RecordStepBeats / 2,
                        ["azimuth"] = from.Azimuth, ["distance"] = from.Distance,
                        ["height"] = from.Height, ["width"] = from.Width,
                    });
            }
            else if (_recordLast is { } last && beat - last < RecordStepBeats)
            {
                _recordPending = (trackId, args);   // throttle to the record-step grid
                return;
            }
            // Each batch clears the lane from the previous keyframe, or from the start of
            // recording, up to now, which replaces what the earlier pass wrote there.
            var clearFrom = _recordLast ?? _recordSince!.Value;
            _recordLast = beat;
            _recordPending = null;
            batch.Add(KeyframeJson(args, beat));
            Run("mixspace.automatePlace", new System.Text.Json.Nodes.JsonObject
            {
                ["trackId"] = trackId,
                ["merge"] = true,
                ["clearFrom"] = clearFrom,
                ["keyframes"] = batch,
            });
        }
        else if (_vm.Session.MixSpacePlaceAutomated(trackId))
        {
            // Automated object with record off: the drag edits its keyframe at the
            // current beat; merge keeps the object's other keyframes.
            Run("mixspace.automatePlace", new System.Text.Json.Nodes.JsonObject
            {
                ["trackId"] = trackId,
                ["merge"] = true,
                ["keyframes"] = new System.Text.Json.Nodes.JsonArray(KeyframeJson(args, beat)),
            });
        }
        else
        {
            Run("mixspace.setPosition", args);
        }
    }

    private void DrawLinks(DrawingContext ctx)
    {
        // Link lines, drawn only while relations show.
        FollowArrows = [];
        if (!ShowRelations) return;
        List<Cloud> clouds = Clouds(Fit());
        Pen dashed = new(Brush("Nd.Brush.Accent"), 1) { DashStyle = new DashStyle([2, 4], 0) };
        foreach (Cloud cloud in clouds)
        {
            if (_vm.Session.MixSpaceLinkOf(cloud.Item.Id) is not { } partner) continue;
            // Each link is drawn once, from the lower id to the higher one.
            if (partner <= cloud.Item.Id) continue;
            Cloud peer = clouds.FirstOrDefault(o => o.Item.Id == partner);
            if (peer.Item is not null) ctx.DrawLine(dashed, cloud.Centre, peer.Centre);
        }
        // Follows: an arrow from leader to follower, captioned with the lag.
        Pen arrow = new(Brush("Nd.Brush.Accent"), 1.5);
        IBrush text = Brush("Nd.Brush.Text");
        var arrows = new List<(ulong Leader, ulong Follower)>();
        foreach (Cloud cloud in clouds)
        {
            if (_vm.Session.Project.FindTrack(cloud.Item.Id)?.SpaceFollow is not { } leader)
                continue;
            Cloud from = clouds.FirstOrDefault(o => o.Item.Id == leader);
            if (from.Item is null) continue;
            Point a = from.Centre, b = cloud.Centre;
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            // Pairs closer than 12 px get no arrow, because the 10 px insets at each end would
            // cross over.
            if (len < 12) continue;
            double ux = dx / len, uy = dy / len;
            Point tip = new(b.X - ux * 10, b.Y - uy * 10);
            ctx.DrawLine(arrow, new Point(a.X + ux * 10, a.Y + uy * 10), tip);
            // The two arrowhead barbs are 7 px back along the line and 4 px out on either side of
            // it.
            ctx.DrawLine(arrow, tip, new Point(tip.X - ux * 7 - uy * 4, tip.Y - uy * 7 + ux * 4));
            ctx.DrawLine(arrow, tip, new Point(tip.X - ux * 7 + uy * 4, tip.Y - uy * 7 - ux * 4));
            if (_vm.Session.Project.FindTrack(cloud.Item.Id)!.SpaceFollowLag > 0)
                ctx.DrawText(new FormattedText(
                    $"+{_vm.Session.Project.FindTrack(cloud.Item.Id)!.SpaceFollowLag:0.#}",
                    CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 10, text),
                    new Point((a.X + b.X) / 2 + 4, (a.Y + b.Y) / 2 - 8));
            arrows.Add((leader, cloud.Item.Id));
        }
        // FollowArrows is reset at the start and replaced only at the end, so it is empty whenever
        // relations are hidden.
        FollowArrows = arrows;
    }

    /// <summary>
    /// Replace the group selection. Only tracks shown in the space join.
    /// </summary>
    internal void SetGroup(IEnumerable<ulong> trackIds)
    {
        _group.Clear();
        foreach (var id in trackIds)
            if (_items.Any(i => i.Id == id)) _group.Add(id);
        InvalidateVisual();
    }

    internal void SelectAllGroup()
        => SetGroup(_items.Select(i => i.Id));

    internal void InvertGroup()
        => SetGroup(_items.Select(i => i.Id).Where(id => !_group.Contains(id)).ToList());

    public bool HearMasked { get; set; }

    /// <summary>
    /// Drag-hearing: while a disc is dragged, it and the tracks it overlaps are
    /// area-soloed. One command per changed set; StopHearingMasked clears it.
    /// </summary>
    private void HearMaskedWhileDragging(ulong id)
    {
        if (!HearMasked) return;
        // The dragged disc is always heard, together with every track it overlaps.
        HashSet<ulong> heard = _overlaps
            .Where(o => o.A == id || o.B == id)
            .SelectMany(o => new[] { o.A, o.B })
            .Append(id)
            .ToHashSet();
        // The command is sent only when the heard set changes, not on every pointer move.
        if (_hearing is { } current && current.SetEquals(heard)) return;
        _hearing = heard;
        _vm.Execute("mixspace.soloArea", new System.Text.Json.Nodes.JsonObject
        {
            ["trackIds"] = new System.Text.Json.Nodes.JsonArray(
                heard.Select(t => (System.Text.Json.Nodes.JsonNode)(long)t).ToArray()),
        });
    }

    private void StopHearingMasked()
    {
        // An empty trackIds list clears the area solo.
        if (_hearing is null) return;
        _hearing = null;
        _vm.Execute("mixspace.soloArea",
            new System.Text.Json.Nodes.JsonObject { ["trackIds"] = new System.Text.Json.Nodes.JsonArray() });
    }
}
