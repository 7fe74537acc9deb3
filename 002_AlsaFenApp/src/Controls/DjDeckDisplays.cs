/*
 * Two pieces draw a DJ deck. DjTheme looks up theme brushes on a control's own tree, with
 * hard-coded colour fallbacks, and draws aligned text. DjDeckDisplay is an abstract control whose
 * subclasses map between beats and x through BeatAt and XAt and call DrawCues and DrawTempoMarkers
 * while rendering. A left press either starts dragging a tempo marker, capturing the pointer, or
 * seeks. Moves update a snapped drag beat. Release commits it through MoveMarker only when it
 * changed, and losing capture cancels the drag.
 */
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.Themes;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>A deck's own theme resources, resolved against the control's
/// own tree.</summary>
internal static class DjTheme
{
    /// <summary>
    /// The lookup uses the control's current theme variant. A missing key, or a resource that is
    /// not a brush, yields the fallback.
    /// </summary>
    public static IBrush Brush(Control control, string key, IBrush fallback) =>
        control.TryFindResource(key, control.ActualThemeVariant, out var value) && value is IBrush brush
            ? brush
            : fallback;

    /// <summary>
    /// A brush that is not a solid colour falls back to the given colour.
    /// </summary>
    public static Color ColorOf(Control control, string key, Color fallback) =>
        Brush(control, key, new SolidColorBrush(fallback)) is ISolidColorBrush solid ? solid.Color : fallback;

    /// <summary>
    /// Deck 0 takes the Range accent and any other deck the DisplayAccent one.
    /// </summary>
    public static Color Accent(Control control, int deck) => deck == 0
        ? ColorOf(control, "Nd.Brush.Range", Color.Parse("#03C3D5"))
        : ColorOf(control, "Nd.Brush.DisplayAccent", Color.Parse("#FFAD56"));

    /// <summary>The given colour at a given opacity.</summary>
    public static IBrush Alpha(Color color, double opacity) =>
        new SolidColorBrush(Color.FromArgb((byte)System.Math.Clamp(opacity * 255, 0, 255), color.R, color.G, color.B));

    public static void Text(DrawingContext ctx, Control control, string text, Point at, IBrush brush, double size = 9,
        bool right = false, bool centre = false, FontWeight weight = FontWeight.Normal)
    {
        var formatted = new FormattedText(Localization.T(text), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
#pragma warning disable CS0618
            weight >= FontWeight.SemiBold ? Typography.SemiBold : Typography.Regular, size, brush);
#pragma warning restore CS0618
        // With both flags set, right alignment wins over centring.
        var x = right ? at.X - formatted.Width : centre ? at.X - formatted.Width / 2 : at.X;
        ctx.DrawText(formatted, new Point(x, at.Y));
    }
}

/// <summary>A deck's view: seeking, cue flags and tempo markers. The first
/// marker is the grid's own downbeat (never dragged), the rest sit on a
/// beat, in the deck's secondary accent.</summary>
public abstract class DjDeckDisplay : Control
{
    /// <summary>
    /// Clipping keeps cue flags, diamonds and labels that are drawn partly past either edge inside
    /// the control.
    /// </summary>
    protected DjDeckDisplay() { ClipToBounds = true; Cursor = HandCursor; }
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    private static readonly Cursor DragCursor = new(StandardCursorType.SizeWestEast);

    protected IBrush Res(string key, string fallback) => DjTheme.Brush(this, key, new SolidColorBrush(Color.Parse(fallback)));

    /// <summary>A beat's source-file time in seconds under the deck's
    /// source tempo.</summary>
    protected double SourceSeconds(double beat) =>
        Model?.Clip is not { } clip ? 0 : clip.PlaybackSourceSeconds(beat, Model.SourceTempo);

    public int Deck { get; init; }
    public DjDeckModel? Model { get; set; }
    public double Position { get; set; }
    public double Length { get; set; }
    public bool Playing { get; set; }
    public Waveform? Waveform { get; set; }

