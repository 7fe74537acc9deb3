/*
 * Draws and drives a horizontal crossfader whose value runs from -1 through 0 at the track centre
 * to +1. Pointer presses, drags, keys and typed percentages never assign Value here; each only
 * raises ValueChanging with a proposed value, leaving the owner to write Value back. A plain press
 * records the current value and starts a captured drag; a later type-gesture double click restores
 * that recorded value before opening numeric entry, and any drag movement clears it. Render draws
 * the same track geometry that ValueAt inverts, so a click lands where the thumb is drawn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// Horizontal crossfader, -1 (A) .. 0 (center) .. +1 (B). The fill shifts the accent color.
public sealed class DjCrossfader : Control, INumericEntryTarget
{
    /// <summary>
    /// Registered without a default, so a new crossfader starts at 0, the centre.
    /// </summary>
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<DjCrossfader, double>(nameof(Value));

    static DjCrossfader()
    {
        // Redraw on value or focus changes, since focus changes the thumb outline colour.
        AffectsRender<DjCrossfader>(ValueProperty, IsFocusedProperty);
        // Focusable by default so the keyboard handling in OnKeyDown can receive keys.
        FocusableProperty.OverrideDefaultValue<DjCrossfader>(true);
    }

    public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public event EventHandler<double>? ValueChanging;

    private bool _dragging;
    /// <summary>
    /// NaN means there is nothing to restore; a plain press sets it to the pre-press value and drag
    /// motion clears it again.
    /// </summary>
    private double _beforeClick = double.NaN;

    public DjCrossfader()
    {
        Cursor = new(StandardCursorType.SizeWestEast);
    }

    /// <summary>
    /// Shows the value as a percent, so -0.25 becomes "-25%"; parsed text is divided by 100, and
    /// the accepted value is clamped to -1..1 before being raised, so typing 150 proposes 1.
    /// </summary>
    public bool BeginNumericEntry(string? typed = null) => NumericEntry.Open(this, new NumericField(
        (Value * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%",
        text => NumericInput.Parse(text, "%", null) is { } percent ? percent / 100 : null,
        value => ValueChanging?.Invoke(this, Math.Clamp(value, -1, 1)), null), typed);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Enter)
        {
            BeginNumericEntry();
            e.Handled = true;
        }
        else if (e.Key is Key.Back or Key.Delete)
        {
            // Backspace or Delete proposes the centre, the same value as a reset click.
            ValueChanging?.Invoke(this, 0);
            e.Handled = true;
        }
    }

    private const double Thumb = 14;

    /// <summary>
    /// Inverts the render geometry, where the track starts half a thumb in and spans the width
    /// minus one thumb. For a 214-wide control, x = 7 gives -1, x = 107 gives 0 and x = 207 gives
    /// +1; Math.Max keeps a control narrower than the thumb from dividing by zero or a negative.
    /// </summary>
    private double ValueAt(double x) =>
        Math.Clamp((x - Thumb / 2) / Math.Max(1, Bounds.Width - Thumb) * 2 - 1, -1, 1);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        Focus();
        // A reset click proposes the centre and starts no drag.
        if (NumericEntry.IsResetClick(e))
        {
            ValueChanging?.Invoke(this, 0);
            return;
        }
        if (NumericEntry.IsTypeGesture(e))
        {
            // The first click of a double click already started a drag and moved the value, so
            // restoring _beforeClick undoes that jump before typing.
            if (e.ClickCount == 2 && double.IsFinite(_beforeClick)) ValueChanging?.Invoke(this, _beforeClick);
            BeginNumericEntry();
            return;
        }
        _beforeClick = Value;
        _dragging = true;
        // Capture keeps move and release events arriving after the pointer leaves the control.
        e.Pointer.Capture(this);
        ValueChanging?.Invoke(this, ValueAt(e.GetPosition(this).X));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging)
        {
            // Motion turns the press into a real drag, so a following double click must not
            // restore the old value.
            _beforeClick = double.NaN;
            ValueChanging?.Invoke(this, ValueAt(e.GetPosition(this).X));
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
        e.Pointer.Capture(null);
    }

    public override void Render(DrawingContext ctx)
    {
        var b = Bounds.Size;
        var track = new Rect(Thumb / 2, b.Height / 2 - 2, Math.Max(1, b.Width - Thumb), 4);
        ctx.FillRectangle(DjTheme.Brush(this, "Nd.Brush.ControlBg", Brushes.Black), track);
        // Snapped to a pixel centre (+0.5) so the one-pixel centre line stays crisp.
        var center = Math.Round(track.Center.X) + 0.5;
        ctx.DrawLine(new Pen(DjTheme.Brush(this, "Nd.Brush.DeviceTextDisabled", Brushes.Gray)), new Point(center, 2), new Point(center, b.Height - 2));
        // Same mapping as ValueAt in reverse: -1 lands on the track's left end and +1 on its right
        // end.
        var cx = track.X + (Value + 1) / 2 * track.Width;
        // Accent 0 fills from the left end to whichever of thumb and centre is further left, and
        // accent 1 fills from whichever is further right to the right end. The stretch between
        // thumb and centre stays unfilled, so at Value 0 the two fills meet at the centre.
        ctx.FillRectangle(new SolidColorBrush(DjTheme.Accent(this, 0)), new Rect(track.X, track.Y, Math.Max(0, Math.Min(cx, center) - track.X), track.Height));
        ctx.FillRectangle(new SolidColorBrush(DjTheme.Accent(this, 1)),
            new Rect(Math.Max(cx, center), track.Y, Math.Max(0, track.Right - Math.Max(cx, center)), track.Height));
        var thumb = new Rect(cx - Thumb / 2, 1, Thumb, b.Height - 2);
        ctx.DrawRectangle(DjTheme.Brush(this, "Nd.Brush.DeviceText", Brushes.LightGray),
            new Pen(IsFocused ? new SolidColorBrush(DjTheme.Accent(this, 0)) : DjTheme.Brush(this, "Nd.Brush.ControlFrame", Brushes.Black), 1), thumb, 2, 2);
        ctx.DrawLine(new Pen(DjTheme.Brush(this, "Nd.Brush.ControlFrame", Brushes.Black), 1), new Point(cx, thumb.Y + 3), new Point(cx, thumb.Bottom - 3));
    }
}
