/*
 * A focusable Avalonia control that draws the ParamViewModel held in its DataContext as a
 * horizontal fill bar and edits it by dragging, a reset click, keys or typed entry. Observe keeps
 * one PropertyChanged subscription and moves it whenever the DataContext or visual-tree attachment
 * changes, so every view-model change triggers a redraw. Position and Apply convert between the
 * parameter's Min..Max range and a 0..1 bar position. Each edit runs inside a handle from
 * BeginGesture, which is disposed when a drag ends, pointer capture is lost or the control leaves
 * the tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>Horizontal bar that shows and edits a single parameter. Dragging changes the value; Shift gives finer steps.
/// Pan values are drawn from the centre.</summary>
public sealed class ParameterBar : Control, INumericEntryTarget
{
    ParamViewModel? _observed;
    /// <summary>
    /// Gesture handle held open for the length of a press or drag; End disposes and clears it.
    /// </summary>
    IDisposable? _gesture;
    bool _dragging;
    /// <summary>
    /// Pointer X and bar position recorded at press, so a drag moves the value relative to where it
    /// started instead of jumping to the click point.
    /// </summary>
    double _startX, _startPosition;

    ParamViewModel? Param => DataContext as ParamViewModel;

    public ParameterBar() { Height = 18; Focusable = true; MidiMap.SetControl(this, "param"); }

    protected override void OnDataContextChanged(EventArgs e) { base.OnDataContextChanged(e); Observe(); }
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) { base.OnAttachedToVisualTree(e); Observe(); }
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // End runs first so any open gesture is closed before the subscription is dropped.
        End(null); Observe(detach: true); base.OnDetachedFromVisualTree(e);
    }

    void Observe(bool detach = false)
    {
        // The previous view model is unhooked before switching, so a replaced DataContext stops
        // triggering redraws here.
        if (_observed is not null) _observed.PropertyChanged -= Changed;
        _observed = detach ? null : Param;
        if (_observed is not null) _observed.PropertyChanged += Changed;
        InvalidateVisual();
    }

    void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => InvalidateVisual();

    /// <summary>
    /// Example: with Min -1 and Max 1, a value of 0 gives 0.5; values outside the range clamp to 0
    /// or 1.
    /// </summary>
    double Position(double value) { var p = Param; return p is null ? 0 : Math.Clamp((value - p.Info.Min) / (p.Info.Max - p.Info.Min), 0, 1); }
    void Apply(double position) { var p = Param; if (p is not null) p.SetValue(p.Info.Min + Math.Clamp(position, 0, 1) * (p.Info.Max - p.Info.Min)); }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || Param is not { } p) return;
        e.Handled = true;
        // P29: while a Mapping target is being chosen, assign this control rather than adjusting it.
        if (p.Owner is DeviceBoxViewModel box && box.Owner.ModulationMapSource.HasValue && box.Owner.TryMapModulation(p)) return;
        Focus();
        // S56: the type gesture opens keyboard entry.
        if (NumericEntry.IsTypeGesture(e)) { BeginNumericEntry(); return; }
        // A gesture left open by an earlier press is disposed before a new one begins.
        _gesture?.Dispose(); _gesture = p.BeginGesture();
        // Even a reset click opens and then closes a gesture, so the reset counts as one edit.
        if (NumericEntry.IsResetClick(e)) { p.SetValue(p.Info.DefaultValue); End(null); return; }
        _dragging = true; _startX = e.GetPosition(this).X; _startPosition = Position(p.Value);
        e.Pointer.Capture(this);
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_dragging) return;
        // The pixel offset is divided by the bar width (at least 1) and scaled by 0.1 while Shift
        // is held. Example: width 200 and a 50 px drag give +0.25, or +0.025 with Shift; Apply
        // clamps the sum to 0..1.
        Apply(_startPosition + ((e.GetPosition(this).X - _startX) / Math.Max(1, Bounds.Width)) * (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 0.1 : 1.0));
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e) { base.OnPointerReleased(e); End(e.Pointer); }
    /// <summary>
    /// Losing capture without a release still stops the drag and closes the gesture.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) { base.OnPointerCaptureLost(e); _dragging = false; End(null); }
    void End(IPointer? pointer) { _dragging = false; pointer?.Capture(null); _gesture?.Dispose(); _gesture = null; }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // P32: Backspace/Delete reset to the default value (closed gesture).
        if (Param is { } p && e.Key is Key.Back or Key.Delete)
        {
            // The using scope makes the reset a single, closed gesture.
            using var _g = p.BeginGesture();
            p.SetValue(p.Info.DefaultValue);
            e.Handled = true;
        }
        // Enter opens the keyboard entry (S56).
        else if (Param is not null && e.Key == Key.Enter) { BeginNumericEntry(); e.Handled = true; }
        else base.OnKeyDown(e);
    }

    /// <summary>P32/S56: opens keyboard entry for the parameter's value.</summary>
    public bool BeginNumericEntry(string? typed = null) =>
        Param is { } p
        && NumericEntry.Open(
            this,
            p.Info.Id == "pan"
                ? new NumericField(
                    TrackViewModel.FormatPan(p.Value),
                    TrackViewModel.ParsePan,
                    v => { using var _g = p.BeginGesture(); p.SetValue(v); },
                    p.Name)
                : NumericField.For(p, p.Name),
            typed);

    public override void Render(DrawingContext context)
    {
        IBrush Brush(string key, IBrush fallback) => this.TryFindResource(key, out var resource) && resource is IBrush brush ? brush : fallback;
        var p = Param;
        if (p is null) return;
        var field = Brush("Nd.Brush.Field", Brushes.Black);
        var accent = Brush("Nd.Brush.Accent", Brushes.Orange);
        var text = Brush("Nd.Brush.Text", Brushes.White);
        var bounds = new Rect(Bounds.Size);
        context.DrawRectangle(field, null, bounds, 2, 2);
        var position = Position(p.Value);
        // Pan fills outward from the middle: the rectangle starts at the smaller of centre and
        // position and is as wide as their distance, so a position of 0.3 fills from 0.3 to 0.5 of
        // the width.
        double center = p.Info.Id == "pan" ? .5 : 0;
        context.FillRectangle(accent, new Rect(Math.Min(center, position) * Bounds.Width, Bounds.Height - 3, Math.Abs(position - center) * Bounds.Width, 3));
        if (p.IsModulated)
        {
            // A thin vertical line marks the modulated value over the base fill.
            var x = Position(p.ModulatedValue!.Value) * Bounds.Width;
            context.DrawLine(new Pen(Brush("Nd.Brush.Solo", Brushes.Cyan)), new Point(x, 0), new Point(x, Bounds.Height));
        }
        if (p.Info.Id == "pan") context.DrawLine(new Pen(accent, .5), new Point(Bounds.Width / 2, Bounds.Height - 5), new Point(Bounds.Width / 2, Bounds.Height));
        var formatted = new FormattedText(Localization.T(p.Info.Id == "pan" ? "Pan " + TrackViewModel.FormatPan(p.Value) : "Gain " + p.Format(p.Value)), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Themes.Typography.Regular, 10, text);
        context.DrawText(formatted, new Point(4, (Bounds.Height - formatted.Height) / 2 - 1));
        // The outline is deflated by half a pixel so the 1-pixel pen stays inside the bounds.
        if (IsFocused) context.DrawRectangle(null, new Pen(accent), bounds.Deflate(.5), 2, 2);
    }
}
