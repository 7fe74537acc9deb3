/*
 * Draws the mix-space control and handles its zoom-to-fit, mini-map clicks and drag-box soloing.
 * Render fills the background and draws the scene under the zoom matrix. It then draws the legend
 * and mini-map in screen space. Overlay helpers take a list of clouds and mark pinned tracks,
 * out-of-phase tracks, the solo box, the magnet target, the recording state and keyframe paths.
 * MoveSoloBox, EndSoloBox and DrawSoloBox share _soloBox, _soloed and _boxSelects. A drag either
 * soloes the tracks inside it through a session command, or, when _boxSelects is set, adds them to
 * _group on release.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AlsaFen.Core;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Controls;

public sealed partial class MixSpaceView : Control
{
    /// <summary>
    /// Frames the group when it has more than one id, otherwise every placed item. Points are
    /// projected with the unzoomed Fit view and padded by 60 px on each side. Example: in an
    /// 800×600 control, points spanning x 100..300 and y 200..260 give a 320×180 box, so scale =
    /// min(2.5, 3.33) = 2.5.
    /// </summary>
    internal double FitView()
    {
        HashSet<ulong> ids = _group.Count > 1
            ? _group
            : _items.Where(i => i.Placed).Select(i => i.Id).ToHashSet();
        View view = Fit();
        List<Point> points = _items
            .Where(i => ids.Contains(i.Id))
            .Select(i => PlacePoint(view, i.Place.Azimuth, i.Place.Distance, i.Place.Height))
            .ToList();
        // With nothing to frame, or a control not yet laid out, zoom resets to 1 about the centre.
        if (points.Count == 0 || Bounds.Width < 1 || Bounds.Height < 1)
        {
            ZoomAbout(1, new Point(Bounds.Width / 2, Bounds.Height / 2));
            return Zoom;
        }
        double left = points.Min(p => p.X) - 60;
        double right = points.Max(p => p.X) + 60;
        double top = points.Min(p => p.Y) - 60;
        double bottom = points.Max(p => p.Y) + 60;
        double scale = Math.Min(Bounds.Width / Math.Max(1, right - left),
                                Bounds.Height / Math.Max(1, bottom - top));
        ZoomAbout(scale, new Point((left + right) / 2, (top + bottom) / 2));
        return Zoom;
    }

    /// <summary>
    /// The mini-map sits 10 px from the bottom-right corner. It is at most 140 px wide or a quarter
    /// of the control, with the control's aspect ratio. For 800×600 this is 140×105 at (650, 485).
    /// </summary>
    internal Rect MiniMapRect
    {
        get
        {
            double width = Math.Min(140, Bounds.Width / 4);
            double height = width * Bounds.Height / Math.Max(1, Bounds.Width);
            return new Rect(Bounds.Width - width - 10, Bounds.Height - height - 10, width, height);
        }
    }

    private void DrawMiniMap(DrawingContext ctx)
    {
        // The map shows only when zoomed in on a control at least 200 px wide. MiniMapClick
        // applies the same test, so clicks count only where the map is drawn.
        if (Zoom <= 1 || Bounds.Width < 200) return;
        Rect map = MiniMapRect;
        // This converts unzoomed control coordinates to map pixels. Dots use the Fit view, not the
        // zoom matrix.
        double scale = map.Width / Bounds.Width;
        ctx.FillRectangle(new SolidColorBrush(ColorOf("Nd.Brush.Display"), 0.85), map);
        ctx.DrawRectangle(new Pen(Brush("Nd.Brush.Text"), 1), map.Deflate(0.5));
        View view = Fit();
        foreach (Item item in _items.Where(i => i.Placed))
        {
            Point at = PlacePoint(view, item.Place.Azimuth, item.Place.Distance, item.Place.Height);
            ctx.DrawEllipse(new SolidColorBrush(item.Color), null,
                new Point(map.X + at.X * scale, map.Y + at.Y * scale), 2.5, 2.5);
        }
        // Unzooming the screen corners gives the visible part of the scene, outlined on the map.
        Point topLeft = Unzoom(new Point(0, 0));
        Point bottomRight = Unzoom(new Point(Bounds.Width, Bounds.Height));
        ctx.DrawRectangle(new Pen(Brush("Nd.Brush.Accent"), 1.5),
            new Rect(map.X + topLeft.X * scale, map.Y + topLeft.Y * scale,
                     (bottomRight.X - topLeft.X) * scale, (bottomRight.Y - topLeft.Y) * scale));
    }

    internal bool MiniMapClick(Point screen)
    {
        // Returning false lets the caller handle the click in some other way.
        if (Zoom <= 1 || Bounds.Width < 200 || !MiniMapRect.Contains(screen)) return false;
        Rect map = MiniMapRect;
        double scale = map.Width / Bounds.Width;
        // Maps the clicked pixel back to unzoomed space and re-centres there at the current zoom.
        ZoomAbout(Zoom, new Point((screen.X - map.X) / scale, (screen.Y - map.Y) / scale));
        return true;
    }

    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(Brush("Nd.Brush.Display"), new Rect(Bounds.Size));
        // The transform is popped after RenderScene, so the legend and mini-map stay
        // untransformed. At zoom 1 nothing is pushed.
        using (Zoom != 1 ? ctx.PushTransform(ZoomMatrix) : (DrawingContext.PushedState?)null)
            RenderScene(ctx);
        DrawLegend(ctx);
        DrawMiniMap(ctx);
    }

    public bool ShowEnergy { get; set; }

    /// <summary>
    /// Energy is split into 18 azimuth bins.
    /// </summary>
    internal double[] EnergyNow => EnergyByAzimuth(18);

    private void DrawEnergy(DrawingContext ctx)
    {
        double[] energy = EnergyNow;
        // Nothing is drawn when every bin is zero or below.
        if (energy.All(e => e <= 0)) return;
        Color accent = ColorOf("Nd.Brush.Accent");
        double top = Bounds.Height - 46;
        double height = 40;
        double width = Bounds.Width / energy.Length;
        double max = energy.Max();
        for (int i = 0; i < energy.Length; i++)
        {
            // Bar height (up to 40 px) and opacity (0.25 to 0.85) both scale with the bin's share
            // of the largest bin.
            double bar = max > 0 ? energy[i] / max * height : 0;
            ctx.FillRectangle(Alpha(accent, 0.25 + 0.6 * (max > 0 ? energy[i] / max : 0)),
                new Rect(i * width + 1, top + height - bar, width - 2, bar));
        }
        // With 18 bins this sums indices 7 to 10. Above 0.5 the sum is shown as a percentage.
        double centre = energy.Skip(energy.Length / 2 - 2).Take(4).Sum();
        Text(ctx, centre > 0.5 ? $"Energy: {centre * 100:0} % in the centre" : "Energy by direction",
            new Point(6, top - 14), Brush("Nd.Brush.TextDim"), 9, false, false);
    }

    /// <summary>
    /// A track counts as out of phase when the session reports a negative correlation for it.
    /// </summary>
    private bool OutOfPhase(ulong id) => _vm.Session.MixSpaceCorrelationHeard(id) < 0;

    internal IReadOnlyList<ulong> OutOfPhaseNow => [.. _items.Select(i => i.Id).Where(OutOfPhase)];

    private void DrawPinned(DrawingContext ctx, List<Cloud> clouds)
    {
        IBrush brush = Brush("Nd.Brush.DisplayTitle");
        // A small square goes above each pinned cloud. Tracks the project can't find count as
        // unpinned.
        foreach (Cloud cloud in clouds.Where(c => _vm.Session.Project.FindTrack(c.Item.Id)?.SpacePinned ?? false))
            ctx.FillRectangle(brush, new Rect(cloud.Centre.X - 3, cloud.Centre.Y - cloud.Size - 8, 6, 6), 1);
    }

    private void DrawPhase(DrawingContext ctx, List<Cloud> clouds)
    {
        var pen = new Pen(Brush("Nd.Brush.Error"), 1.5) { DashStyle = new DashStyle([3, 2], 0) };
        // Out-of-phase clouds get a dashed ring 5 px outside their ellipse.
        foreach (Cloud cloud in clouds.Where(c => OutOfPhase(c.Item.Id)))
            ctx.DrawEllipse(null, pen, cloud.Centre, cloud.HalfWidth + 5, cloud.Size + 5);
    }

    internal IReadOnlyList<ulong> SoloedNow => _soloed;

    /// <summary>
    /// Normalises two corners dragged in any direction into a rectangle with positive size.
    /// </summary>
    private static Rect Box(Point a, Point b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>
    /// Keeps the start corner and moves the other to the pointer. It collects unfaded clouds whose
    /// centres lie inside. The ids are sorted so that comparing them with _soloed does not depend
    /// on cloud order.
    /// </summary>
    private void MoveSoloBox(Point now)
    {
        if (_soloBox is not { } box) return;
        _soloBox = (box.Item1, now);
        Rect rect = Box(box.Item1, now);
        ulong[] inside = Clouds(Fit())
            .Where(c => rect.Contains(c.Centre) && !c.Item.Faded)
            .Select(c => c.Item.Id)
            .Order()
            .ToArray();
        // In box-select mode only the highlight changes, and no solo command is sent.
        if (_boxSelects)
        {
            _soloed = inside;
            InvalidateVisual();
            return;
        }
        // The command is sent only when the set changes, so moving within the same set does not
        // repeat it.
        if (!inside.AsSpan().SequenceEqual(_soloed))
        {
            _soloed = inside;
            Run("mixspace.soloArea", new JsonObject
            {
                ["trackIds"] = new JsonArray(inside.Select(id => (JsonNode)id).ToArray())
            });
        }
        InvalidateVisual();
    }

    /// <summary>
    /// On release, box-select adds the ids to _group and leaves select mode. Otherwise an empty
    /// soloArea clears the solo, but only if something was soloed.
    /// </summary>
    private void EndSoloBox()
    {
        if (!_soloBox.HasValue) return;
        _soloBox = null;
        if (_boxSelects)
        {
            foreach (ulong id in _soloed)
                _group.Add(id);
            _boxSelects = false;
            _soloed = [];
            InvalidateVisual();
            return;
        }
        if (_soloed.Length != 0)
            Run("mixspace.soloArea", new JsonObject { ["trackIds"] = new JsonArray() });
        _soloed = [];
        InvalidateVisual();
    }

    private void DrawSoloBox(DrawingContext ctx, List<Cloud> clouds)
    {
        if (_soloBox is not { } box) return;
        Rect rect = Box(box.Item1, box.Item2);
        Color accent = ColorOf("Nd.Brush.Accent");
        ctx.DrawRectangle(Alpha(accent, 0.08),
            new Pen(Alpha(accent, 0.9), 1.2) { DashStyle = new DashStyle([4, 3], 0) }, rect);
        // Clouds currently heard alone are ringed 3 px outside their ellipse.
        foreach (Cloud cloud in clouds.Where(c => _soloed.Contains(c.Item.Id)))
            ctx.DrawEllipse(null, new Pen(Alpha(accent, 0.9), 1.5), cloud.Centre, cloud.HalfWidth + 3, cloud.Size + 3);
        Text(ctx, _soloed.Length == 0 ? "Drag over sounds to hear them alone" : $"Heard alone: {_soloed.Length}",
            new Point(rect.X + 4, rect.Bottom + 2), Brush("Nd.Brush.Text"), 9, false, false);
    }

    /// <summary>
    /// Shows where the magnet spot would put the track. Height comes from the placement at
    /// _magnetBeat when one is set, otherwise from the current place.
    /// </summary>
    private void DrawMagnet(DrawingContext ctx, View view, List<Cloud> clouds)
    {
        if (_magnet is not { } spot) return;
        Cloud cloud = clouds.FirstOrDefault(c => c.Item.Id == _magnetTrack);
        // FirstOrDefault yields a Cloud with no Item when the track has no cloud, and then nothing
        // is drawn.
        if (cloud.Item is null) return;
        MixSpacePlacement place = _magnetBeat is { } beat
            ? _vm.Session.MixSpacePlacementAt(_magnetTrack, beat)
            : cloud.Item.Place;
        Point target = PlacePoint(view, spot.Azimuth, spot.Distance, place.Height);
        // The guide line starts at the keyframe dot for that beat when such a dot exists,
        // otherwise at the cloud centre.
        Point from = _magnetBeat is { } dot && _keyDots.Any(k => k.Item1 == dot)
            ? _keyDots.FirstOrDefault(k => k.Item1 == dot).Item2
            : cloud.Centre;
        Color accent = ColorOf("Nd.Brush.Accent");
        var ring = new Pen(Alpha(accent, 0.9), 2) { DashStyle = new DashStyle([4, 3], 0) };
        ctx.DrawEllipse(Alpha(accent, 0.12), ring, target, cloud.HalfWidth, cloud.Size * 0.6);
        ctx.DrawLine(new Pen(Alpha(accent, 0.5), 1) { DashStyle = new DashStyle([2, 3], 0) }, from, target);
        // A changed distance is labelled in metres. Otherwise the signed azimuth is shown, e.g.
        // "free +30°" or "free 0°".
        string label = Math.Abs(spot.Distance - place.Distance) > 1e-6
            ? $"free {spot.Distance:0.##} m"
            : $"free {spot.Azimuth:+0;-0;0}°";
        Text(ctx, label, new Point(target.X, target.Y + cloud.Size * 0.6 + 4), new SolidColorBrush(accent), 9, true, true);
    }

    private void DrawRecording(DrawingContext ctx, List<Cloud> clouds)
    {
        // The label is solid red while the transport plays and faded when only armed.
        if (!RecordMotion) return;
        bool playing = TransportNow().Item1;
        Color red = ColorOf("Nd.Brush.Error");
        Text(ctx, playing ? "● REC" : "● REC armed", new Point(12, 10),
            playing ? new SolidColorBrush(red) : Alpha(red, 0.55), 10, true, false);
        // Only the track being recorded gets the red ring.
        if (_recording is not { } id) return;
        Cloud cloud = clouds.FirstOrDefault(c => c.Item.Id == id);
        if (cloud.Item is not null)
            ctx.DrawEllipse(null, new Pen(new SolidColorBrush(red), 2.5), cloud.Centre, cloud.HalfWidth * 1.15, cloud.Size * 1.05);
    }

    public bool ShowAllPaths { get; set; }

    /// <summary>
    /// Clearing DrawnPaths first leaves it empty when paths are off or the session is disposed. The
    /// selected item is skipped.
    /// </summary>
    private void DrawAllPaths(DrawingContext ctx, View view, ulong? selected)
    {
        DrawnPaths = [];
        DawSession session = _vm.Session;
        if (!ShowAllPaths || session.IsDisposed) return;
        var drawn = new List<ulong>();
        double now = TransportNow().Item2;
        foreach (Item item in _items.Where(i => i.Id != selected && i.Placed))
        {
            IReadOnlyList<MixSpaceKeyframe> keys = session.MixSpaceKeyframes(item.Id);
            // A path needs at least two keyframes.
            if (keys.Count < 2) continue;
            double first = keys[0].Beat;
            double last = keys[keys.Count - 1].Beat;
            // Samples two points per beat, clamped to 1..160 steps. Keys at beats 4 and 20 give 32
            // steps (33 points). A 0.3-beat span gives 0 steps, which is raised to 1.
            int steps = Math.Clamp((int)((last - first) * 2), 1, 160);
            var path = new StreamGeometry();
            using (StreamGeometryContext g = path.Open())
            {
                for (int s = 0; s <= steps; s++)
                {
                    MixSpacePlacement p = session.MixSpacePlacementAt(item.Id, first + (last - first) * s / steps);
                    Point at = PlacePoint(view, p.Azimuth, p.Distance, p.Height);
                    if (s == 0) g.BeginFigure(at, false);
                    else g.LineTo(at);
                }
                g.EndFigure(false);
            }
            ctx.DrawGeometry(null, new Pen(Alpha(item.Color, 0.35), 1.5) { DashStyle = new DashStyle([3, 3], 0) }, path);
            // Clamping the transport time keeps the dot at the path's nearer end before the first
            // or after the last keyframe.
            MixSpacePlacement here = session.MixSpacePlacementAt(item.Id, Math.Clamp(now, first, last));
            ctx.DrawEllipse(new SolidColorBrush(item.Color), null, PlacePoint(view, here.Azimuth, here.Distance, here.Height), 3, 3);
            drawn.Add(item.Id);
        }
        // Records which items got a path this frame.
        DrawnPaths = drawn;
    }
}
