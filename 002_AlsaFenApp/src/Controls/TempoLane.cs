/*
 * Draws the project's tempo map as a horizontal lane and lets the user edit it with the pointer
 * and keyboard. Beats map to x through the view model's timeline, and BPM maps to y through a
 * range derived from every point's tempo values. A press hit-tests points and Bezier handles, then
 * opens a context menu, opens numeric entry, or starts a drag that holds a gesture from
 * BeginGesture. Moves send "tempo.movePoint" or "tempo.setCurve" commands, and release, capture
 * loss, Escape or detaching calls End. A drag is dropped without disposing its gesture once the
 * session's ProjectGeneration differs from the one captured at press.
 */
using System.ComponentModel;
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Controls;

public sealed class TempoLane : Control
{
    private MainViewModel? _vm;
    /// <summary>
    /// 0 while dragging a point, 1 or 2 while dragging the first or second Bezier control handle of
    /// the grabbed segment.
    /// </summary>
    private int _handle;
    /// <summary>
    /// ProjectGeneration captured at press; every move and session change compares against it to
    /// detect that the project was replaced mid-drag.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Project reference at press; Escape compares it by reference to tell whether the drag changed
    /// anything.
    /// </summary>
    private Project? _before;
    /// <summary>
    /// The point as it was at press. Moves add the total pointer offset to its original values, so
    /// each command is absolute rather than cumulative.
    /// </summary>
    private TempoMapPoint? _drag;
    private Point _press;
    /// <summary>
    /// Open gesture from BeginGesture; disposing it closes the gesture, while End(true) drops it
    /// undisposed.
    /// </summary>
    private IDisposable? _gesture;
    /// <summary>
    /// Id of the selected point, used by Delete and to pick which Bezier segment shows handles.
    /// </summary>
    private ulong? _selected;

