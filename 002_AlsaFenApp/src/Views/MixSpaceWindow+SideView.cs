/*
 * Draws each track that has a Mix Space device as a dot on a side plane, and lets the user drag a
 * dot to a new distance and height. PointOf maps a stored placement to a pixel inside the padded
 * Area, and PlaceOf maps a pixel back, so within the clamped ranges the two are inverses. A press
 * picks the nearest dot within Reach, selects its track and captures the pointer. Moves only
 * update the remembered point and repaint. The release converts that point once and sends one
 * mixspace.setPosition command, and losing capture drops the drag without sending anything.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>The Mix Space seen from the side: the listener on the left, distance to the right
/// (0.5…40 m, log scale) and height up (−2…4 m, the ear at 0). Dragging a dot sets the track's
/// distance and height (one Undo step on release); the azimuth stays.</summary>
internal sealed class MixSpaceSideView : Control
{
    /// <summary>
    /// Reach is the hit radius in pixels around a dot's centre; Pad keeps the dots and the listener
    /// off the control's edge.
    /// </summary>
    private const double MinDistance = 0.5, MaxDistance = 40, MinHeight = -2, MaxHeight = 4, Pad = 14, Reach = 9;
    private readonly MainViewModel _vm;
    /// <summary>
    /// Null when no drag is running; otherwise the dragged track and its current point in this
    /// control's coordinates, which Render draws in place of the stored placement.
    /// </summary>
    private (ulong Id, Point At)? _drag;

    public MixSpaceSideView(MainViewModel vm)
    {
        _vm = vm;
        Width = 240;
        ClipToBounds = true;
    }

    private Rect Area => new Rect(Bounds.Size).Deflate(Pad);

    private Point PointOf(double distance, double height)
    {
        var area = Area;
        // Log scale: the fraction is log(d/0.5)/log(80), so 0.5 m sits at the left edge, 40 m at
        // the right and 2 m at about 0.32 of the width; height 0 maps to a third of the way up.
        var x = Math.Log(Math.Clamp(distance, MinDistance, MaxDistance) / MinDistance) / Math.Log(MaxDistance / MinDistance);
        var y = (Math.Clamp(height, MinHeight, MaxHeight) - MinHeight) / (MaxHeight - MinHeight);
        return new Point(area.Left + x * area.Width, area.Bottom - y * area.Height);
    }

    private (double Distance, double Height) PlaceOf(Point p)
    {
        var area = Area;
        // Math.Max(1, …) keeps a collapsed area from dividing by zero, and clamping makes a drag
        // past the edges land on the nearest limit; for example, x 0.5 gives 0.5·80^0.5 ≈ 4.47 m.
        var x = Math.Clamp((p.X - area.Left) / Math.Max(1, area.Width), 0, 1);
        var y = Math.Clamp((area.Bottom - p.Y) / Math.Max(1, area.Height), 0, 1);
        return (MinDistance * Math.Pow(MaxDistance / MinDistance, x), MinHeight + y * (MaxHeight - MinHeight));
    }

    private (ulong Id, string Name, string? Color, Point At)[] Dots()
    {
        var session = _vm.Session;
        // Tracks without a Mix Space device get no dot, so they can't be hit or dragged.
        return session.MixSpaceTracks.Where(t => session.MixSpaceDevice(t.Id) != null).Select(t =>
        {
            var place = session.MixSpacePlacementOf(t.Id);
            return (t.Id, t.Name, (string?)t.Color, PointOf(place.Distance, place.Height));
        }).ToArray();
    }

    public override void Render(DrawingContext ctx)
    {
        var area = Area;
        ctx.FillRectangle(new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)), new Rect(Bounds.Size));
        var faint = new Pen(new SolidColorBrush(Color.FromArgb(90, 160, 160, 160)), 1);
        // The ear line and the distance marks.
        var ear = PointOf(MinDistance, 0).Y;
        ctx.DrawLine(faint, new Point(area.Left, ear), new Point(area.Right, ear));
        foreach (var d in new[] { 1.0, 2, 6, 20 })
        {
            var x = PointOf(d, 0).X;
            ctx.DrawLine(faint, new Point(x, area.Top), new Point(x, area.Bottom));
            Label(ctx, d.ToString("0", CultureInfo.InvariantCulture) + " m", new Point(x + 2, area.Bottom - 12), Brushes.Gray);
        }
        ctx.DrawEllipse(Brushes.White, null, new Point(area.Left, ear), 5, 5);
        var session = _vm.Session;
        foreach (var (id, name, color, at) in Dots())
        {
            var point = _drag is { } d && d.Id == id ? d.At : at;
            var brush = new SolidColorBrush(Color.TryParse(color, out var c) ? c : Colors.SkyBlue);
            var selected = session.SelectedTrackId == id;
            ctx.DrawEllipse(brush, selected ? new Pen(Brushes.White, 2) : null, point, 6, 6);
            Label(ctx, name, new Point(point.X + 8, point.Y - 7), Brushes.LightGray);
        }
    }

    private static void Label(DrawingContext ctx, string text, Point at, IBrush brush) =>
        ctx.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 9, brush), at);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var at = e.GetPosition(this);
        var hit = Dots().Where(d => Distance(d.At, at) <= Reach).OrderBy(d => Distance(d.At, at)).FirstOrDefault();
        // When no dot lies within Reach, FirstOrDefault yields the default tuple, whose Name is
        // null.
        if (hit.Name is null) return;
        _vm.Session.SelectTrack(hit.Id);
        // The drag starts at the dot's own point, so a click without a move sends back the current
        // placement.
        _drag = (hit.Id, hit.At);
        e.Pointer.Capture(this);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_drag is not { } d) return;
        _drag = (d.Id, e.GetPosition(this));
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_drag is not { } d) return;
        // Clearing _drag before the capture is released makes OnPointerCaptureLost return early,
        // so a normal release isn't treated as a cancel.
        _drag = null;
        e.Pointer.Capture(null);
        var (distance, height) = PlaceOf(d.At);
        _vm.Execute("mixspace.setPosition", new JsonObject { ["trackId"] = d.Id, ["distance"] = distance, ["height"] = height });
        InvalidateVisual();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // When capture is lost mid-drag, the dot goes back to its stored place and no command is
        // sent.
        if (_drag is null) return;
        _drag = null;
        InvalidateVisual();
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
