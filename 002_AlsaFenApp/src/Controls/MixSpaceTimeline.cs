/*
 * Draws a small timeline for the session's selected track, showing which other tracks mask it over
 * the song and where their motion collides, and lets the user act on what it shows. Refresh reads
 * the selected track and asks the session for masking stretches and motion collisions. It keeps up
 * to MaxRows other tracks as rows and fixes the timeline length, and Render and the hit tests both
 * work from that cached state. A right-click on a collision or stretch opens a menu of fixes that
 * run view-model commands and then refresh. A left-click moves the transport to the clicked beat.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Themes;

namespace AlsaFen.App.Controls;

using System.Globalization;
using System.Text.Json.Nodes;
using AlsaFen.Core;

/// <summary>
/// Masking over time for the selected track: one row per masker, time across
/// the song. Each stretch is filled in the colour of its band; an outlined
/// marker along the row is where both tracks collide in motion. Rows are
/// bounded (the strongest few, deliberately), so nothing grows with the song.
/// </summary>
public sealed class MixSpaceTimeline : Control
{
    public const int MaxRows = 3;
    private readonly MainViewModel _vm;
    private ulong? _track;
    private IReadOnlyList<DawSession.MixSpaceMaskingStretch> _stretches = Array.Empty<DawSession.MixSpaceMaskingStretch>();
    private IReadOnlyList<DawSession.MixSpaceCollision> _collisions = Array.Empty<DawSession.MixSpaceCollision>();
    private List<(ulong Id, string Name)> _rows = new();
    /// <summary>
    /// Timeline length in beats, used to map beats to x. It starts at 1 and Refresh keeps it at
    /// least 1, so dividing by it never divides by zero.
    /// </summary>
    private double _end = 1;

    /// <summary>Measured overlaps to refresh the picture from, if any were measured.</summary>
    internal Func<IReadOnlyList<MixSpaceOverlap>>? Overlaps { get; set; }

    /// <summary>The editor's playhead, in beats.</summary>
    internal Func<double>? Playhead { get; set; }

    /// <summary>The masking stretches shown since the last refresh.</summary>
    internal IReadOnlyList<DawSession.MixSpaceMaskingStretch> Stretches => _stretches;

    /// <summary>The motion collisions shown since the last refresh.</summary>
    internal IReadOnlyList<DawSession.MixSpaceCollision> Collisions => _collisions;

    public MixSpaceTimeline(MainViewModel vm)
    {
        _vm = vm;
        Height = 54;
        ClipToBounds = true;
    }

    public void Refresh()
    {
        var session = _vm.Session;
        if (session.IsDisposed) return;
        _track = session.SelectedTrackId;
        // Stretches need both a selected track and a measured overlap list from the callback;
        // collisions below need only the track.
        _stretches = _track is ulong id && Overlaps?.Invoke() is { } overlaps
            ? session.MixSpaceMaskingTimeline(id, overlaps) : Array.Empty<DawSession.MixSpaceMaskingStretch>();
        _collisions = _track is ulong cid ? session.MixSpaceMotionCollisions(cid) : Array.Empty<DawSession.MixSpaceCollision>();
        // Rows are distinct (Id, Name) pairs in order of first appearance, stretches before
        // collisions. Take drops any track past the third, and none of that track's stretches or
        // collisions are drawn.
        _rows = _stretches.Select(s => (s.Other, s.OtherName))
            .Concat(_collisions.Select(c => (c.Other, c.OtherName)))
            .Distinct().Take(MaxRows).ToList();
        // Length is the largest of the mastering end, any stretch or collision end, and 1. For
        // example, a mastering end of 64 and a stretch ending at 80 give 80, so that stretch
        // reaches the right edge.
        _end = Math.Max(1, Math.Max(session.MasteringEnd, _stretches.Select(s => s.End)
            .Concat(_collisions.Select(c => c.End)).DefaultIfEmpty(0).Max()));
        InvalidateVisual();
    }

    /// <summary>
    /// With _end 80 on a 400-wide control, beat 20 maps to x 100. Beats beyond _end are pinned to
    /// the right edge.
    /// </summary>
    private double X(double beat) => Math.Clamp(beat / _end, 0, 1) * Bounds.Width;

    /// <summary>
    /// Render clamps the band index, so any band past the last colour reuses the last colour.
    /// </summary>
    private static readonly Color[] BandColors =
        { Color.Parse("#E8A33D"), Color.Parse("#4AB0E8"), Color.Parse("#C57AF0") };

    public override void Render(DrawingContext ctx)
    {
        var bounds = new Rect(Bounds.Size);
        ctx.FillRectangle(Brush("Nd.Brush.Display"), bounds);

        var dim = Brush("Nd.Brush.TextDim");
        if (_rows.Count == 0)
        {
            Text(ctx, _track is null
                ? "Masking over time: select a track."
                : "Masking over time: none for this track in the last Auto Mix analysis.", new Point(6, 3), dim);
            return;
        }
        Text(ctx, "Masking over time — click to move the playhead, right-click a stretch to fix it there",
            new Point(6, 1), dim);

        for (int r = 0; r < _rows.Count; r++)
        {
            // Rows sit at y 16, 28 and 40, below the header text. StretchAt and CollisionAt invert
            // this same 16 + 12r layout, so a change here must be made there too.
            double y = 16 + r * 12;
            foreach (var s in _stretches.Where(s => s.Other == _rows[r].Id))
            {
                var c = BandColors[Math.Clamp(s.Band, 0, BandColors.Length - 1)];
                // A minimum width of 2 pixels keeps very short stretches visible.
                ctx.FillRectangle(new SolidColorBrush(c, 0.85),
                    new Rect(X(s.Start), y, Math.Max(2, X(s.End) - X(s.Start)), 9));
            }

            var hatch = Brush("Nd.Brush.Error");
            foreach (var c in _collisions.Where(c => c.Other == _rows[r].Id))
            {
                // Collisions are outlined one pixel taller than the stretch bars, so the outline
                // stays visible around a filled stretch underneath.
                ctx.DrawRectangle(null, new Pen(hatch, 1.5),
                    new Rect(X(c.Start), y - 0.5, Math.Max(3, X(c.End) - X(c.Start)), 10));
            }

            // The label's band comes from the row's first stretch, or else its first collision.
            // First cannot throw, because every row came from one of these two lists.
            var band = _stretches.FirstOrDefault(s => s.Other == _rows[r].Id)?.Band
                ?? _collisions.First(c => c.Other == _rows[r].Id).Band;
            string crosses = _collisions.Any(c => c.Other == _rows[r].Id) ? " · collides in motion" : "";
            Text(ctx, _rows[r].Name + " · " + MixSpaceLayout.BandNames[band] + crosses,
                new Point(6, y - 1), Brush("Nd.Brush.Text"));
        }
        // The playhead line is drawn only when the callback is set and returns a finite beat.
        if (Playhead?.Invoke() is { } cursor && double.IsFinite(cursor))
            ctx.DrawLine(new Pen(Brush("Nd.Brush.Accent"), 1.5),
                new Point(X(cursor), 0), new Point(X(cursor), Bounds.Height));
    }

    /// <summary>The stretch of the displayed row at a point, if there is one.</summary>
    internal DawSession.MixSpaceMaskingStretch? StretchAt(Point p)
    {
        // For example, y 30 gives floor(14 / 12) = 1, the second row.
        int row = (int)Math.Floor((p.Y - 16) / 12);
        if (row < 0 || row >= _rows.Count) return null;
        // The width is floored at 1 so that clicks before layout do not divide by zero.
        double beat = p.X / Math.Max(1.0, Bounds.Width) * _end;
        // A tolerance of _end / 200 on each side makes thin stretches easier to hit; with _end 80
        // it is 0.4 beats.
        return _stretches.FirstOrDefault(s => s.Other == _rows[row].Id
            && beat >= s.Start - _end / 200 && beat <= s.End + _end / 200);
    }

    /// <summary>The motion collision of the displayed row at a point, if there is one.</summary>
    internal DawSession.MixSpaceCollision? CollisionAt(Point p)
    {
        int row = (int)Math.Floor((p.Y - 16) / 12);
        if (row < 0 || row >= _rows.Count) return null;
        double beat = p.X / Math.Max(1.0, Bounds.Width) * _end;
        return _collisions.FirstOrDefault(c => c.Other == _rows[row].Id
            && beat >= c.Start - _end / 200 && beat <= c.End + _end / 200);
    }

    /// <summary>The two ways to separate the tracks' motion over one collision.</summary>
    internal IReadOnlyList<(string Label, Action Apply)> FixesFor(DawSession.MixSpaceCollision collision)
    {
        // There are no fixes when no track is selected or the track is no longer in the project.
        // The empty list makes the press handler skip the menu.
        if (_track is not { } me || _vm.Session.Project.FindTrack(me) is not { } track)
            return Array.Empty<(string, Action)>();
        // The first argument is the track whose motion is moved over the collision's beat range.
        void Push(ulong track, ulong other) =>
            _vm.Execute("mixspace.separateMotion", new JsonObject
            {
                ["trackId"] = track, ["other"] = other, ["start"] = collision.Start, ["end"] = collision.End,
            });
        return new (string, Action)[]
        {
            ($"Move {track.Name} away from {collision.OtherName} here", () => Push(me, collision.Other)),
            ($"Move {collision.OtherName} away from {track.Name} here", () => Push(collision.Other, me)),
        };
    }

    /// <summary>The ways out of one stretch's masking.</summary>
    internal IReadOnlyList<(string Label, Action Apply)> FixesFor(DawSession.MixSpaceMaskingStretch stretch)
    {
        if (_track is not { } me || _vm.Session.Project.FindTrack(me) is not { } track)
            return Array.Empty<(string, Action)>();
        // The target is the track that gets changed and the key is the other track of the pair;
        // the stretch's band and range are always sent.
        void Fix(string kind, ulong target, ulong key) =>
            _vm.Execute("mixspace.fixMasking", new JsonObject
            {
                ["kind"] = kind, ["target"] = target, ["key"] = key, ["band"] = stretch.Band,
                ["start"] = stretch.Start, ["end"] = stretch.End,
            });
        return new (string, Action)[]
        {
            ($"Lower {track.Name} here (3 dB)", () => Fix("lower", me, stretch.Other)),
            ($"Lower {stretch.OtherName} here (3 dB)", () => Fix("lower", stretch.Other, me)),
            ($"Dip {stretch.OtherName} under {track.Name} ({MixSpaceLayout.BandNames[stretch.Band]})",
                () => Fix("dip", stretch.Other, me)),
        };
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        // Collisions are hit-tested before stretches, so where both overlap the collision's fixes
        // are offered. The menu opens only for a non-empty list.
        if (point.Properties.IsRightButtonPressed
            && (CollisionAt(point.Position) is { } hit ? FixesFor(hit) : StretchAt(point.Position) is { } stretch ? FixesFor(stretch) : null) is { Count: > 0 } fixes)
        {
            e.Handled = true;
            new ContextMenu
            {
                ItemsSource = fixes.Select(f =>
                {
                    var item = new MenuItem { Header = f.Label };
                    // Refresh after applying, so the picture reloads from the session once the
                    // command has run.
                    item.Click += (_, _) => { f.Apply(); Refresh(); };
                    return item;
                }).ToList(),
            }.Open(this);
            return;
        }
        // Seeking is available only while at least one row is shown.
        if (_rows.Count == 0 || !point.Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        // For example, x 200 on a 400-wide control with _end 80 gives beat 40. The result is
        // rounded to three decimals and then floored at zero.
        double beat = Math.Round(e.GetPosition(this).X / Math.Max(1.0, Bounds.Width) * _end, 3);
        _vm.Execute("transport.locate", new JsonObject { ["beat"] = Math.Max(0, beat) });
        InvalidateVisual();
    }

    /// <summary>
    /// Falls back to gray when the theme resource is missing or is not a brush.
    /// </summary>
    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var r) && r is IBrush b ? b : Brushes.Gray;

    /// <summary>
    /// Each string passes through Localization.T and is drawn at size 9 with the invariant culture.
    /// </summary>
    private static void Text(DrawingContext ctx, string text, Point at, IBrush brush) =>
        ctx.DrawText(new FormattedText(Localization.T(text), CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Typography.Regular, 9, brush), at);
}
