/*
 * Handles pointer release, capture loss, wheel and key input for the mix space view, and builds
 * its tooltip text. Every edit goes through the view model's Execute, mostly via Run, which
 * refreshes the view and raises Edited unless a drag or hand gesture is open. Undo grouping
 * depends on gesture handles that are opened and disposed in step with input: _gesture for drags,
 * _keyGesture for arrow-key runs, and a local gesture for group edits. Tooltips first test masking
 * overlaps, then the cloud under the pointer.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

public sealed partial class MixSpaceView : Control
{

    private static readonly Rect ListenerArea = new(296, 592, 820, 176);
    private static readonly double LogSpan = Math.Log(114.28571428571429);
    /// <summary>
    /// LogSpan is the log of the upper constant, and LogStart is the log of the lower constant
    /// divided by it, so the upper constant would land at 1 on the same scale.
    /// </summary>
    private static readonly double LogStart = Math.Log(1.4285714285714286) / LogSpan;
    /// <summary>
    /// Started once when the type loads and shared by every instance.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// The Lazy wrappers load each bitmap on first use, and every view shares it afterwards.
    /// </summary>
    private static readonly Lazy<Bitmap> Room = new(() => Photo("mixspace-room.jpg"));
    private static readonly Lazy<Bitmap> Listener = new(() => Photo("mixspace-listener.jpg"));

    /// <summary>
    /// Three colours, one for each index from 0 to 2.
    /// </summary>
    private static readonly Color[] PlaneColors =
    [
        Color.Parse("#F2A93B"),
        Color.Parse("#4FB3A9"),
        Color.Parse("#7C83E8"),
    ];

    private static readonly Dictionary<AutoMixRole, Color> RoleColors = new()
    {
        [AutoMixRole.Kick] = Color.Parse("#E5534B"),
        [AutoMixRole.Snare] = Color.Parse("#F07E4F"),
        [AutoMixRole.Hats] = Color.Parse("#F2C14E"),
        [AutoMixRole.Percussion] = Color.Parse("#D9A441"),
        [AutoMixRole.Drums] = Color.Parse("#E06C5A"),
        [AutoMixRole.Bass] = Color.Parse("#9B6BE0"),
        [AutoMixRole.Music] = Color.Parse("#4F9BE8"),
        [AutoMixRole.Vocal] = Color.Parse("#E86FB0"),
        [AutoMixRole.Lead] = Color.Parse("#5BBF7A"),
        [AutoMixRole.Pad] = Color.Parse("#4FB3A9"),
        [AutoMixRole.Atmos] = Color.Parse("#7FA8C9"),
        [AutoMixRole.FX] = Color.Parse("#B3B34F"),
        [AutoMixRole.Other] = Color.Parse("#999999"),
    };

    /// <summary>
    /// Four ascending distances, public so code outside this class can read them.
    /// </summary>
    public static readonly double[] GridDistances = [1, 2, 6, 20];

    /// <summary>
    /// An open solo box takes priority, so the release never reaches the drag handling below.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_soloBox is not null)
        {
            EndSoloBox();
            e.Pointer.Capture(null);
            return;
        }
        // What was being listened to by holding is put back whatever the
        // modifiers are now.
        StopHearingMasked();
        // Holding Shift skips the snap. ApplyMagnet must run before EndDrag, because EndDrag
        // clears _drag and disposes the gesture, and the snap should fall inside the same undo
        // step.
        if (_gesture is not null && _drag is not null
            && !e.KeyModifiers.HasFlag(KeyModifiers.Shift)) ApplyMagnet();
        EndDrag();
        e.Pointer.Capture(null);
    }

    /// <summary>
    /// Performs the same cleanup as a release but never applies the magnet, since the gesture was
    /// cut off rather than finished.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        EndSoloBox();
        StopHearingMasked();
        EndDrag();
    }

    /// Write what is still pending and thin what was drawn once the hand lets go.
    private void EndRecording()
    {
        // The pending keyframe is written only while the transport plays, at the current beat. It
        // replaces motion from the last recorded beat, or from the start of the take if nothing
        // has been recorded yet.
        if (_recordPending is { } p && (_recordLast ?? _recordSince) is { } s)
        {
            if (TransportNow() is { Playing: true, Beat: var b })
            {
                Run("mixspace.automatePlace", new JsonObject
                {
                    ["trackId"] = p.Id,
                    ["merge"] = true,
                    ["clearFrom"] = s,
                    ["keyframes"] = new JsonArray(KeyframeJson(p.Args, b)),
                });
            }
        }
        // Math.Max keeps the range from running backwards: with a take started at beat 16 and the
        // transport now at beat 8, the range is 16 to 16.
        if (_recordSince is { } f && _recording is { } id)
            Run("mixspace.thinMotion", new JsonObject
            {
                ["trackId"] = id,
                ["from"] = f,
                ["to"] = Math.Max(f, TransportNow().Beat),
            });
        // All four are reset so the next take starts with no leftover state.
        _recordSince = null;
        _recordLast = null;
        _recordPending = null;
        _recording = null;
    }

    private void EndDrag()
    {
        if (_drag is not null)
        {
            // With latch on and the transport rolling, the take goes on after
            // the hand lets go; its gesture stays open until the latch ends.
            if (RecordMotion && LatchMotion && _recording is { } id
                && _lastRecordArgs is { } args && TransportNow().Playing && _gesture is not null)
            {
                // The gesture moves to _latchGesture and _gesture becomes null, so the dispose
                // below does not close it and Edited is not raised yet.
                _latch = (id, args);
                _latchGesture = _gesture;
                _gesture = null;
            }
            else
            {
                EndRecording();
            }
        }
        _drag = null;
        _dragKey = null;
        _magnet = null;
        _groupFrom = null;
        // The gesture is taken and cleared before disposal, and Edited fires only if one was open,
        // so a drag reports once.
        var gesture = _gesture;
        _gesture = null;
        gesture?.Dispose();
        if (gesture is not null) Edited?.Invoke();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // With Ctrl or Meta held, the wheel zooms around the pointer by a factor of 1.15 in either
        // direction, for example from 1 to 1.15. Only the sign of Delta.Y matters.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control)
            || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            e.Handled = true;
            SetZoom(Zoom * (e.Delta.Y > 0 ? 1.15 : 1 / 1.15), e.GetPosition(this));
            return;
        }
        // The pointer is unzoomed before the hit test so it matches the cloud layout.
        if (HitCloud(Unzoom(e.GetPosition(this))) is not { } c) return;
        e.Handled = true;
        // The chosen few take it together when the wheel is on one of them,
        // and this is one undo, not one for each.
        var width = Math.Sign(e.Delta.Y) * 0.1;
        List<Item> selected = _group.Contains(c.Item.Id) && _group.Count > 1
            ? [.. _items.Where(i => _group.Contains(i.Id))]
            : [c.Item];
        // A single track's edit is already its own undo step, so a gesture is opened only for
        // several tracks; using a null value is allowed.
        using var _ = selected.Count > 1 ? _vm.BeginGesture("Set Mix Space Position") : null;
        foreach (var i in selected)
        {
            Run("mixspace.setPosition", new JsonObject
            {
                ["trackId"] = i.Id,
                ["width"] = Math.Round(Math.Clamp(i.Place.Width + width, 0, 2), 2),
            });
        }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.Key is Key.Left or Key.Up or Key.Right or Key.Down && _keyGesture is { } g)
        {
            // A run of arrow presses is one undo; letting go of the key closes it.
            _keyGesture = null;
            g.Dispose();
            Edited?.Invoke();
        }
        // Letting go of P ends the hearing, whatever modifiers are down now.
        if (e.Key == Key.P && _previousHeld is { } held)
        {
            _previousHeld = null;
            Run("mixspace.hearPrevious", new JsonObject
            {
                ["trackId"] = held, ["on"] = false,
            });
            e.Handled = true;
        }
    }

    /// <summary>
    /// The branches are tested in order, and each one that handles the key returns.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape is consumed only when there is a group to clear; otherwise it falls through.
        if (e.Key == Key.Escape && _group.Count > 0)
        {
            _group.Clear();
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        // The modifier must be exactly Control or Meta, so Ctrl+Shift+A is not matched.
        if (e.Key is Key.A or Key.I
            && e.KeyModifiers is KeyModifiers.Control or KeyModifiers.Meta)
        {
            if (e.Key == Key.A) SelectAllGroup();
            else InvertGroup();
            GroupChanged?.Invoke();
            e.Handled = true;
            return;
        }
        // This runs only for plain P, when nothing is already held and the selected track is in
        // the view. The track is remembered only if the reply says hearing really started, and key
        // up uses that to turn it off.
        if (e.Key == Key.P && e.KeyModifiers == KeyModifiers.None && _previousHeld is null
            && _vm.Session.SelectedTrackId is { } before && _items.Any(i => i.Id == before))
        {
            e.Handled = true;
            var result = _vm.Execute("mixspace.hearPrevious", new JsonObject
            {
                ["trackId"] = before, ["on"] = true,
            });
            if (result?["hearing"] is JsonValue hearing && (bool)hearing)
                _previousHeld = before;
            return;
        }
        if (e.Key is Key.D1 or Key.D2 or Key.D3 or Key.L or Key.C or Key.R
            && e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift
            && _vm.Session.SelectedTrackId is { } chosen && _items.Any(i => i.Id == chosen))
        {
            e.Handled = true;
            // With Shift, the whole chosen group goes there when there is one.
            List<ulong> ids = e.KeyModifiers == KeyModifiers.Shift && _group.Count > 0
                ? _group.ToList()
                : [chosen];
            using (_vm.BeginGesture("Set Mix Space Position"))
            {
                // Pinned tracks are skipped. A track that FindTrack cannot find is not treated as
                // pinned.
                foreach (var id in ids.Where(t => _vm.Session.Project.FindTrack(t)?.SpacePinned != true))
                {
                    var args = new JsonObject { ["trackId"] = id };
                    switch (e.Key)
                    {
                        case Key.D1:
                            args["distance"] = MixSpaceLayout.Planes[0];
                            break;
                        case Key.D2:
                            args["distance"] = MixSpaceLayout.Planes[1];
                            break;
                        case Key.D3:
                            args["distance"] = MixSpaceLayout.Planes[2];
                            break;
                        case Key.L:
                            args["azimuth"] = -45.0;
                            break;
                        case Key.C:
                            args["azimuth"] = 0.0;
                            break;
                        default:
                            args["azimuth"] = 45.0;
                            break;
                    }
                    Run("mixspace.setPosition", args);
                }
            }
            Edited?.Invoke();
            Refresh();
            return;
        }
        // Left and Right move azimuth by 1°, or 10° with Shift, within ±90. Up and Down scale
        // distance by 2^±0.125, or 2^±0.5 with Shift, kept within 0.5 to 40 m and rounded to three
        // decimals. For example, 4 m with Shift+Up becomes 5.657 m.
        if (e.Key is Key.Left or Key.Up or Key.Right or Key.Down
            && _vm.Session.SelectedTrackId is { } moved && _items.Any(i => i.Id == moved))
        {
            e.Handled = true;
            var coarse = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            var place = _vm.Session.MixSpacePlacementOf(moved);
            var args = new JsonObject { ["trackId"] = moved };
            if (e.Key is Key.Left or Key.Right)
                args["azimuth"] = Math.Clamp(
                    place.Azimuth + (e.Key == Key.Right ? 1 : -1) * (coarse ? 10 : 1), -90.0, 90.0);
            else
                args["distance"] = Math.Round(Math.Clamp(
                    place.Distance * Math.Pow(2, (e.Key == Key.Up ? 1 : -1) * (coarse ? 0.5 : 0.125)),
                    0.5, 40.0), 3);
            // A held arrow repeats; the whole run is one gesture, closed on key up.
            _keyGesture ??= _vm.BeginGesture("Set Mix Space Position");
            // Execute is called directly rather than Run, so Edited waits until key up closes the
            // run.
            _vm.Execute("mixspace.setPosition", args);
            Refresh();
            return;
        }
        // Removes the selected keyframe by rewriting the track's keyframes without any at that
        // beat.
        if (e.Key is Key.Back or Key.Delete && _selectedKey is { } beat
            && _vm.Session.SelectedTrackId is { } track)
        {
            e.Handled = true;
            _selectedKey = null;
            RewriteKeys(track, _vm.Session.MixSpaceKeyframes(track).Where(k => k.Beat != beat));
        }
    }

    /// <summary>
    /// Every edit routed through here redraws at once.
    /// </summary>
    private void Run(string id, JsonObject args)
    {
        _vm.Execute(id, args);
        Refresh();
        // Inside a drag the gesture reports the edit once, when it closes.
        if (_gesture is null && _handGesture is null) Edited?.Invoke();
    }

    /// <summary>
    /// Returns null if either track has no cloud. The ellipse sits midway between the two clouds,
    /// at the average row of the shared band. With centres at 100 and 200 and half widths 30 and
    /// 50, RadiusX is 50 + 18 = 68, and RadiusY is 0.3 of the smaller size.
    /// </summary>
    private static (Point Centre, double RadiusX, double RadiusY)? OverlapShape(
        MixSpaceOverlap o, List<Cloud> clouds)
    {
        var a = clouds.FirstOrDefault(c => c.Item.Id == o.A);
        var b = clouds.FirstOrDefault(c => c.Item.Id == o.B);
        if (a.Item is null || b.Item is null) return null;
        return (new Point((a.Centre.X + b.Centre.X) / 2, (BandRow(a, o.Band) + BandRow(b, o.Band)) / 2),
            Math.Abs(a.Centre.X - b.Centre.X) / 2 + Math.Min(a.HalfWidth, b.HalfWidth) * 0.6,
            Math.Min(a.Size, b.Size) * 0.3);
    }

    /// <summary>
    /// Recomputes the fit and the clouds on every call.
    /// </summary>
    internal Point? OverlapCentre(MixSpaceOverlap o) => OverlapShape(o, Clouds(Fit()))?.Centre;

    internal string? TipAt(Point position)
    {
        var clouds = Clouds(Fit());
        if (ShowMasking)
        {
            foreach (var overlap in _overlaps)
            {
                if (OverlapShape(overlap, clouds) is not { } shape) continue;
                // Radii are floored at 4 so that very thin overlaps can still be hovered.
                var dx = (position.X - shape.Centre.X) / Math.Max(shape.RadiusX, 4);
                var dy = (position.Y - shape.Centre.Y) / Math.Max(shape.RadiusY, 4);
                if (dx * dx + dy * dy <= 1) return OverlapText(overlap);
            }
        }
        if (HitCloud(position) is not { } cloud) return null;
        var text = PlaceText(cloud.Item.Name, cloud.Item.Place, cloud.Item.Placed);
        // A negative heard correlation adds a warning that the track fades in mono.
        return _vm.Session.MixSpaceCorrelationHeard(cloud.Item.Id) is { } correlation && correlation < 0
            ? text + " · out of phase (correlation "
                + correlation.ToString("0.00", CultureInfo.InvariantCulture) + "): it fades away in mono"
            : text;
    }

    public static string OverlapText(MixSpaceOverlap o) =>
        $"Masking: {o.NameA} and {o.NameB} share a place and the {MixSpaceLayout.BandNames[o.Band]} band ({MixSpaceLayout.BandRanges[o.Band]}). Move one of them or give them different bands.";

    public static string PlaceText(string name, MixSpacePlacement p, bool placed)
    {
        var inv = CultureInfo.InvariantCulture;
        // An azimuth within half a degree reads as centre. Otherwise it is shown rounded with its
        // sign, so 30 gives "30° right".
        var side = Math.Abs(p.Azimuth) < 0.5
            ? "centre"
            : p.Azimuth.ToString("0", inv) + "°" + (p.Azimuth < 0 ? " left" : " right");
        var plane = MixSpaceLayout.PlaneNames[MixSpaceLayout.PlaneOf(p.Distance)];
        // Level and air loss use the straight-line distance, so 3 m away and 4 m up counts as 5 m.
        var text = $"{name} · {side} · {p.Distance.ToString("0.0", inv)} m ({plane}) · height {p.Height.ToString("+0.0;-0.0;0.0", inv)} m · width {(p.Width * 100).ToString("0", inv)} %"
            + $" · level {MixSpaceLayout.DirectGainDb(Math.Sqrt(p.Distance * p.Distance + p.Height * p.Height)).ToString("+0.0;-0.0;0.0", inv)} dB";
        var air = MixSpaceLayout.AirLossDb(
            Math.Sqrt(p.Distance * p.Distance + p.Height * p.Height), 8000.0, 1.0, 48000.0);
        // Air loss is mentioned only when it reaches at least 0.1 dB.
        text += air <= -0.1 ? " · air " + air.ToString("0.0", inv) + " dB at 8 kHz" : "";
        return placed ? text : text + " · not placed yet: drag it to place";
    }

    private void UpdateTip(Point position)
    {
        var hover = HitCloud(position)?.Item.Id;
        // A change of hovered cloud forces a redraw only in the hover label mode.
        if (hover != _hoverId)
        {
            _hoverId = hover;
            if (Labels == "hover") InvalidateVisual();
        }
        var tip = TipAt(position);
        // The tooltip is reset only when its text changes, and it is open exactly when there is
        // text.
        if (tip == _tip) return;
        _tip = tip;
        ToolTip.SetTip(this, tip);
        ToolTip.SetIsOpen(this, tip is not null);
    }
}