    /// <summary>Seek to a beat — the view's own pointer handling.</summary>
    public System.Action<double>? Seek { get; set; }

    /// <summary>Move a non-downbeat marker — the view's own pointer handling.</summary>
    public System.Action<int, double>? MoveMarker { get; set; }
    /// <summary>
    /// -1 when no drag is in progress. Index 0 is never dragged.
    /// </summary>
    public int DraggedMarker => _dragMarker;

    private int _dragMarker = -1;
    private double _dragBeat;

    protected abstract double BeatAt(double x);
    protected abstract double XAt(double beat);

    /// <summary>The nearest draggable tempo marker within reach of a point —
    /// only in the lower half of the view, and never the first, the grid's
    /// own downbeat.</summary>
    public int MarkerAt(Point point)
    {
        // Hits count only with at least two markers, a MoveMarker handler to commit to, and the
        // point in the lower half. The upper half is left to seeking.
        if (Model is not { Markers: { Count: > 1 } markers } || MoveMarker is null || point.Y < Bounds.Height * 0.5) return -1;
        var hit = -1;
        var best = 6.0;
        for (var index = 1; index < markers.Count; index++)
        {
            var distance = System.Math.Abs(XAt(markers[index].Beat) - point.X);
            // A marker counts as within reach at up to 6 px. Using <= means the later of two
            // equally close markers wins.
            if (distance <= best) { best = distance; hit = index; }
        }
        return hit;
    }

