/*
 * Draws and drives a vertical fader from 0 at the bottom to 1 at the top, defaulting to 1. As with
 * the crossfader, pointer, keyboard and typed input only raise ValueChanging with a proposed
 * value, and Value is left for the owner to set. A disabled fader ignores presses and draws its
 * fill grey. ValueAt and Render share the same 5-pixel top inset and thumb-height track, so a
 * click maps to the point where the thumb is drawn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// Vertical channel fader, 0..1. Emits changes via <see cref="ValueChanging"/>.
public sealed class DjFader : Control, INumericEntryTarget
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<DjFader, double>(nameof(Value), 1.0);

    static DjFader()
    {
        AffectsRender<DjFader>(ValueProperty, IsFocusedProperty);
        FocusableProperty.OverrideDefaultValue<DjFader>(true);
    }

    /// <summary>
    /// Fill and focused-outline colour; as a plain property, setting it does not itself request a
    /// redraw.
    /// </summary>
    public Color Accent { get; set; } = Color.Parse("#03C3D5");
    public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public event EventHandler<double>? ValueChanging;

    private bool _dragging;
    private double _beforeClick = double.NaN;

    public DjFader()
    {
        Cursor = new(StandardCursorType.SizeNorthSouth);
    }

    /// <summary>
    /// Same percent round trip as the crossfader, but the accepted value is clamped to 0..1.
    /// </summary>
    public bool BeginNumericEntry(string? typed = null) => NumericEntry.Open(this, new NumericField(
        (Value * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%",
        text => NumericInput.Parse(text, "%", null) is { } percent ? percent / 100 : null,
        value => ValueChanging?.Invoke(this, Math.Clamp(value, 0, 1)), null), typed);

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
            // Backspace or Delete proposes full level, 1, matching the reset click.
            ValueChanging?.Invoke(this, 1);
            e.Handled = true;
        }
    }

    private const double Thumb = 10;

    /// <summary>
    /// Inverts Render's track: y = 5 maps to 1, and y = 5 plus the height minus one thumb maps to
    /// 0. For a 110-high control, y = 55 gives 1 - 50/100 = 0.5; points outside the track clamp to
    /// 0..1.
    /// </summary>
    private double ValueAt(double y) =>
        Math.Clamp(1 - (y - 5) / Math.Max(1, Bounds.Height - Thumb), 0, 1);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Presses while disabled are ignored before any focus, handling or capture.
        if (!IsEffectivelyEnabled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        Focus();
        if (NumericEntry.IsResetClick(e))
        {
            ValueChanging?.Invoke(this, 1);
            return;
        }
        if (NumericEntry.IsTypeGesture(e))
        {
            // Restores the value from before the first click of the double click, undoing the jump
            // its drag made.
            if (e.ClickCount == 2 && double.IsFinite(_beforeClick)) ValueChanging?.Invoke(this, _beforeClick);
            BeginNumericEntry();
            return;
        }
        _beforeClick = Value;
        _dragging = true;
        e.Pointer.Capture(this);
        ValueChanging?.Invoke(this, ValueAt(e.GetPosition(this).Y));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging)
        {
            _beforeClick = double.NaN;
            ValueChanging?.Invoke(this, ValueAt(e.GetPosition(this).Y));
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
        // Track.
        var track = new Rect(b.Width / 2 - 2, 5, 4, Math.Max(1, b.Height - Thumb));
        ctx.FillRectangle(DjTheme.Brush(this, "Nd.Brush.ControlBg", Brushes.Black), track);
        // The fill runs from the thumb's y down to the track bottom, so Value 1 fills the whole
        // track and 0 leaves it empty.
        var y = 5 + (1 - Value) * track.Height;
        ctx.FillRectangle(new SolidColorBrush(IsEffectivelyEnabled ? Accent : Colors.Gray),
            new Rect(track.X, y, track.Width, track.Bottom - y));
        // Scale ticks.
        for (var i = 0; i <= 4; i++)
        {
            // Five ticks at 0, 25, 50, 75 and 100 % of the track height, snapped to pixel centres.
            var ty = Math.Round(5 + track.Height * i / 4) + 0.5;
            ctx.DrawLine(new Pen(DjTheme.Brush(this, "Nd.Brush.DeviceTextDisabled", Brushes.Gray)), new Point(0, ty), new Point(4, ty));
        }
        // Thumb cap.
        var thumb = new Rect(1, y - 5, b.Width - 2, Thumb);
        ctx.DrawRectangle(DjTheme.Brush(this, "Nd.Brush.DeviceText", Brushes.LightGray),
            new Pen(IsFocused ? new SolidColorBrush(Accent) : DjTheme.Brush(this, "Nd.Brush.ControlFrame", Brushes.Black), 1), thumb, 2, 2);
        ctx.DrawLine(new Pen(DjTheme.Brush(this, "Nd.Brush.ControlFrame", Brushes.Black), 1), new Point(thumb.X + 2, y), new Point(thumb.Right - 2, y));
    }
}
