using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AlsaFen.App.Controls;

/// <summary>
/// The Mix Space radar: a bird's-eye view of the hall with the listener at the centre and every
/// track's sound as a soft cloud in space. Each cloud's angle is its azimuth, its distance from
/// the centre is its distance, and its height above the floor is its height (brighter = higher).
/// <para>
/// This is the authoring surface. Dragging a cloud with the mouse on the radar moves that
/// track's placement in real time — azimuth and distance, with a height field for the vertical
/// axis. A cloud can also be grabbed by the tracked hand and moved through that same
/// direct-manipulation path.
/// Clicking a track's chip selects it; clicking empty floor clears the selection. Scroll
/// to zoom, right-drag / middle-drag to pan.
/// </para>
/// </summary>
public sealed partial class MixSpaceView : Control
{
    /// <summary>Draws the tracked hand's skeleton in a small inset at the top right of the radar.</summary>
    private void DrawHandInset(DrawingContext ctx, Avalonia.Media.Color accent)
    {
        var box = new Rect(Bounds.Width - 150 - 10, 10, 150, 112);
        // X is mirrored so the inset reads like a mirror of the user's own hand.
        Point P(AlsaFen.Engine.HandPose e, int m) => new(box.X + (1 - e.X[m]) * box.Width, box.Y + (1 - e.Y[m]) * box.Height);
        ctx.DrawRectangle(Alpha(ColorOf("Nd.Brush.Display"), 0.8), new Pen(Alpha(ColorOf("Nd.Brush.DisplayLine"), 1), 1), box, 4, 4);
        int[][] bones = [[0, 1, 2, 3, 4], [0, 5, 6, 7, 8], [0, 9, 10, 11, 12], [0, 13, 14, 15, 16], [0, 17, 18, 19, 20], [5, 9, 13, 17]];
        var bone = new Pen(Alpha(ColorOf("Nd.Brush.DisplayScale"), 0.9), 1.5);
        for (int h = 0; h < _hand.Hands.Count; h++)
        {
            var e = _hand.Hands[h];
            // A bone is drawn only when both of its joints have confidence of at least 0.2.
            foreach (int[] b in bones) for (int k = 1; k < b.Length; k++)
                    if (e.Confidence[b[k - 1]] >= 0.2 && e.Confidence[b[k]] >= 0.2) ctx.DrawLine(bone, P(e, b[k - 1]), P(e, b[k]));
            // The spread line is the instrument: faint normally, full accent while pinching.
            if (h == 0) ctx.DrawLine(new Pen(_hand.Pinching ? new SolidColorBrush(accent) : Alpha(accent, LogOrigin), 2),
                    P(e, 4), P(e, 8));
        }
        Text(ctx, _hand.Pinching ? "pinch" : "hand", new Point(box.X + 6, box.Bottom - 9 - 6), Brush("Nd.Brush.DisplayScale"), 9);
    }

    /// <summary>The absolute screen point a hand's landmark state is at.</summary>
    private Point HandPoint(AlsaFen.Core.HandGestureState s) => new(s.X * Bounds.Width, s.Y * Bounds.Height);

