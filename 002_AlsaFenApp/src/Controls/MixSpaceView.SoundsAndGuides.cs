/*
 * Draws and edits the mix space stage: it decides which sounds pass the current filter, sends
 * motion-path edits to the session as named JSON commands through Run, snaps a dragged sound onto
 * other sounds and marks the snap, and renders the grid, distance planes, motion paths, animated
 * sound clouds and hand cursor. SnapToGuides writes _guide, and DrawGuides reads it only while
 * _drag is set. DrawMotion fills _keyDots over two calls: the behind call empties the list and
 * draws the path, and the front call adds one dot per key. KeyAt hit-tests against the dots from
 * the last draw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AlsaFen.App.Themes;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using System.Globalization;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Controls;

/// <summary>The Mix space as a stage: listener at the centre, every sound a
/// cloud placed by azimuth, distance and height.</summary>
public sealed partial class MixSpaceView : Control
{
    /// <summary>
    /// The last snap markers from SnapToGuides; a null part means no snap on that axis.
    /// </summary>
    internal (double? Azimuth, double? Distance) Guide => _guide;

    /// <summary>Grid overlay: azimuth rays every 15° and distance lines.</summary>
    public bool ShowGrid { get; set; }

    /// <summary>The active filter: "role:…" or "plane:…"; null shows every sound.</summary>
    public string Filter { get; set; }

    /// <summary>
    /// Hidden ids always fail. A "role:" filter compares the session's role id for the track, and a
    /// "plane:" filter compares the plane of the placement's distance. Any other value, null
    /// included, lets the sound pass.
    /// </summary>
    private bool Passes(ulong trackId, MixSpacePlacement place)
    {
        if (HiddenIds.Contains(trackId)) return false;
        switch (Filter)
        {
            // f[5..] is the text after "role:"; a track with no role fails.
            case var f when f?.StartsWith("role:", StringComparison.Ordinal) == true:
                return _vm.Session.MixSpaceRole(trackId) is { } rr
                       && AutoMixRoles.Id(rr) == f[5..];
            case var f when f?.StartsWith("plane:", StringComparison.Ordinal) == true:
                // "plane:2" keeps sounds whose distance lies in plane 2, while a suffix that does
                // not parse as an int keeps every sound.
                return !int.TryParse(f[6..], out var p) || MixSpaceLayout.PlaneOf(place.Distance) == p;
            default:
                return true;
        }
    }

    /// <summary>
    /// Screen positions of the keyframe dots from the front DrawMotion pass, paired with their
    /// beats.
    /// </summary>
    internal IReadOnlyList<(double Beat, Point P)> KeyDots => _keyDots;

    /// <summary>The placement key under <paramref name="p"/> (±7 px), from the
    /// last draw's dots.</summary>
    private double? KeyAt(Point p) => _keyDots
        .Where(d => Math.Abs(d.P.X - p.X) <= 7 && Math.Abs(d.P.Y - p.Y) <= 7)
        .Select(d => (double?)d.Beat).FirstOrDefault();

    /// <summary>Replace the whole motion path; empty clears.</summary>
    private void RewriteKeys(ulong trackId, IEnumerable<MixSpaceKeyframe> keys)
    {
        // Materialised once, because the list is both counted and serialised.
        var k = keys.ToList();
        if (k.Count == 0)
        {
            // An empty path is sent as a clear command, not as automatePlace with an empty array.
            Run("mixspace.clearMotion", new JsonObject { ["trackId"] = trackId });
            return;
        }
        Run("mixspace.automatePlace", new JsonObject
        {
            ["trackId"] = trackId,
            ["keyframes"] = new JsonArray(k.Select(key => (JsonNode)new JsonObject
            {
                // Azimuth, distance and height are nullable on the keyframe, and a missing value
                // is written as JSON null.
                ["beat"] = key.Beat, ["azimuth"] = key.Azimuth,
                ["distance"] = key.Distance, ["height"] = key.Height, ["width"] = key.Width,
            }).ToArray()),
        });
    }

    /// <summary>Snaps a dragged sound's azimuth (±2°) and distance (±5 %) onto
    /// the nearest other placed sound and records the guides to draw.</summary>
    private void SnapToGuides(JsonObject args, ulong dragged)
    {
        // Cleared first so that stale markers never remain. It returns early with args unchanged
        // when guides are off or azimuth or distance is missing.
        _guide = (null, null);
        if (!Guides || args["azimuth"] is not JsonValue azimuthNode
                    || args["distance"] is not JsonValue distanceNode) return;
        var azimuth = (double)azimuthNode;
        var distance = (double)distanceNode;
        // Candidates leave out the dragged sound, the rest of the moved group, and unplaced or
        // faded sounds.
        var others = _items
            .Where(i => i.Placed && i.Id != dragged && !_group.Contains(i.Id) && !i.Faded)
            .Select(i => i.Place).ToList();
        // A fixed ±2° window, closest wins: dragging at 31° with others at 30° and 32.5° snaps to
        // 30°.
        var byAzimuth = others.Where(o => Math.Abs(o.Azimuth - azimuth) <= 2)
            .MinBy(o => Math.Abs(o.Azimuth - azimuth));
        if (byAzimuth is not null)
        {
            args["azimuth"] = byAzimuth.Azimuth;
            _guide.Azimuth = byAzimuth.Azimuth;
        }
        // A relative window: with a share of 0.05, a drag at 2.0 m snaps to 2.08 m (ratio 1.04)
        // but not to 2.2 m. At a distance of 0 every ratio is infinite or NaN, so nothing snaps.
        var byDistance = others.Where(o => Math.Abs(o.Distance / distance - 1) <= GuideShare)
            .MinBy(o => Math.Abs(o.Distance / distance - 1));
        if (byDistance is not null)
        {
            args["distance"] = byDistance.Distance;
            _guide.Distance = byDistance.Distance;
        }
    }

    /// <summary>
    /// The behind call has to come before the front call, because the behind call empties _keyDots
    /// and the front call fills it.
    /// </summary>
    private void DrawMotion(DrawingContext ctx, View view, ulong trackId, bool behind)
    {
        var session = _vm.Session;
        // Nothing is queried from a disposed session.
        if (session.IsDisposed) return;
        var keys = session.MixSpaceKeyframes(trackId);
        // Emptied before the no-keys return, so a track without keys leaves no old dots for KeyAt.
        if (behind) _keyDots = [];
        if (keys.Count == 0 || _items.Find(i => i.Id == trackId) is not { } item) return;
        if (behind)
        {
            var from = keys[0].Beat;
            var to = keys[^1].Beat;
            // Two samples per beat, clamped to 1–240: keys at beats 0 and 16 give 32 segments. A
            // single key gives one zero-length segment.
            var steps = Math.Clamp((int)((to - from) * 2), 1, 240);
            var path = new StreamGeometry();
            using (var g = path.Open())
            {
                for (var i = 0; i <= steps; i++)
                {
                    // The path comes from the session's interpolated placement, not from straight
                    // lines between the keys.
                    var p = session.MixSpacePlacementAt(trackId, from + (to - from) * i / (double)steps);
                    var pt = Screen(view, Position(p.Azimuth, p.Distance, p.Height));
                    if (i == 0) g.BeginFigure(pt, false);
                    else g.LineTo(pt, true);
                }
                g.EndFigure(false);
            }
            ctx.DrawGeometry(null, new Pen(Alpha(item.Color, 0.75), 2, new DashStyle([4, 3], 0)),
                path);
            return;
        }
        // The time-signature numerator gives beats per bar, and at least 1 keeps the bar maths
        // from dividing by zero.
        var beatsPerBar = Math.Max(1, session.GetTransportState().Numerator);
        foreach (var key in keys)
        {
            // Missing fields put the dot at azimuth 0, distance 1.5 and height 0.
            var p = Screen(view, Position(key.Azimuth ?? 0, key.Distance ?? 1.5,
                        key.Height ?? 0));
            _keyDots.Add((key.Beat, p));
            // Exact beat equality marks the dragged or selected key, which gets a larger dot and a
            // thicker outline.
            var held = _dragKey == key.Beat || _selectedKey == key.Beat;
            ctx.DrawEllipse(new SolidColorBrush(item.Color, 1),
                new Pen(Brushes.White, held ? 2.5 : 1.5), p, held ? 6 : 5, held ? 6 : 5);
            // A 1-based bar.beat label: with 4 beats per bar, beat 5.5 gives bar 2, beat 2.5,
            // shown as "2.2.5".
            var bar = (int)Math.Floor(key.Beat / beatsPerBar) + 1;
            var beat = key.Beat - (bar - 1) * beatsPerBar + 1;
            Text(ctx, string.Create(CultureInfo.InvariantCulture, $"{bar}.{beat:0.##}"),
                new Point(p.X + 7, p.Y - 12.6), Brushes.White, 9, false, false);
        }
    }

    /// <summary>
    /// Rays run from a depth of 0.75 m to 40 m, with ±90° mapped to the stage half-width scaled by
    /// depth over Focal.
    /// </summary>
    private void DrawGrid(DrawingContext ctx, View view, Color dark)
    {
        var pen = new Pen(Alpha(ColorOf("Nd.Brush.DisplayScale"), LogOrigin), 1);
        var min = Depth(0.75);
        var max = Depth(40);
        for (var a = -90; a <= 90; a += 15)
        {
            Point At(double z) =>
                Screen(view, (a / 90.0 * view.HalfStage * z / Focal, 0, z));
            var p1 = At(min);
            var p2 = At(max);
            ctx.DrawLine(pen, p1, p2);
            // Only every 30° is labelled, signed and with a true minus sign, as in "+30°" and
            // "−60°".
            if (a % 30 == 0)
                Text(ctx, a == 0 ? "0°" : $"{a:+0;−0}°", new Point(p1.X, p1.Y + 4),
                    Brush("Nd.Brush.DisplayTitle"), 9, false, true);
        }
        // A horizontal line at the depth of each grid distance, labelled in metres at its left
        // end.
        foreach (var d in GridDistances)
        {
            var z = Depth(d);
            var half = view.HalfStage * z / Focal;
            var p1 = Screen(view, (-half, 0, z));
            var p2 = Screen(view, (half, 0, z));
            ctx.DrawLine(pen, p1, p2);
            Text(ctx, $"{d:0.#} m", new Point(p1.X - 18, p1.Y - 6.3), Brush("Nd.Brush.DisplayTitle"), 9,
                false, false);
        }
    }

    /// <summary>The drag's snap markers: accent gridlines at the azimuth and
    /// distance the dragged sound snapped onto.</summary>
    private void DrawGuides(DrawingContext ctx, View view)
    {
        // Nothing is drawn outside a drag or when neither axis snapped.
        if (_drag is null || _guide is (null, null)) return;
        var pen = new Pen(Brush("Nd.Brush.Accent"), 1.2,
            dashStyle: new DashStyle([4, 3], 0));
        // az is set just before At is called, in the azimuth branch.
        double az;
        Point At(double z) => Screen(view, (az / 90.0 * view.HalfStage * z / Focal, 0, z));
        // The distance arc is made of 36 chords of 5° each, from −90° to +90°. The azimuth ray
        // runs from the centre out to 40 m.
        if (TopView) // top view: azimuth is the angle alone, distance the circle
        {
            if (_guide.Azimuth is { } g1)
                ctx.DrawLine(pen, TopCentre, TopPoint(g1, 40));
            if (_guide.Distance is { } g2)
                for (var a = -90; a < 90; a += 5) // 5° segments
                    ctx.DrawLine(pen, TopPoint(a, g2), TopPoint(a + 5, g2));
            return;
        }
        // In the stage view, an azimuth guide is a ray like the grid's, and a distance guide is a
        // horizontal line at that depth.
        if (_guide.Azimuth is { } azv)
        {
            az = azv;
            ctx.DrawLine(pen, At(Depth(0.75)), At(Depth(40)));
        }
        if (_guide.Distance is { } dv)
        {
            var z = Depth(dv);
            var half = view.HalfStage * z / Focal;
            ctx.DrawLine(pen, Screen(view, (-half, 0, z)),
                Screen(view, (half, 0, z)));
        }
    }

    /// <summary>The distance planes: a dashed line at each plane's depth with
    /// its name and distance in a label box at the line's right end.</summary>
    private void DrawPlanes(DrawingContext ctx, View view, Color dark)
    {
        var pen = new Pen(Alpha(ColorOf("Nd.Brush.DisplayScale"), 0.75), 1.5,
            dashStyle: new DashStyle([5, 4], 0));
        // Planes and PlaneNames are read with the same index.
        for (var i = 0; i < MixSpaceLayout.Planes.Length; i++)
        {
            var z = Depth(MixSpaceLayout.Planes[i]);
            var half = view.HalfStage * z / Focal;
            var p1 = Screen(view, (-half, 0, z));
            var p2 = Screen(view, (half, 0, z));
            ctx.DrawLine(pen, p1, p2);
            var label = new FormattedText(MixSpaceLayout.PlaneNames[i] + " · " +
                MixSpaceLayout.Planes[i].ToString("0.#", CultureInfo.InvariantCulture) + " m",
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typography.Regular, 9,
                Brush("Nd.Brush.DisplayTitle"));
            // Placed past the line's end, kept inside the control's right edge.
            var at = new Point(Math.Min(p2.X + 6, Bounds.Width - label.Width - 10),
                p2.Y - label.Height / 2);
            // A rounded backing box with 4 px side padding keeps the label readable over the
            // clouds.
            ctx.DrawRectangle(Alpha(dark, 0.75), null,
                new Rect(at.X - 4, at.Y - 1, label.Width + 8, label.Height + 2), 3, 3);
            ctx.DrawText(label, at);
        }
    }

    /// <summary>
    /// Each of three frequency bands is drawn as five swaying wave rows, followed by a spiral of
    /// dots and a few stable specks. Energy scales size, speed and opacity, and unplaced sounds use
    /// a fixed low energy of 0.12 and faded opacity.
    /// </summary>
    private void DrawSound(DrawingContext ctx, Cloud c, bool selected, double time)
    {
        var item = c.Item;
        var energy = item.Placed ? HeightScale + 0.75 * item.Level : 0.12;
        var vis = item.Placed ? 1.0 : 0.45; // unplaced sounds are drawn faded
        var white = Colors.White;
        double[] comp =
        [
            1.1,
            2.3,
            4.6,
        ];
        double[] speed =
        [
            0.5,
            0.9,
            1.6,
        ];
        double[] tint =
        [
            0,
            0.2,
            0.42,
        ];
        for (var band = 0; band < 3; band++)
        {
            // Band levels in dB map from −60…0 to 0…1: −30 dB gives 0.5 and −80 dB clamps to 0. A
            // missing or non-finite band falls back to 0.5.
            var amp = band < item.Bands.Length && double.IsFinite(item.Bands[band])
                ? Math.Clamp((item.Bands[band] + 60) / 60, 0, 1)
                : 0.5;
            var size = c.Size * (0.12 + 0.55 * amp) * (0.55 + 0.45 * energy);
            var center = BandRow(c, band);
            var color = Mix(item.Color, white, tint[band]);
            for (var row = 0; row < 5; row++)
            {
                // The phase is offset per row and band and advances with time at the band's speed,
                // faster with more energy.
                var phase = row * 0.55 + band * 1.3 + time * speed[band] * (0.3 + energy) * Math.PI;
                var sway = 0.6 + 0.4 * Math.Cos(row * 1.3 + time * 0.7);
                var wave = new StreamGeometry();
                using (var g = wave.Open())
                    for (var i = 0; i <= 36; i++)
                    {
                        var x = -1 + 2 * i / 36.0;
                        // This taper falls to zero at x = ±1, so every row pinches shut at the
                        // cloud's left and right edges.
                        var rise = Math.Pow(1 - x * x, 0.8);
                        var pt = new Point(c.Centre.X + x * c.HalfWidth,
                            center + size * rise * sway *
                            Math.Sin(Math.PI * comp[band] * x + phase) + (row - 2) * c.Size * 0.03 *
                            rise);
                        if (i == 0) g.BeginFigure(pt, false);
                        else g.LineTo(pt, true);
                    }
                // The same wave is stroked three times, wide and faint, then narrower, then a 1 px
                // line, to make a glow. Lower rows get less alpha.
                ctx.DrawGeometry(null, new Pen(Alpha(color, 0.06 * vis * (0.5 + energy)), 9),
                    wave);
                ctx.DrawGeometry(null, new Pen(Alpha(color, 0.1 * vis * (0.5 + energy)), 3.5),
                    wave);
                ctx.DrawGeometry(null,
                    new Pen(Alpha(color, (0.3 + 0.55 * energy) * vis * (1 - row * 0.12)),
                        1),
                    wave);
            }
        }
        // A spiral of small dots turning around the cloud's centre.
        var deep = Mix(item.Color, white, 0.3);
        for (var i = 0; i < 28; i++)
        {
            var angle = i * 0.62 + time * (0.4 + 1.2 * energy);
            // The radius grows as (i+1)^0.8 and is stretched 1.5× across and 0.75× down, which
            // makes a flat spiral.
            var reach = c.Size * GuideShare * Math.Pow(i + 1, 0.8);
            var at = new Point(c.Centre.X + Math.Cos(angle) * reach * 1.5,
                c.Centre.Y + Math.Sin(angle) * reach * 0.75);
            ctx.DrawEllipse(Alpha(deep, (0.85 - i * 0.025) * vis * (0.4 + 0.6 * energy)),
                null, at,
                1.6 - i * 0.03, 1.6 - i * 0.03);
        }
        // Wisps: a handful of specks, placed deterministically from the id.
        for (var i = 0; i < 16; i++)
        {
            // The fractional part of a scaled sine gives a repeatable value in [0,1) for each
            // index and id, so a sound's specks stay in place from frame to frame.
            var u = Math.Sin(i * 12.9898 + item.Id * 0.7) * 43758.5453;
            // Floor also handles negatives: −0.3 becomes 0.7.
            u -= Math.Floor(u);
            var v = Math.Sin(i * 78.233 + item.Id * 1.3) * 12345.678;
            v -= Math.Floor(v);

            var at = new Point(
                c.Centre.X + (u - 0.5) * 2.3 * c.HalfWidth,
                c.Centre.Y + (v - 0.5) * 1.6 * c.Size + Math.Sin(time * 1.3 + i) * 3 *
                energy);
            ctx.DrawEllipse(Alpha(Mix(item.Color, white, 0.5), 0.5 * vis * energy), null, at,
                1.1, 1.1);
        }
        // The selection ring takes precedence over the dashed unplaced outline.
        if (selected)
            ctx.DrawEllipse(null,
                new Pen(Brush("Nd.Brush.DisplayTitle"), 1.5), c.Centre, c.HalfWidth * 1.08,
                c.Size * 0.98);
        else if (!item.Placed)
            ctx.DrawEllipse(null,
                new Pen(Brush("Nd.Brush.DisplayScale"), 1, dashStyle: new DashStyle([3, 3], 0)),
                c.Centre,
                c.HalfWidth * 1.05, c.Size * 0.95);
        // && binds tighter than ||: names show for "all", or for "hover" when the sound is hovered
        // or selected.
        if (Labels == "all" || Labels == "hover" && (_hoverId == item.Id || selected))
        {
            Text(ctx, item.Name, new Point(c.Centre.X, c.Centre.Y + c.Size * 0.95 + 2),
                Brush("Nd.Brush.DisplayTitle"), 10, true, true);
            // A listener level at or below −70 dB is shown as "−inf dB"; other levels are signed
            // with one decimal, as in "+3.2 dB".
            if (ShowLevels && _vm.Session.MixSpaceLevelAtListener(item.Id) is { } listenerDb)
                Text(ctx,
                    listenerDb <= -70 ? "−inf dB" : $"{listenerDb:+0.0;−0.0;0.0} dB",
                    new Point(c.Centre.X, c.Centre.Y + c.Size * 0.95 + 4 + 13),
                    Brush("Nd.Brush.DisplayScale"), 9, false, true);
        }
    }

    /// <summary>The hand cursor: a ring around the cloud the hand rests on
    /// (dashed, solid and wider while dragging), a glow at the hand point, a
    /// ring that becomes a solid dot while pinching, and a width label when
    /// two hands are tracked.</summary>
    private void DrawHandCursor(DrawingContext ctx)
    {
        var accent = ColorOf("Nd.Brush.DisplayAccent");
        // The hovered cloud is looked up again from a fresh Fit(), and no ring is drawn if that id
        // is not among the clouds.
        if (_handHover is { } hover && Clouds(Fit()).FirstOrDefault(c => c.Item.Id == hover)
                is { Item: not null } hc)
            ctx.DrawEllipse(null, new Pen(new SolidColorBrush(accent), _handDrag is null ? 1.5 : 2.5,
                    dashStyle: _handDrag is null ? new DashStyle([4, 3], 0) : null),
                hc.Centre, hc.HalfWidth * 1.12, hc.Size * 1.02);
        DrawHandInset(ctx, accent);
        var p = HandPoint(_hand);
        // A glow of radius 26 that fades from alpha 120 at the hand point to 0 at its edge.
        var well = new RadialGradientBrush();
        well.GradientStops.Add(new GradientStop(
            Color.FromArgb(120, accent.R, accent.G, accent.B), 0));
        well.GradientStops.Add(new GradientStop(
            Color.FromArgb(0, accent.R, accent.G, accent.B), 1));
        ctx.DrawEllipse(well, null, p, 26, 26);
        // While pinching, the marker is a filled dot of radius 7; otherwise it is an open ring of
        // radius 12.
        ctx.DrawEllipse(_hand.Pinching ? new SolidColorBrush(accent) : null,
            new Pen(new SolidColorBrush(accent), 2), p, _hand.Pinching ? 7 : 12,
            _hand.Pinching ? 7 : 12);
        if (_hand.TwoHands)
            Text(ctx, "width", new Point(p.X, p.Y + 16), new SolidColorBrush(accent), 9,
                true, true);
    }
}