    /// <summary>The dragged marker's own beat, snapped to the nearest beat,
    /// clamped between its neighbours — or the fallback, when the snap would
    /// step outside them.</summary>
    public double SnapMarker(int index, double beat, double fallback)
    {
        if (Model?.Clip is not { } clip || index < 1 || index >= Model.Markers.Count) return fallback;
        var markers = Model.Markers;
        // The snap grid is built from every other marker, so the dragged one cannot snap onto its
        // own old position.
        var grid = new DjBeatGrid(Model.SourceTempo, [.. markers.Where((_, k) => k != index)]);
        var snapped = grid.Snap(beat);
        // The snap must fall strictly between its neighbours and before the clip's end. For
        // example, with markers at 0, 16 and 32, dragging marker 1 to a snap of 32 or later
        // returns the fallback.
        if (snapped <= markers[index - 1].Beat || (index + 1 < markers.Count && snapped >= markers[index + 1].Beat) || snapped >= clip.Length) return fallback;
        var next = markers.Select((m, k) => k == index ? m with { Beat = snapped } : m).ToArray();
        // Normalizing the moved set must keep every marker. If it drops any, the move is refused.
        return DjBeatGrid.Normalize(Model.SourceTempo, next, clip.Length).Length == markers.Count ? snapped : fallback;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Model?.Clip is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || Bounds.Width <= 0) return;
        var i = MarkerAt(e.GetPosition(this));
        if (i > 0)
        {
            _dragMarker = i;
            _dragBeat = Model.Markers[i].Beat;
            e.Pointer.Capture(this);
            e.Handled = true;
            InvalidateVisual();
        }
        else
        {
            // Seeks are clamped to [0, just below the length], using the view's Length when
            // positive and otherwise the clip's. BitDecrement keeps the target from landing
            // exactly on the end.
            Seek?.Invoke(System.Math.Clamp(BeatAt(e.GetPosition(this).X), 0, System.Math.BitDecrement(Length > 0 ? Length : Model.Clip.Length)));
            e.Handled = true;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        if (_dragMarker > 0)
        {
            // The previous drag beat is the fallback, so an invalid snap leaves the marker where
            // it last validly sat.
            _dragBeat = SnapMarker(_dragMarker, BeatAt(point.X), _dragBeat);
            InvalidateVisual();
        }
        else Cursor = MarkerAt(point) > 0 ? DragCursor : HandCursor;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragMarker <= 0) return;
        var released = _dragMarker;
        var beat = _dragBeat;
        // Drag state and capture are cleared before the callback runs. The index and 1e-9 checks
        // skip a stale index or a drop back onto the original beat.
        _dragMarker = -1;
        e.Pointer.Capture(null);
        InvalidateVisual();
        if (Model is { } model && released < model.Markers.Count && System.Math.Abs(model.Markers[released].Beat - beat) > 1e-9) MoveMarker?.Invoke(released, beat);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture abandons the drag without calling MoveMarker.
        if (_dragMarker > 0)
        {
            _dragMarker = -1;
            InvalidateVisual();
        }
    }

    protected void DrawTempoMarkers(DrawingContext ctx, System.Func<double, double> xOf, double height)
    {
        if (Model is null) return;
        var accent = Res("Nd.Brush.Handle2", "#FF697F");

        // The suggested markers (after the first), behind the real ones.
        var dash = new Pen(accent, 1, new DashStyle([2, 3], 0));
        // Suggested markers are drawn dashed and first, so the real markers paint over them. The
        // first, being the downbeat, is skipped here as well.
        foreach (var marker in Model.SuggestedMarkers.Skip(1))
        {
            // Rounding plus 0.5 centres the 1 px line on a pixel so it stays crisp.
            var x = System.Math.Round(xOf(marker.Beat)) + 0.5;
            if (x >= -2 && x <= Bounds.Width + 2) ctx.DrawLine(dash, new Point(x, 0), new Point(x, height));
        }

        var solid = new Pen(accent);
        for (var i = 1; i < Model.Markers.Count; i++)
        {
            // The marker being dragged is drawn at its pending beat, not its stored one. The wider
            // 40 px margin keeps labels visible while their line is just off-screen.
            var x = System.Math.Round(xOf(i == _dragMarker ? _dragBeat : Model.Markers[i].Beat)) + 0.5;
            if (x < -40 || x > Bounds.Width + 40) continue;
            ctx.DrawLine(solid, new Point(x, height * 0.55), new Point(x, height));
            var diamond = new StreamGeometry();
            using (var open = diamond.Open())
            {
                open.BeginFigure(new Point(x, height - 9), isFilled: true);
                open.LineTo(new Point(x + 4, height - 5));
                open.LineTo(new Point(x, height - 1));
                open.LineTo(new Point(x - 4, height - 5));
                open.EndFigure(isClosed: true);
            }
            ctx.DrawGeometry(accent, null, diamond);
            // Labels need 40 px of height. They show the marker's stored Bpm even while it is
            // being dragged.
            if (height >= 40) DjTheme.Text(ctx, this, Model.Markers[i].Bpm.ToString("0.##", CultureInfo.InvariantCulture), new Point(x + 6, height - 13), accent);
        }
    }

    protected void DrawCues(DrawingContext ctx, System.Func<double, double> xOf, double height)
    {
        if (Model is null) return;
        var accent = DjTheme.Accent(this, Deck);
        for (var i = 0; i < Model.Points.Count; i++)
        {
            // Empty cue slots are skipped but keep their number, so a cue in slot 3 is labelled
            // "3" even when slots 1 and 2 are empty.
            if (Model.Points[i] is not { } cue) continue;
            var x = xOf(cue);
            if (x < -10 || x > Bounds.Width + 10) continue;
            ctx.DrawLine(new Pen(DjTheme.Alpha(accent, 0.8)), new Point(x, 0), new Point(x, height));
            var flag = new StreamGeometry();
            using (var open = flag.Open())
            {
                open.BeginFigure(new Point(x, 0), isFilled: true);
                open.LineTo(new Point(x + 11, 0));
                open.LineTo(new Point(x + 11, 9));
                open.LineTo(new Point(x, 12));
                open.EndFigure(isClosed: true);
            }
            ctx.DrawGeometry(new SolidColorBrush(accent), null, flag);
            DjTheme.Text(ctx, this, (i + 1).ToString(CultureInfo.InvariantCulture), new Point(x + 5.5, -0.5), Res("Nd.Brush.Display", "#181818"), weight: FontWeight.SemiBold, centre: true);
        }
    }
}