    /// <summary>
    /// Hand control: a pinch grabs the spot under (or near) the tracked hand, the hand then swings it
    /// around and sets the track's placement (or its width with two hands), through the same commands
    /// the mouse uses. A double tap resets the spot of the cloud under the hand, or failing that the
    /// selected track's spot.
    /// </summary>
    public void ApplyHands(AlsaFen.Core.HandGestureState s)
    {
        _hand = s;
        var at = HandPoint(s);
        foreach (var e in s.Events) switch (e)
            {
                case AlsaFen.Core.HandGestureEvent.PinchStart:
                    if (GrabTarget(at, PinchReach) is { } hit) Grab(hit, at);
                    else _pinchSince = s.Seconds;
                    break;
                case AlsaFen.Core.HandGestureEvent.SpreadStart when _handDrag is { } d:
                    // Rebasing From and Start on a spread change keeps the placement from jumping
                    // when the move switches between width and position.
                    _handDrag = d with { SpreadStart = s.Spread, From = _vm.Session.MixSpacePlacementOf(d.Id), Start = at };
                    break;
                // The second hand let go: the width stays where it was set.
                case AlsaFen.Core.HandGestureEvent.SpreadEnd when _handDrag is { } d:
                    _handDrag = d with { SpreadStart = 0, From = _vm.Session.MixSpacePlacementOf(d.Id), Start = at };
                    break;
                case AlsaFen.Core.HandGestureEvent.PinchEnd:
                    EndHandDrag();
                    break;
                case AlsaFen.Core.HandGestureEvent.Fist when HitCloud(at) is var d &&
                    (d?.Item.Placed == true || _vm.Session.SelectedTrackId is { } t && _items.Any(i => i.Id == t && i.Placed)):
                    {
                        // The cloud under the hand is preferred; otherwise the selected track,
                        // which the guard above has shown to be placed.
                        var id = d?.Item.Placed == true ? d.Value.Item.Id : _vm.Session.SelectedTrackId!.Value;
                        if (_items.FirstOrDefault(i => i.Id == id) is { Placed: true })
                            Run("mixspace.reset", new System.Text.Json.Nodes.JsonObject { ["trackId"] = id });
                        break;
                    }
            }
        // The spot releases whenever the hand does.
        if (!s.Present || !s.Pinching) { EndHandDrag(); _pinchSince = double.NaN; }
        // A pinch begun on empty floor grabs a spot the hand reaches directly within half a second;
        // after that it stops waiting.
        if (_handDrag is null && s.Pinching && !double.IsNaN(_pinchSince) && s.Seconds - _pinchSince > 0.5)
        { _pinchSince = double.NaN; }
        else if (_handDrag is null && s.Pinching && !double.IsNaN(_pinchSince)
            && GrabTarget(at, 0) is { } nearHit) Grab(nearHit, at);
        _handHover = s.Present && _handDrag is null ? GrabTarget(at, PinchReach)?.Item.Id : _handDrag?.Id;
        if (_handDrag is { } drag)
        {
            var args = new System.Text.Json.Nodes.JsonObject { ["trackId"] = drag.Id };
            // Width scales by the ratio of current to starting hand spread, applied to the width
            // held at grab or spread start, then clamped to 0..2. Example: width 1.0, spread 0.30
            // at start, 0.45 now gives 1.5. The 0.001 floor keeps a zero SpreadStart (one hand)
            // from dividing.
            if (s.TwoHands && drag.SpreadStart > 0.001) args["width"] = Math.Round(Math.Clamp(
                    drag.From.Width * s.Spread / drag.SpreadStart, 0, 2), 2);
            else if (_handGesture != null || Math.Abs(at.X - drag.Start.X) + Math.Abs(at.Y - drag.Start.Y) >= 4)
            {
                // The same relative drag as a mouse drag: screen space around the point grabbed
                // (not the sound's absolute position), so the spot doesn't jump to the hand.
                var view = Fit();
                var o = Screen(view, World(view, drag.From.Azimuth, drag.From.Distance, drag.From.Height));
                // Distance changes exponentially with vertical hand travel from the grab point:
                // every 110 pixels up multiplies it by e, and down divides it, so 110 px up from
                // 2.0 gives about 5.4. The result stays within 0.5..40.
                double dist = Math.Clamp(drag.From.Distance * Math.Exp(-(at.Y - drag.Start.Y) / 110), 0.5, 40);
                args["azimuth"] = Math.Round(AzimuthAt(view, o.X + at.X - drag.Start.X), 1);
                args["distance"] = Math.Round(AlsaFen.Core.Model.MixSpaceLayout.SnapDistance(dist), 3);
            }
            // trackId is always present, so a count above one means there is something to set.
            if (args.Count > 1)
            {
                // Record as one undo step, as a mouse drag does; it writes automation when
                // transport is recording the motion or the placement is already automated.
                _handGesture ??= _vm.BeginGesture(RecordMotion && _vm.Session.GetTransportState().Recording ||
                        _vm.Session.MixSpacePlaceAutomated(drag.Id)
                    ? "Automate Mix Space Place" : "Set Mix Space Position");
                MovePlace(drag.Id, args, drag.From);
                SetMagnet(drag.Id, null, !args.ContainsKey("width"));
            }
        }
        InvalidateVisual();
    }

    /// <summary>The cloud a grab at <paramref name="at"/> selects: the one under that point, or
    /// failing that the nearest within <paramref name="reach"/>.</summary>
    private Cloud? GrabTarget(Point at, double reach)
    {
        if (HitCloud(at) is { } hit) return hit;
        // A zero or negative reach means only a direct hit counts; the late pinch retry depends on
        // this.
        if (reach <= 0) return null;
        Cloud? best = null;
        double bestD = double.MaxValue;
        foreach (var c in Clouds(Fit()))
        {
            double dx = at.X - c.Centre.X, dy = at.Y - c.Centre.Y;
            // The ellipse axes follow the cloud's drawn size but never go below 6 px, so a tiny
            // cloud can still be reached.
            double qx = Math.Max(6, c.HalfWidth * 1.05), qy = Math.Max(6, c.Size * 0.95);
            double k = Math.Sqrt(dx * dx / (qx * qx) + dy * dy / (qy * qy));
            // The distance to a cloud's ellipse edge along the line to its centre is 0 inside it
            // and grows outside, so a large cloud is not favoured just because its centre is far.
            // Example: k = 2 at 40 px from the centre gives 20 px.
            double d = k <= 1 ? 0 : Math.Sqrt(dx * dx + dy * dy) * (1 - 1 / k);
            if (d <= reach && d < bestD) { best = c; bestD = d; }
        }
        return best;
    }

    private void Grab(Cloud hit, Point at)
    {
        if (_vm.Session.SelectedTrackId != hit.Item.Id) _vm.Session.SelectTrack(hit.Item.Id);
        _handDrag = new HandDrag(hit.Item.Id, at, hit.Item.Place, 0);
        _pinchSince = double.NaN;
    }

    private void EndHandDrag()
    {
        // The magnet applies only when a gesture was opened, so a grab that never moved changes
        // nothing.
        if (_handDrag != null && _handGesture != null) ApplyMagnet();
        _magnet = null;
        // Hand motion may have been recorded; closing its envelope while stationary leaves
        // the held spot exactly where it stopped.
        if (_handDrag != null) EndRecording();
        _handDrag = null;
        // The field is cleared before Dispose so that re-entry from Edited or Dispose finds no
        // open gesture.
        var g = _handGesture;
        _handGesture = null;
        g?.Dispose();
        if (g is not null) Edited?.Invoke();
    }
}
