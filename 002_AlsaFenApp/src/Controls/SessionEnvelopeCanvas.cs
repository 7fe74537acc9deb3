using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>
/// The clip envelope editor's drawing surface. Its data context is the
/// <see cref="SessionEnvelopeViewModel"/>: it draws the selected lane's points over the clip's
/// length (beats on the editor's horizontal scale, values on the row's 0..1 position scale),
/// and edits them: click a point to select it, drag to move it (one edit on release), click the
/// empty floor in Draw mode or double-click it to add a point, right-click or Delete to remove
/// the selected point.
/// </summary>
public sealed class SessionEnvelopeCanvas : Control
{
    /// <summary>Room left at the top for the envelope toolbar that floats over the canvas.</summary>
    const double TopInset = 28;
    const double BottomInset = 6;
    const double PointRadius = 4;

    SessionEnvelopeViewModel? _vm;
    PianoRollState? _view;
    int _dragIndex = -1;
    Point? _dragAt;

    public SessionEnvelopeCanvas()
    {
        Focusable = true;
        ClipToBounds = true;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm is not null) _vm.PropertyChanged -= OnChanged;
        if (_view is not null) _view.PropertyChanged -= OnChanged;
        _vm = DataContext as SessionEnvelopeViewModel;
        _view = _vm?.View;
        if (_vm is not null) _vm.PropertyChanged += OnChanged;
        if (_view is not null) _view.PropertyChanged += OnChanged;
        InvalidateVisual();
    }

    void OnChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    double Top => TopInset;
    double PlotHeight => Math.Max(1, Bounds.Height - TopInset - BottomInset);

    double X(double beat) => _view?.X(beat) ?? beat * 40;
    double BeatAt(double x) => _view?.Beat(x) ?? x / 40;

    double Y(double value) => Top + (1 - Math.Clamp(_vm?.Row?.ToPosition(value) ?? 0.5, 0, 1)) * PlotHeight;
    double ValueAt(double y) => _vm?.Row?.FromPosition(Math.Clamp(1 - (y - Top) / PlotHeight, 0, 1)) ?? 0;

    static IBrush Res(string key, IBrush fallback) =>
        Application.Current?.TryFindResource(key, Application.Current.ActualThemeVariant, out var value) == true && value is IBrush brush
            ? brush : fallback;

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(Res("Nd.Brush.EditorBg", new SolidColorBrush(Color.FromRgb(0x1E, 0x1F, 0x22))), bounds);
        if (_vm is not { HasClip: true } vm)
        {
            DrawCentered(context, "Select a clip to edit its envelopes.");
            return;
        }

        // Beat grid, with bar lines stronger, and the clip's end.
        var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), 1);
        var barPen = new Pen(new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)), 1);
        for (var beat = Math.Floor(BeatAt(0)); X(beat) < bounds.Width && beat <= vm.Length; beat++)
        {
            if (beat < 0) continue;
            var x = Math.Round(X(beat)) + 0.5;
            context.DrawLine(beat % 4 == 0 ? barPen : gridPen, new Point(x, Top), new Point(x, Top + PlotHeight));
        }
        var endX = X(vm.Length);
        if (endX < bounds.Width)
            context.FillRectangle(new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)), new Rect(endX, 0, bounds.Width - endX, bounds.Height));

        if (vm.Row is null)
        {
            DrawCentered(context, "Choose an envelope target.");
            return;
        }

        var points = DisplayPoints(vm);
        var accent = Res("Nd.Brush.Accent", Brushes.Orange);
        var line = new Pen(vm.Enabled ? accent : Brushes.Gray, 1.5);
        if (points.Count == 0)
        {
            // No lane yet: the static value as a dashed guide.
            var y = Y(vm.Row.StaticValue);
            context.DrawLine(new Pen(Brushes.Gray, 1, new DashStyle([4, 4], 0)), new Point(0, y), new Point(bounds.Width, y));
        }
        else
        {
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(new Point(0, Y(points[0].Value)), false);
                for (var i = 0; i < points.Count; i++)
                {
                    var p = new Point(X(points[i].Beat), Y(points[i].Value));
                    if (vm.Row.Stepped && i > 0) g.LineTo(new Point(p.X, Y(points[i - 1].Value)));
                    else if (i > 0 && Math.Abs(points[i - 1].Curve) > 1e-6)
                    {
                        // A curved segment bends towards its start (curve > 0) or end (curve < 0).
                        var a = new Point(X(points[i - 1].Beat), Y(points[i - 1].Value));
                        var bend = (points[i - 1].Curve + 1) / 2;
                        g.QuadraticBezierTo(new Point(a.X + (p.X - a.X) * bend, a.Y + (p.Y - a.Y) * (1 - bend)), p);
                        continue;
                    }
                    g.LineTo(p);
                }
                g.LineTo(new Point(Math.Max(bounds.Width, X(vm.Length)), Y(points[^1].Value)));
                g.EndFigure(false);
            }
            context.DrawGeometry(null, line, geometry);
            for (var i = 0; i < points.Count; i++)
            {
                var center = new Point(X(points[i].Beat), Y(points[i].Value));
                var selected = i == (_dragIndex >= 0 ? _dragIndex : vm.SelectedIndex);
                context.DrawEllipse(selected ? Brushes.White : accent, new Pen(Brushes.Black, 1), center, PointRadius, PointRadius);
            }
        }

        // Playhead.
        var playX = X(vm.Playhead);
        if (playX >= 0 && playX <= bounds.Width)
            context.DrawLine(new Pen(Brushes.White, 1), new Point(playX, 0), new Point(playX, bounds.Height));

        var label = new FormattedText(vm.TargetName, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, Typeface.Default, 10, Brushes.Gray);
        context.DrawText(label, new Point(4, bounds.Height - label.Height - 2));
    }

    void DrawCentered(DrawingContext context, string text)
    {
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, Typeface.Default, 11, Brushes.Gray);
        context.DrawText(formatted, new Point((Bounds.Width - formatted.Width) / 2, (Bounds.Height - formatted.Height) / 2));
    }

    /// <summary>The lane's points, with the point being dragged shown where the pointer has it.</summary>
    IReadOnlyList<AutomationPoint> DisplayPoints(SessionEnvelopeViewModel vm)
    {
        var points = vm.Points;
        if (_dragIndex < 0 || _dragIndex >= points.Count || _dragAt is not { } at) return points;
        var (beat, value) = Place(at);
        return points.SetItem(_dragIndex, points[_dragIndex] with { Beat = beat, Value = value })
            .OrderBy(p => p.Beat).ToList();
    }

    /// <summary>The beat (clamped to the clip, snapped when Snap is on) and value under a point.</summary>
    (double Beat, double Value) Place(Point at)
    {
        var beat = BeatAt(at.X);
        if (_view is { Snap: true } view) beat = view.SnapBeat(beat);
        return (Math.Clamp(beat, 0, _vm?.Length ?? 0), ValueAt(at.Y));
    }

    int HitPoint(Point at)
    {
        if (_vm is null) return -1;
        var points = _vm.Points;
        for (var i = points.Count - 1; i >= 0; i--)
        {
            var center = new Point(X(points[i].Beat), Y(points[i].Value));
            if (Math.Abs(center.X - at.X) <= PointRadius + 3 && Math.Abs(center.Y - at.Y) <= PointRadius + 3) return i;
        }
        return -1;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        if (_vm is not { Editable: true } vm) return;
        var at = e.GetPosition(this);
        if (at.Y < Top - 4) return;
        var hit = HitPoint(at);
        var properties = e.GetCurrentPoint(this).Properties;
        if (properties.IsRightButtonPressed)
        {
            if (hit >= 0) { vm.Select(hit); vm.DeleteSelected(); }
            e.Handled = true;
            return;
        }
        if (!properties.IsLeftButtonPressed) return;
        if (hit >= 0)
        {
            vm.Select(hit);
            _dragIndex = hit;
            _dragAt = null;
            e.Pointer.Capture(this);
        }
        else if (vm.View.DrawMode || e.ClickCount >= 2)
        {
            var (beat, value) = Place(at);
            vm.SetPoints(vm.Points.Add(new AutomationPoint(beat, value)).OrderBy(p => p.Beat), beat);
        }
        else vm.Select(-1);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragIndex < 0) return;
        _dragAt = e.GetPosition(this);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragIndex < 0) return;
        var index = _dragIndex;
        var at = _dragAt;
        _dragIndex = -1;
        _dragAt = null;
        e.Pointer.Capture(null);
        if (at is { } moved && _vm is { } vm && index == vm.SelectedIndex)
        {
            var (beat, value) = Place(moved);
            vm.MoveSelected(beat, value);
        }
        InvalidateVisual();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        _dragIndex = -1;
        _dragAt = null;
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (_view is null) return;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            _view.ZoomAround(e.GetPosition(this).X, e.Delta.Y > 0 ? 1.25 : 0.8);
        else
            _view.OffsetBeats -= (e.Delta.Y + e.Delta.X) * 40 / _view.PixelsPerBeat;
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key is Key.Delete or Key.Back && _vm is { HasPoint: true } vm)
        {
            vm.DeleteSelected();
            e.Handled = true;
        }
    }
}
