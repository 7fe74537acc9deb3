/*
 * Draws the selected track's keyframes on every render, read fresh from the session, as two lines
 * against beats from 0 to the shown span: azimuth in the upper half and log-scaled distance in the
 * lower half. A pointer press finds a keyframe within 5 pixels horizontally. A double-click sends
 * mixspace.deleteKeyframe; a single press starts a drag whose target is snapped to quarter beats
 * and drawn live, and the release sends mixspace.editKeyframe only if the beat changed. Losing
 * pointer capture cancels the drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>
/// The selected sound's Mix Space motion over time: its keyframes' azimuth (−90…90°, top line)
/// and distance (0.5…40 m, log, lower line) along the song. A keyframe dragged sideways moves in
/// time (one undo step, <see cref="Edited"/> after); a double-click deletes it.
/// </summary>
public sealed class MixSpaceMotionGraph : Control
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// The beat of the keyframe being dragged, null when no drag is running; Render picks out that
    /// keyframe by exact beat equality and draws it at _dragTo.
    /// </summary>
    private double? _dragBeat;
    private double _dragTo;

    public MixSpaceMotionGraph(MainViewModel vm)
    {
        _vm = vm;
        Height = 90;
        ClipToBounds = true;
    }

    /// <summary>A keyframe was moved or deleted.</summary>
    public event Action? Edited;

    private ulong? TrackId => _vm.SelectedTrack?.Id;

    private IReadOnlyList<MixSpaceKeyframe> Keys() =>
        TrackId is { } id ? _vm.Session.MixSpaceKeyframes(id) : Array.Empty<MixSpaceKeyframe>();

    /// <summary>The beats shown: the song's keyframes and at least 16 bars.</summary>
    private double Span(IReadOnlyList<MixSpaceKeyframe> keys) =>
        Math.Max(64, keys.Count > 0 ? keys.Max(k => k.Beat) * 1.1 : 0);

    /// <summary>
    /// Beats map to x with 4 px margins on each side: at width 208 and span 64, beat 32 gives 4 +
    /// 200 × 32 / 64 = 104. The span is the larger of 64 and 1.1 times the last keyframe's beat, so
    /// a last key at beat 100 gives 110.
    /// </summary>
    private double X(double beat, double span) => 4 + (Bounds.Width - 8) * beat / span;
    /// <summary>
    /// The inverse of X, clamped at beat 0; the width term is held at least 1, so a control
    /// narrower than 9 px never divides by zero or by a negative.
    /// </summary>
    private double Beat(double x, double span) => Math.Max(0, (x - 4) / Math.Max(1, Bounds.Width - 8) * span);

    /// <summary>
    /// The theme brush for the key, or the fallback when the resource is missing or is not a brush.
    /// </summary>
    private IBrush Brush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : fallback;

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        context.DrawRectangle(Brush("Nd.Brush.Display", Brushes.Black), null, new Rect(size));
        var keys = Keys();
        double span = Span(keys), half = size.Height / 2;
        var scale = new Pen(Brush("Nd.Brush.DisplayLine", Brushes.DimGray));
        context.DrawLine(scale, new Point(0, half), new Point(size.Width, half));
        var label = new FormattedText(keys.Count == 0 ? "No motion: record or add keyframes in the room" : "Azimuth · Distance",
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 9,
            Brush("Nd.Brush.DisplayScale", Brushes.Gray));
        context.DrawText(label, new Point(4, 2));
        if (keys.Count == 0) return;
        // Larger azimuths sit higher: 90° maps to y 6, 0° to the middle of the upper half, and
        // −90° to half − 6; values outside ±90 are clamped.
        double AzimuthY(double a) => 6 + (half - 12) * (90 - Math.Clamp(a, -90, 90)) / 180;
        // Distance is logarithmic from 0.5 m at half + 6 down to 40 m at height − 6, since 40 /
        // 0.5 = 80 and log(80) / log(80) = 1. For example, 4 m is log(8) / log(80) ≈ 47 % of the
        // way down.
        double DistanceY(double d) => half + 6 + (half - 12) * Math.Log(Math.Clamp(d, 0.5, 40) / 0.5) / Math.Log(80);
        void Line(Func<MixSpaceKeyframe, double?> value, Func<double, double> y, IBrush brush)
        {
            // Keyframes without the value are left out of that line only. The points are sorted by
            // x, so a dragged keyframe passing its neighbours still gives a line that runs forward
            // in time.
            var points = keys.Where(k => value(k) is not null)
                .Select(k => new Point(X(k.Beat == _dragBeat ? _dragTo : k.Beat, span), y(value(k)!.Value))).OrderBy(p => p.X).ToList();
            for (int i = 1; i < points.Count; i++) context.DrawLine(new Pen(brush, 1.4), points[i - 1], points[i]);
            foreach (var p in points) context.DrawEllipse(brush, null, p, 3, 3);
        }
        Line(k => k.Azimuth, AzimuthY, Brush("Nd.Brush.Range", Brushes.SeaGreen));
        Line(k => k.Distance, DistanceY, Brush("Nd.Brush.DisplayAccent", Brushes.Orange));
    }

    private double? HitBeat(Point at)
    {
        var keys = Keys();
        double span = Span(keys);
        // The first keyframe in list order within 5 px wins, so where keyframes overlap on screen
        // the earlier one in the list is picked.
        return keys.Select(k => (double?)k.Beat).FirstOrDefault(b => Math.Abs(X(b!.Value, span) - at.X) <= 5);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Presses with no selected track, or away from any keyframe, are not handled here and pass
        // on.
        if (TrackId is not { } trackId || HitBeat(e.GetPosition(this)) is not { } beat) return;
        e.Handled = true;
        // The first click of a double-click already started a drag and released it without moving,
        // so no edit goes out before this delete.
        if (e.ClickCount == 2)
        {
            _vm.Execute("mixspace.deleteKeyframe", new JsonObject { ["trackId"] = trackId, ["beat"] = beat });
            Edited?.Invoke();
            InvalidateVisual();
            return;
        }
        _dragBeat = beat;
        _dragTo = beat;
        // Capturing the pointer keeps move and release events coming here even when the pointer
        // leaves the control.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragBeat is null) return;
        // Snaps to quarter beats: a pointer at beat 5.37 gives round(21.48) / 4 = 5.25. The span
        // comes from the stored keyframes, so dragging does not rescale the graph.
        _dragTo = Math.Round(Beat(e.GetPosition(this).X, Span(Keys())) * 4) / 4;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release without a drag, or after the track selection was cleared, only resets the drag
        // state.
        if (_dragBeat is not { } from || TrackId is not { } trackId) { _dragBeat = null; return; }
        _dragBeat = null;
        e.Pointer.Capture(null);
        // A drag that ends on its starting beat sends nothing and raises no Edited.
        if (Math.Abs(_dragTo - from) > 1e-9)
        {
            _vm.Execute("mixspace.editKeyframe", new JsonObject { ["trackId"] = trackId, ["beat"] = from, ["newBeat"] = _dragTo });
            Edited?.Invoke();
        }
        InvalidateVisual();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture drops the drag without sending an edit, and the redraw puts the keyframe
        // back at its stored beat.
        _dragBeat = null;
        InvalidateVisual();
    }
}
