/*
 * Draws each track as a cloud placed by azimuth, distance and height, either projected onto a
 * stage photograph or on a top-down fan of arcs around the listener. Fit derives the photo scale
 * and offsets from the control's bounds. World turns a placement into stage coordinates, and
 * Screen projects them through the photograph's focal length, centre line and horizon. Clouds
 * builds the drawable list far to near, which drawing and HitCloud share. Zoom and _zoomOffset map
 * between control and zoomed coordinates through Unzoom and Rezoom. While a latch is held,
 * TickLatch keeps re-applying the latched arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.Themes;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>The Stage dimension: one upright stage seen from the audience,
/// drawn into a photograph of it. The photograph's focal length is the whole
/// of the projection. Top-down, the same tracks sit on arcs, one per plane.</summary>
public sealed partial class MixSpaceView : Control
{
    /// <summary>
    /// Size of the stage photograph in its own pixels; Fit scales the control to cover this
    /// rectangle.
    /// </summary>
    private const double PhotoWidth = 1408, PhotoHeight = 768;
    // Photograph pixels: the focal length, the centre line of the stage and the horizon.
    private const double Focal = 572;
    private const double CentreX = 705, Horizon = 289;
    /// <summary>
    /// Screen places a point whose stage Y equals this value on the horizon; a placement at height
    /// 0 has Y = 1 and so lands 0.15 × Focal / Z photo pixels below it, about 55 at the near depth.
    /// </summary>
    private const double EyeHeight = 1.15;
    /// <summary>
    /// Depth starts here and rises by 1.2 to 2.75 across its log range.
    /// </summary>
    private const double NearDepth = 1.55;
    private const double FarDepth = 2.75;
    /// <summary>
    /// Distances are divided by this before the logarithm in Depth.
    /// </summary>
    private const double LogOrigin = 0.35;
    private const double SoundHeight = 1;
    /// <summary>
    /// One metre of placement height raises stage Y by 0.25.
    /// </summary>
    private const double HeightScale = 0.25;

    private readonly MainViewModel _vm;
    private (ulong Id, Point Start, MixSpacePlacement Place, bool Height)? _drag;
    private char? _axis;
    private double? _dragKey;
    private (double, double)? _lastDotClick;
    private double? _selectedKey;
    private (ulong Id, JsonObject Args)? _latch;
    private IDisposable? _latchGesture;
    private JsonObject? _lastRecordArgs;
    private const double RecordStepBeats = 0.125;
    private double? _recordSince;
    private double? _recordLast;
    private (ulong Id, JsonObject Args)? _recordPending;
    private ulong? _recording;
    private IDisposable? _gesture;
    private HandDrag _handDrag;
    private IDisposable? _handGesture;
    private ulong? _handHover;
    private string? _tip;
    private Dictionary<ulong, MixSpacePlacement>? _groupFrom;
    private MixSpaceFreeSpot? _magnet;
    private ulong _magnetTrack;
    private double? _magnetBeat;
    public const double SnapDegrees = 15;
    private (double Low, double High)? _levels;
    private Vector _zoomOffset;
    private ulong? _hoverId;
    private (Point, Point)? _soloBox;
    private bool _boxSelects;
    public const double GuideDegrees = 2;
    public const double GuideShare = 0.05;
    private (double? Azimuth, double? Distance) _guide;
    private const double PinchReach = 70;
    private const double LateGrabSeconds = 0.5;
    private HashSet<ulong>? _hearing;
    private IDisposable? _keyGesture;
    private ulong? _previousHeld;

    /// <summary>
    /// Returns null when the asset cannot be opened or decoded, so a caller gets no photograph
    /// rather than an exception; the stream is disposed once the bitmap has been constructed.
    /// </summary>
    private static Bitmap? Photo(string name)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://GASMusicStudio/Assets/" + name));
            return new Bitmap(stream);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException or UriFormatException)
        {
            return null;
        }
    }

    public bool AxisLock { get; set; }
    public bool SceneLocked { get; set; }
    public string? Measured { get; private set; }
    public event Action? MeasuredChanged;
    public bool ShowLevels { get; set; }
    public bool RecordMotion { get; set; }
    public bool LatchMotion { get; set; }
    public bool GroupsTogether { get; set; }

    /// <summary>
    /// Each call with a latch held re-applies a deep copy of the latched arguments to the track's
    /// current placement while TransportNow reports true in its first value; once it reports false,
    /// the latch ends.
    /// </summary>
    internal void TickLatch()
    {
        if (_latch is not { } latch) return;
        if (TransportNow().Item1)
        {
            // The copy keeps the stored arguments as latched, whatever MovePlace does to the
            // object it receives.
            MovePlace(latch.Id, (JsonObject)latch.Args.DeepClone(), _vm.Session.MixSpacePlacementOf(latch.Id));
            return;
        }
        EndLatch();
    }

    /// <summary>
    /// Clears _latch before doing anything else, so a re-entrant call returns at once.
    /// </summary>
    private void EndLatch()
    {
        if (_latch is null) return;
        _latch = null;
        EndRecording();
        // The field is nulled before Dispose, so a second pass cannot dispose the same gesture
        // twice.
        var gesture = _latchGesture;
        _latchGesture = null;
        gesture?.Dispose();
        Edited?.Invoke();
    }

    internal Func<(bool, double)>? Transport { get; set; }
    internal Func<ulong, double[]>? Bands { get; set; }
    internal Func<ulong, ulong, int, double>? Together { get; set; }
    internal IReadOnlySet<ulong> Group => _group;
    internal double? MagnetAzimuth => _magnet?.Azimuth;
    internal MixSpaceFreeSpot? MagnetSpot => _magnet;
    public bool HandControl { get; set; }
    public IReadOnlyList<MixSpaceOverlap> Overlaps => _overlaps;
    public event Action? Edited;
    public event Action? GroupChanged;

    private readonly Dictionary<ulong, double> _pulse = new();
    private List<Item> _items = new();
    private List<MixSpaceOverlap> _overlaps = new();
    private List<(double Beat, Point P)> _keyDots = new();
    private HandGestureState _hand = HandGestureState.None;
    private double _pinchSince = double.NaN;
    public bool ShowMasking { get; set; } = true;
    public bool Magnet { get; set; } = true;
    private readonly HashSet<ulong> _group = new();
    public IReadOnlySet<ulong> Highlighted { get; set; } = new HashSet<ulong>();
    public string ColorMode { get; set; } = "track";
    public double Zoom { get; private set; } = 1;
    public string Labels { get; set; } = "all";
    private ulong[] _soloed = Array.Empty<ulong>();
    internal IReadOnlyList<ulong> DrawnPaths { get; private set; } = Array.Empty<ulong>();
    public HashSet<ulong> HiddenIds { get; } = new();
    public bool Guides { get; set; } = true;
    public bool ShowRelations { get; set; } = true;
    internal IReadOnlyList<(ulong, ulong)> FollowArrows { get; private set; } = Array.Empty<(ulong, ulong)>();

    /// <summary>
    /// ClipToBounds keeps zoomed drawing inside the control, and Focusable lets it take keyboard
    /// focus.
    /// </summary>
    public MixSpaceView(MainViewModel vm)
    {
        _vm = vm;
        ClipToBounds = true;
        Focusable = true;
        Refresh();
    }

    private Color ColorFor(TrackModel track, MixSpacePlacement place)
    {
        switch (ColorMode)
        {
            case "role":
                return _vm.Session.MixSpaceRole(track.Id) is { } role ? RoleColors[role] : Colors.Gray;
            case "plane":
                // The plane index is clamped to 0–2 so it always indexes one of the three plane
                // colours.
                return PlaneColors[Math.Clamp(MixSpaceLayout.PlaneOf(place.Distance), 0, 2)];
            case "loudness":
                if (_vm.Session.MixSpaceLevelHeard(track.Id) is not { } level) return Colors.Gray;
                // With no levels known both bounds are 0, high > low fails and t falls back to
                // 0.5.
                var (low, high) = _levels ?? (0, 0);
                var t = high > low ? Math.Clamp((level - low) / (high - low), 0, 1) : 0.5;
                // t = 0 gives (70,110,235) and t = 1 gives (245,110,60), the legend's endpoints; t
                // = 0.5 gives (157,150,147), with green peaking mid-range.
                return Color.FromRgb((byte)(70 + 175 * t), (byte)(110 + 40 * (1 - Math.Abs(2 * t - 1))), (byte)(235 - 175 * t));
            default:
                // Track mode parses the track's own colour string and uses gray when it does not
                // parse.
                return Color.TryParse(track.Color, out var own) ? own : Colors.Gray;
        }
    }

    internal IReadOnlyList<(Color, string)> Legend()
    {
        switch (ColorMode)
        {
            case "role":
                // OfType drops tracks with no role, and Distinct with Order lists each role once
                // in a stable order.
                return _items.Select(i => _vm.Session.MixSpaceRole(i.Id)).OfType<AutoMixRole>().Distinct().Order()
                    .Select(r => (RoleColors[r], AutoMixRoles.Name(r))).ToList();
            case "plane":
                return [(PlaneColors[0], "Near"), (PlaneColors[1], "Middle"), (PlaneColors[2], "Far")];
            // A loudness legend appears only once _levels is set; otherwise the default empty
            // legend is returned.
            case "loudness" when _levels is { } levels:
                return [(Color.FromRgb(70, 110, 235), $"{levels.Low:0} LUFS"), (Color.FromRgb(245, 110, 60), $"{levels.High:0} LUFS")];
            default:
                return Array.Empty<(Color, string)>();
        }
    }

    private void DrawLegend(DrawingContext ctx)
    {
        var legend = Legend();
        if (legend.Count == 0) return;
        // Rows are 16 px apart from y = 8, with each dot centred 6 px below its row's top so it
        // sits beside the text.
        double y = 8;
        var text = Brush("Nd.Brush.Text");
        foreach (var (colour, label) in legend)
        {
            ctx.DrawEllipse(new SolidColorBrush(colour), null, new Point(14, y + 6), 5, 5);
            ctx.DrawText(new FormattedText(Localization.T(label), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 11, text), new Point(24, y));
            y += 16;
        }
    }

    private static double Depth(double distance)
    {
        // Distance is clamped to 0.5–40 before the log, so out-of-range placements take the
        // nearest end's depth.
        var t = Math.Log(Math.Clamp(distance, 0.5, 40) / LogOrigin) / LogSpan;
        return NearDepth + (t - LogStart) / (1 - LogStart) * 1.2;
    }

    private View Fit()
    {
        // The larger ratio makes the photograph cover the control, cropping whichever axis
        // overflows; Max(…, 1) keeps the scale positive for empty bounds.
        var scale = Math.Max(Math.Max(Bounds.Width, 1) / PhotoWidth, Math.Max(Bounds.Height, 1) / PhotoHeight);
        var half = Math.Min(704, Bounds.Width / scale / 2);
        // The vertical offset pins the photograph's bottom edge to the control's bottom. For
        // bounds 704×768 the scale is 1, the x offset is −352, the half width is 352 and the half
        // stage is 282 photo pixels.
        return new View(scale, (Bounds.Width - PhotoWidth * scale) / 2, Bounds.Height - PhotoHeight * scale, Math.Max(80, half - 70));
    }

    private static (double X, double Y, double Z) World(View view, double azimuth, double distance, double height)
    {
        var z = Depth(distance);
        // X carries z / Focal so that Screen's division by Z cancels it: azimuth ±90 always lands
        // HalfStage photo pixels from CentreX, whatever the depth. At azimuth 45 with half stage
        // 282 this is 705 + 141 = 846.
        return (azimuth / 90 * view.HalfStage * z / Focal, 1 + height * HeightScale, z);
    }

    private static Point Screen(View view, (double X, double Y, double Z) p, out double pixelsPerMetre)
    {
        // A pinhole projection: one stage unit at depth Z spans Scale × Focal / Z control pixels.
        pixelsPerMetre = view.Scale * Focal / p.Z;
        return new Point(view.X + view.Scale * (CentreX + Focal * p.X / p.Z), view.Y + view.Scale * (Horizon + Focal * (EyeHeight - p.Y) / p.Z));
    }

    private static Point Screen(View view, (double X, double Y, double Z) p) => Screen(view, p, out _);

    public bool TopView { get; set; }

    /// <summary>
    /// Fits the half-disc into the width or height with a 30 px margin, never below 40 px.
    /// </summary>
    private double TopRadius => Math.Max(40, Math.Min(Bounds.Width / 2, Bounds.Height) - 30);

    /// <summary>
    /// The listener sits 24 px above the bottom centre; azimuth 0 points straight up from here.
    /// </summary>
    private Point TopCentre => new(Bounds.Width / 2, Bounds.Height - 24);

    internal Point TopPoint(double azimuth, double distance)
    {
        // Azimuth ±90 maps to ±π/2, so the fan runs flat along the listener's baseline at its
        // ends.
        var r = TopRadius * TopShare(distance);
        var angle = azimuth / 90 * Math.PI / 2;
        return new Point(TopCentre.X + r * Math.Sin(angle), TopCentre.Y - r * Math.Cos(angle));
    }

    internal (double Azimuth, double Distance) TopPlace(Point p)
    {
        var dx = p.X - TopCentre.X;
        var dy = TopCentre.Y - p.Y;
        // Inverts a logarithmic radius: a share of 0.12 of TopRadius gives 0.5 m and a share of 1
        // gives 0.5 × 80 = 40 m.
        var log = (Math.Sqrt(dx * dx + dy * dy) / TopRadius - 0.12) / 0.88 * Math.Log(80);
        var distance = Math.Clamp(0.5 * Math.Exp(log), 0.5, 40);
        // dy is floored at 1e-6, so points level with or below the listener map to azimuth ±90
        // instead of wrapping behind.
        return (Math.Clamp(Math.Atan2(dx, Math.Max(dy, 1e-6)) / (Math.PI / 2) * 90, -90, 90), distance);
    }

    private Point PlacePoint(View view, double azimuth, double distance, double height) =>
        TopView ? TopPoint(azimuth, distance) : Screen(view, World(view, azimuth, distance, height));

    private void DrawLiveCollisions(DrawingContext ctx, List<Cloud> clouds)
    {
        var pen = new Pen(Brush("Nd.Brush.Error"), 2);
        foreach (var o in _overlaps)
        {
            // Cloud is a value type, so a missing id yields a default cloud whose Item is null;
            // overlaps with an absent track are skipped.
            var a = clouds.FirstOrDefault(c => c.Item.Id == o.A);
            if (a.Item is null) continue;
            var b = clouds.FirstOrDefault(c => c.Item.Id == o.B);
            if (b.Item is not null)
                ctx.DrawLine(pen, a.Centre, b.Centre);
        }
    }

    private void DrawTopHeights(DrawingContext ctx, List<Cloud> clouds)
    {
        var pen = new Pen(Brush("Nd.Brush.DisplayTitle"), 1.5);
        foreach (var c in clouds)
        {
            var height = c.Item.Place.Height;
            // Heights within ±0.1 m get no stem; otherwise the stem rises 8 px per metre, downward
            // for negative heights.
            if (Math.Abs(height) < 0.1) continue;
            var tip = new Point(c.Centre.X + c.HalfWidth + 4, c.Centre.Y - height * 8);
            ctx.DrawLine(pen, new Point(tip.X, c.Centre.Y), tip);
            Text(ctx, $"{height:+0.0;−0.0} m", new Point(tip.X + 3, tip.Y - 6.3), Brush("Nd.Brush.DisplayTitle"), 9, false, false);
        }
    }

    private void DrawTopRoom(DrawingContext ctx)
    {
        var scale = ColorOf("Nd.Brush.DisplayScale");
        var plane = new Pen(Alpha(scale, 0.7), 1.2) { DashStyle = new DashStyle([5, 4], 0) };
        var spoke = new Pen(Alpha(scale, 0.3), 1);
        // Seven spokes, every 30° from −90 to 90, each drawn out to the 40 m radius.
        for (var azimuth = -90; azimuth <= 90; azimuth += 30)
            ctx.DrawLine(spoke, TopCentre, TopPoint(azimuth, 40));
        for (var i = 0; i < MixSpaceLayout.Planes.Length; i++)
        {
            var distance = MixSpaceLayout.Planes[i];
            var arc = new StreamGeometry();
            using (var g = arc.Open())
            {
                g.BeginFigure(TopPoint(-90, distance), false);
                // Each plane's arc starts at −90 and steps by 5° to 90, giving a smooth polyline.
                for (var azimuth = -85; azimuth <= 90; azimuth += 5)
                    g.LineTo(TopPoint(azimuth, distance));
                g.EndFigure(false);
            }
            ctx.DrawGeometry(null, plane, arc);
            Text(ctx, MixSpaceLayout.PlaneNames[i] + " · " + distance.ToString("0.#", CultureInfo.InvariantCulture) + " m",
                TopPoint(90, distance) + new Point(-4, -11), Brush("Nd.Brush.DisplayTitle"), 9, false, false);
        }
        ctx.DrawEllipse(Brush("Nd.Brush.DisplayTitle"), null, TopCentre, 5, 5);
    }

    /// <summary>
    /// Inverts the horizontal mapping of World and Screen, clamping to the stage's ±90.
    /// </summary>
    private static double AzimuthAt(View view, double x) =>
        Math.Clamp(((x - view.X) / view.Scale - CentreX) / view.HalfStage * 90, -90, 90);

    private List<Cloud> Clouds(View view)
    {
        var clouds = new List<Cloud>();
        foreach (var item in _items)
        {
            var place = item.Place;
            if (TopView)
            {
                var at = TopPoint(place.Azimuth, place.Distance);
                // In top view the size depends on level only; level 1 gives 14 × 1.25 = 17.5 px,
                // and the half width grows with placement width up to 2.
                var size = 14 * (0.8 + 0.45 * item.Level);
                clouds.Add(new Cloud(item, at, size, size * (0.9 + 0.6 * Math.Min(place.Width, 2)), place.Distance, at));
            }
            else
            {
                var world = World(view, place.Azimuth, place.Distance, place.Height);
                var centre = Screen(view, world, out var pixelsPerMetre);
                var foot = Screen(view, (world.X, 0.0, world.Z));
                // A cloud is 0.34 stage units tall at level 0, scaled by the projection, and grows
                // by 0.45 of that per unit of level.
                var size = pixelsPerMetre * 0.34 * (0.8 + 0.45 * item.Level);
                var spread = place.Width * MixSpaceLayout.WidthFactor(place.Distance);
                clouds.Add(new Cloud(item, centre, size, size * (0.9 + 1.1 * Math.Min(spread, 2)), world.Z, foot));
            }
        }
        // Sorted farthest first so nearer clouds are drawn over farther ones; top view sorts by
        // distance.
        clouds.Sort((a, b) => b.Depth.CompareTo(a.Depth));
        return clouds;
    }

    /// <summary>
    /// Rebuilds every cloud on each call; the rectangle bounds the cloud's ellipse.
    /// </summary>
    internal Rect? CloudBounds(ulong trackId) =>
        Clouds(Fit()).Where(c => c.Item.Id == trackId)
            .Select(c => (Rect?)new Rect(c.Centre.X - c.HalfWidth, c.Centre.Y - c.Size, 2 * c.HalfWidth, 2 * c.Size))
            .FirstOrDefault();

    internal Point? CloudCentre(ulong trackId) =>
        Clouds(Fit()).Where(c => c.Item.Id == trackId)
            .Select(c => (Point?)c.Centre)
            .FirstOrDefault();

    private Cloud? HitCloud(Point p)
    {
        Cloud? best = null;
        var bestDistance = double.MaxValue;
        var clouds = Clouds(Fit());
        // Walks from the nearest cloud backwards. The strict, epsilon-padded comparison keeps the
        // nearer cloud when two hit equally well.
        for (var i = clouds.Count - 1; i >= 0; i--)
        {
            var c = clouds[i];
            if (c.Item.Faded) continue;
            // Each radius is at least 6 px, so tiny clouds stay clickable; a point is inside when
            // the normalised distance is at most 1.
            var dx = (p.X - c.Centre.X) / Math.Max(6, c.HalfWidth * 1.05);
            var dy = (p.Y - c.Centre.Y) / Math.Max(6, c.Size * 0.95);
            var d = dx * dx + dy * dy;
            if (d <= 1 && d < bestDistance - 1e-9)
            {
                best = c;
                bestDistance = d;
            }
        }
        return best;
    }

    /// <summary>
    /// Band 0 sits 0.42 × Size above the centre, band 1 on it and band 2 the same distance below.
    /// </summary>
    private static double BandRow(Cloud c, int band) => c.Centre.Y + (1 - band) * c.Size * 0.42;

    /// <summary>
    /// Falls back to gray when the theme key is missing or is not a brush.
    /// </summary>
    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : Brushes.Gray;

    private Color ColorOf(string key) => Brush(key) is ISolidColorBrush solid ? solid.Color : Colors.Gray;

    private static IBrush Alpha(Color c, double alpha) => new SolidColorBrush(c, Math.Clamp(alpha, 0, 1));

    /// <summary>
    /// t is meant to lie in 0–1; beyond that the byte casts wrap.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) =>
        Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    private void Text(DrawingContext ctx, string text, Point at, IBrush brush, double size, bool bold = false, bool centre = true)
    {
        var formatted = new FormattedText(Localization.T(text), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            bold ? Typography.SemiBold : Typography.Regular, size, brush);
        // Centring is horizontal only; at.Y stays the text's top.
        ctx.DrawText(formatted, centre ? new Point(at.X - formatted.Width / 2, at.Y) : at);
    }

    /// <summary>
    /// Scales about the origin and then shifts, matching Rezoom; Unzoom is its inverse.
    /// </summary>
    private Matrix ZoomMatrix => Matrix.CreateScale(Zoom, Zoom) * Matrix.CreateTranslation(_zoomOffset.X, _zoomOffset.Y);

    private Point Unzoom(Point p) =>
        Zoom != 1 ? new Point((p.X - _zoomOffset.X) / Zoom, (p.Y - _zoomOffset.Y) / Zoom) : p;

    internal Point Rezoom(Point p) =>
        Zoom != 1 ? new Point(p.X * Zoom + _zoomOffset.X, p.Y * Zoom + _zoomOffset.Y) : p;

    internal void SetZoom(double zoom, Point? at = null)
    {
        var anchor = at ?? new Point(Bounds.Width / 2, Bounds.Height / 2);
        var under = Unzoom(anchor);
        // Zoom is clamped to 1–3 and rounded to two decimals.
        Zoom = Math.Round(Math.Clamp(zoom, 1, 3), 2);
        double width = Bounds.Width, height = Bounds.Height;
        // Keeps the content point under the anchor fixed, with each offset clamped to [size × (1 −
        // Zoom), 0] so the zoomed content always covers the control. At width 800, zoom 2 about
        // the centre, the offset is 400 − 800 = −400.
        _zoomOffset = new Vector(
            Math.Clamp(anchor.X - under.X * Zoom, width * (1 - Zoom), 0),
            Math.Clamp(anchor.Y - under.Y * Zoom, height * (1 - Zoom), 0));
        InvalidateVisual();
    }

    /// <summary>
    /// Unlike SetZoom, this moves the given unzoomed point to the control's centre, as far as the
    /// same clamping allows.
    /// </summary>
    private void ZoomAbout(double zoom, Point centre)
    {
        Zoom = Math.Round(Math.Clamp(zoom, 1, 3), 2);
        double width = Bounds.Width, height = Bounds.Height;
        _zoomOffset = new Vector(
            Math.Clamp(width / 2 - centre.X * Zoom, width * (1 - Zoom), 0),
            Math.Clamp(height / 2 - centre.Y * Zoom, height * (1 - Zoom), 0));
        InvalidateVisual();
    }
}