    public TempoLane() { Focusable = true; ClipToBounds = true; Height = 48; }
    protected override void OnDataContextChanged(EventArgs e) { base.OnDataContextChanged(e); Subscribe(DataContext as MainViewModel); }
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) { base.OnAttachedToVisualTree(e); Subscribe(DataContext as MainViewModel); }
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    { End(_vm is not null && _generation != _vm.Session.ProjectGeneration); Subscribe(null); base.OnDetachedFromVisualTree(e); }
    /// <summary>
    /// Re-subscribing to the same view model does nothing; otherwise handlers move to the new one
    /// and the lane repaints.
    /// </summary>
    private void Subscribe(MainViewModel? vm) { if (_vm == vm) return; if (_vm != null) { _vm.Session.Changed -= Changed; _vm.Timeline.PropertyChanged -= TimelineChanged; } _vm = vm; if (vm != null) { vm.Session.Changed += Changed; vm.Timeline.PropertyChanged += TimelineChanged; } Changed(null, EventArgs.Empty); }
    /// <summary>
    /// A live gesture on a replaced project is abandoned and the selection cleared, since the
    /// stored point ids may no longer exist.
    /// </summary>
    private void Changed(object? s, EventArgs e) { var vm = _vm; if (vm is not null && _gesture is not null && _generation != vm.Session.ProjectGeneration) { End(true); _selected = null; } InvalidateVisual(); }
    private void TimelineChanged(object? s, PropertyChangedEventArgs e) => InvalidateVisual();
    /// <summary>
    /// Looks up the theme resource "Nd.Brush.&lt;name&gt;" and falls back to gray.
    /// </summary>
    private IBrush Brush(string n) => this.TryFindResource("Nd." + "Brush." + n, ActualThemeVariant, out var r) && r is IBrush b ? b : Brushes.Gray;
    private (double Min, double Max) Range
    {
        get
        {
            // Each point contributes its Bpm and both control BPMs, with a missing control BPM
            // counting as the point's own Bpm.
            var values = _vm?.Session.Project.TempoMap.Points.SelectMany(p => new[] { p.Bpm, p.Control1Bpm ?? p.Bpm, p.Control2Bpm ?? p.Bpm }).ToArray() ?? new[] { 120d };
            // Pads by 20 BPM, then keeps the bottom in [20, 60] and the top in [180, 999]. Points
            // at 100 and 140 give (60, 180); a point at 300 raises the top to 320.
            return (Math.Max(20, Math.Min(60, values.DefaultIfEmpty(120).Min() - 20)),
                    Math.Min(999, Math.Max(180, values.DefaultIfEmpty(120).Max() + 20)));
        }
    }
    /// <summary>
    /// The last point is skipped because it has no following segment. The selected point wins if it
    /// is Bezier, otherwise the first Bezier point, so handles can show with nothing selected.
    /// </summary>
    private TempoMapPoint? SelectedCurve => _vm?.Session.Project.TempoMap.Points.Take(Math.Max(0, _vm.Session.Project.TempoMap.Points.Count - 1)).FirstOrDefault(p => p.Id == _selected && p.Shape == TempoShape.Bezier) ?? _vm?.Session.Project.TempoMap.Points.Take(Math.Max(0, _vm.Session.Project.TempoMap.Points.Count - 1)).FirstOrDefault(p => p.Shape == TempoShape.Bezier);
    /// <summary>
    /// Expects id to exist and not be the last point. The control x values are fractions of the
    /// segment, so with a at beat 4, b at beat 8 and c1x 0.25 the handle sits at beat 5.
    /// </summary>
    public Point HandlePosition(ulong id, int handle)
    {
        var points = _vm!.Session.Project.TempoMap.Points;
        int index = points.FindIndex(p => p.Id == id);
        var a = points[index]; var b = points[index + 1];
        var (c1x, c1bpm, c2x, c2bpm) = a.Controls(b.Bpm);
        return new Point(_vm.Timeline.X(a.Beat + (b.Beat - a.Beat) * (handle == 1 ? c1x : c2x)), Y(handle == 1 ? c1bpm : c2bpm));
    }
    private static double Distance(Point a, Point b) => new Vector(a.X - b.X, a.Y - b.Y).Length;
    /// <summary>
    /// Linear and inverted so that higher BPM sits higher, with 6px margins. For height 48 and
    /// range 60..180, 120 BPM lands at 48 - 6 - 0.5 * 36 = 24. Max(1, …) keeps the span positive on
    /// very short lanes.
    /// </summary>
    private double Y(double bpm) => Bounds.Height - 6 - ((bpm - Range.Min) / (Range.Max - Range.Min) * Math.Max(1, Bounds.Height - 12));
    public Point PointPosition(TempoMapPoint point) => new(_vm?.Timeline.X(point.Beat) ?? 0, Y(point.Bpm));
    public override void Render(DrawingContext c)
    {
        c.FillRectangle(Brush("Panel"), new Rect(Bounds.Size));
        var vm = _vm; if (vm is null) return;
        var points = vm.Session.Project.TempoMap.Points;
        var pen = new Pen(Brush("Accent"), 1.5);
        for (int i = 0; i < points.Count; i++)
        {
            var p = PointPosition(points[i]);
            double next = i + 1 < points.Count ? PointPosition(points[i + 1]).X : Bounds.Width;
            // Step segments and the last point draw a flat line to the next point's x, or to the
            // right edge for the last point.
            if (points[i].Shape == TempoShape.Step || i + 1 == points.Count) c.DrawLine(pen, p, new Point(next, p.Y));
            else
            {
                // Curves are clipped to the visible width plus 4px and sampled about every 8px,
                // between 1 and 128 pieces. A 100px segment gives 13 pieces.
                double left = Math.Max(-4, p.X), right = Math.Min(Bounds.Width + 4, next);
                int parts = Math.Clamp((int)Math.Ceiling(Math.Max(0, right - left) / 8), 1, 128);
                // Samples come from BpmAt at the beat under each x, so the drawn curve follows the
                // model's interpolation rather than the handle geometry.
                var previous = new Point(left, Y(vm.Session.Project.TempoMap.BpmAt(vm.Timeline.Beat(left), vm.Tempo)));
                for (int part = 1; part <= parts && right > left; part++)
                {
                    double x = left + ((right - left) * part / parts);
                    var current = new Point(x, Y(vm.Session.Project.TempoMap.BpmAt(vm.Timeline.Beat(x), vm.Tempo)));
                    c.DrawLine(pen, previous, current); previous = current;
                }
            }
            // Draws the vertical riser from the previous step level up or down to this point.
            if (i > 0 && points[i - 1].Shape == TempoShape.Step) c.DrawLine(pen, new Point(p.X, PointPosition(points[i - 1]).Y), p);
            // Off-screen points still get their lines but skip the dot and label.
            if (p.X < -5 || p.X > Bounds.Width + 5) continue;
            c.DrawEllipse(Brush("Accent"), null, p, 3.5, 3.5);
            c.DrawText(new FormattedText(points[i].Bpm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                AlsaFen.App.Themes.Typography.Regular, 9, Brush("TextDim")), new Point(p.X + 6, Math.Clamp(p.Y - 12, 0, Math.Max(0, Bounds.Height - 14))));
        }
        var selected = SelectedCurve;
        if (selected is not null)
        {
            int index = points.FindIndex(p => p.Id == selected.Id);
            var handle1 = HandlePosition(selected.Id, 1); var handle2 = HandlePosition(selected.Id, 2);
            var guide = new Pen(Brush("TextDim"), 1);
            // Guide lines run from the segment's start to handle 1 and from its end point to
            // handle 2.
            c.DrawLine(guide, PointPosition(selected), handle1); c.DrawLine(guide, PointPosition(points[index + 1]), handle2);
            foreach (var h in new[] { handle1, handle2 }) c.DrawRectangle(Brush("Panel"), pen, new Rect(h.X - 3, h.Y - 3, 6, 6));
        }
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var vm = _vm; if (vm is null) return;
        var at = e.GetPosition(this);
        Focus();
        // Takes the last point within 8px, so a later point wins when two overlap.
        var hit = vm.Session.Project.TempoMap.Points.LastOrDefault(p => Distance(PointPosition(p), at) < 8);
        var selected = SelectedCurve;
        // Handles are only hit-tested on the curve that is currently showing them.
        int handle = selected is not null && Distance(HandlePosition(selected.Id, 1), at) < 8 ? 1
            : selected is not null && Distance(HandlePosition(selected.Id, 2), at) < 8 ? 2 : 0;
        var properties = e.GetCurrentPoint(this).Properties;
        if (properties.IsRightButtonPressed)
        {
            var menu = new ContextMenu();
            // Menu items check this generation when clicked and do nothing if the project changed
            // while the menu was open.
            var generation = vm.Session.ProjectGeneration;
            void Item(string name, Action action)
            {
                var item = new MenuItem { Header = name };
                item.Click += (_, _) => { if (generation == vm.Session.ProjectGeneration) action(); };
                menu.Items.Add(item);
            }
            Item("Add Tempo Point", () => vm.Execute("tempo.addPoint", new JsonObject { ["beat"] = vm.Timeline.SnapBeat(vm.Timeline.Beat(at.X)), ["bpm"] = vm.Tempo }));
            // The point at beat 0 cannot be deleted here, by the Delete key, or moved off beat 0
            // by dragging.
            if (hit is not null && hit.Beat > 0) Item("Delete Tempo Point", () => vm.Execute("tempo.removePoint", new JsonObject { ["id"] = hit.Id }));
            // The segment comes from the grabbed handle's curve, else the hit point, else the last
            // point starting at or before the clicked beat.
            var segment = handle > 0 ? selected! : hit ?? vm.Session.Project.TempoMap.Points.LastOrDefault(p => p.Beat <= vm.Timeline.Beat(at.X));
            // The final point is excluded by reference because it has no next point to transition
            // to.
            if (segment is not null && segment != vm.Session.Project.TempoMap.Points.LastOrDefault())
            {
                _selected = segment.Id;
                var transition = new MenuItem { Header = "Transition to next point" };
                foreach (var shape in Enum.GetValues<TempoShape>())
                {
                    var item = new MenuItem { Header = shape.ToString(), IsChecked = segment.Shape == shape };
                    item.Click += (_, _) => { if (generation == vm.Session.ProjectGeneration) vm.Execute("tempo.movePoint", new JsonObject { ["id"] = segment.Id, ["shape"] = shape.ToString() }); };
                    transition.Items.Add(item);
                }
                menu.Items.Add(transition);
                if (segment.Shape == TempoShape.Bezier) Item("Reset Bezier handles", () => vm.Execute("tempo.setCurve", new JsonObject { ["id"] = segment.Id, ["reset"] = true }));
            }
            Item("Tempo Map…", () => { if (TopLevel.GetTopLevel(this) is Window owner) AlsaFen.App.Views.TempoMapWindow.ShowFor(owner, vm); });
            menu.Open(this);
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (!properties.IsLeftButtonPressed) return;
        // Grabbing a handle turns the drag onto that curve's start point.
        if (handle > 0) { hit = selected; _handle = handle; } else _handle = 0;
        if (e.ClickCount == 2 && hit is null)
        {
            // The new point takes the BPM the map already has at that beat, so the tempo curve
            // keeps its shape.
            vm.Execute("tempo.addPoint", new JsonObject { ["beat"] = vm.Timeline.SnapBeat(vm.Timeline.Beat(at.X)), ["bpm"] = vm.Session.Project.TempoMap.BpmAt(vm.Timeline.Beat(at.X), vm.Tempo) });
            e.Handled = true;
            return;
        }
        if (hit is not null && handle == 0 && NumericEntry.IsTypeGesture(e))
        {
            ulong id = hit.Id;
            _selected = id;
            // Each committed field runs in its own gesture; BPM is rounded to two decimals and
            // clamped to 20..999.
            NumericEntry.Open(this, [
                new NumericField(hit.Bpm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), t => Core.Model.NumericInput.Parse(t, "bpm"), bpm => { using (vm.BeginGesture("Move Tempo Point")) vm.Execute("tempo.movePoint", new JsonObject { ["id"] = id, ["bpm"] = Math.Clamp(Math.Round(bpm, 2), 20, 999) }); }, "BPM"),
                new NumericField(MusicalPosition.FromBeats(hit.Beat, vm.Session.Project.TimeSignature).ToString(), t => MusicalPosition.Parse(t, vm.Session.Project.TimeSignature), beat => { using (vm.BeginGesture("Move Tempo Point")) vm.Execute("tempo.movePoint", new JsonObject { ["id"] = id, ["beat"] = beat }); }, "Position")
            ], at: new Rect(at - new Point(32, 10), new Size(64, 20)));
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (hit is null)
        {
            // A click on empty space selects the segment under the pointer.
            var automatic = vm.Session.Project.TempoMap.Points.LastOrDefault(p => p.Beat <= vm.Timeline.Beat(at.X));
            _selected = automatic?.Id;
            InvalidateVisual();
            return;
        }
        _selected = hit.Id;
        _drag = hit; _press = at; _generation = vm.Session.ProjectGeneration; _before = vm.Session.Project; _gesture = vm.BeginGesture(_handle > 0 ? "Edit Tempo Bezier" : "Move Tempo Point");
        e.Pointer.Capture(this); e.Handled = true;
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var vm = _vm;
        if (vm is null || _drag is not { } point) return;
        // A replaced project abandons the drag so no command targets stale ids.
        if (_generation != vm.Session.ProjectGeneration) { End(true); return; }
        var delta = e.GetPosition(this) - _press;
        if (_handle > 0)
        {
            var points = vm.Session.Project.TempoMap.Points; int index = points.FindIndex(p => p.Id == point.Id);
            if (index < 0 || index + 1 >= points.Count) { End(); return; }
            var target = points[index + 1];
            var (c1x, c1bpm, c2x, c2bpm) = point.Controls(target.Bpm);
            // Horizontal pixels become a fraction of the segment: at 20 pixels per beat on a
            // 4-beat segment, 40px adds 0.5, and the result is clamped to 0..1.
            double nx = Math.Clamp((_handle == 1 ? c1x : c2x) + delta.X / vm.Timeline.PixelsPerBeat / (target.Beat - point.Beat), 0, 1);
            // One BPM per pixel, 0.1 with Shift; dragging up raises the tempo.
            double nb = Math.Clamp(Math.Round((_handle == 1 ? c1bpm : c2bpm) - delta.Y * (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? .1 : 1), 2), 20, 999);
            vm.Execute("tempo.setCurve", new JsonObject { ["id"] = point.Id, [_handle == 1 ? "control1X" : "control2X"] = nx, [_handle == 1 ? "control1Bpm" : "control2Bpm"] = nb });
            e.Handled = true;
            return;
        }
        // The point at beat 0 stays pinned; others cannot go below beat 0.
        double beat = point.Beat == 0 ? 0 : Math.Max(0, point.Beat + delta.X / vm.Timeline.PixelsPerBeat);
        // Alt turns snapping off.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Alt)) beat = vm.Timeline.SnapBeat(beat);
        double bpm = Math.Clamp(Math.Round(point.Bpm - delta.Y * (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? .1 : 1), 2), 20, 999);
        vm.Execute("tempo.movePoint", new JsonObject { ["id"] = point.Id, ["beat"] = beat, ["bpm"] = bpm });
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    { base.OnPointerReleased(e); End(); e.Pointer.Capture(null); }
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    { base.OnPointerCaptureLost(e); End(); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape && _gesture is { } gesture)
        {
            var vm = _vm;
            if (vm is not null)
            {
                // A drag counts as changed only if the project reference moved and it is still the
                // same generation.
                bool changed = vm.Session.Project != _before && _generation == vm.Session.ProjectGeneration;
                if (changed && _drag is { } p)
                {
                    // Writes the press-time values back before End closes the gesture; edit.undo
                    // then runs if the session can undo.
                    if (_handle > 0) vm.Execute("tempo.setCurve", new JsonObject { ["id"] = p.Id, ["reset"] = true, ["control1X"] = p.Control1X, ["control1Bpm"] = p.Control1Bpm, ["control2X"] = p.Control2X, ["control2Bpm"] = p.Control2Bpm });
                    else vm.Execute("tempo.movePoint", new JsonObject { ["id"] = p.Id, ["beat"] = p.Beat, ["bpm"] = p.Bpm, ["shape"] = p.Shape.ToString() });
                }
                End();
                if (changed && vm.Session.CanUndo) vm.Execute("edit.undo");
                e.Handled = true;
                return;
            }
        }
        if (e.Key is Key.Delete or Key.Back)
        {
            var vm = _vm;
            // The selection is cleared even when nothing is removed, such as for the beat-0 point.
            if (vm is not null && _selected is { } id && vm.Session.Project.TempoMap.Points.Any(p => p.Id == id && p.Beat > 0))
                vm.Execute("tempo.removePoint", new JsonObject { ["id"] = id });
            _selected = null;
            e.Handled = true;
        }
    }
    /// <summary>
    /// Clears all drag state. An abandoned gesture is dropped without Dispose; otherwise disposing
    /// closes it.
    /// </summary>
    private void End(bool abandoned = false) { _drag = null; _handle = 0; _before = null; var g = _gesture; _gesture = null; if (!abandoned) g?.Dispose(); }
}
