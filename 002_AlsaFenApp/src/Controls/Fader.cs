using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Themes;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>
/// A vertical level fader along the fader taper, with a dB scale to the left of the rail.
/// </summary>
/// <remarks>
/// Drags are relative to the grab spot, so the thumb does not jump under the pointer; a
/// press away from the thumb jumps there. Shift makes the moves fine; double-click or a
/// command-click types a level.
/// </remarks>
public sealed class Fader : Control, INumericEntryTarget
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<Fader, double>(nameof(Value));
    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<Fader, double>(nameof(Maximum), 6);
    public static readonly StyledProperty<double> DefaultValueProperty =
        AvaloniaProperty.Register<Fader, double>(nameof(DefaultValue));

    public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double DefaultValue { get => GetValue(DefaultValueProperty); set => SetValue(DefaultValueProperty, value); }

    /// <summary>A new level in dB, raised while dragging and on commits.</summary>
    public event EventHandler<double>? ValueChanging;
    public event EventHandler? DragStarted;
    public event EventHandler? DragCompleted;

    private const double ThumbHeight = 18;
    private const double Inset = 9;

    /// <summary>
    /// Travel is the height minus one thumb. Keeping it at least 1 stops the divisions below from
    /// reaching zero.
    /// </summary>
    private double TravelHeight => Math.Max(1, Bounds.Height - ThumbHeight);
    private double MaxPosition => Decibels.ToFaderPosition(Maximum);

    private double PositionOf(double db)
    {
        // Above the ceiling the thumb parks at the top: the column marks the ceiling, and
        // a value above it is not representable there.
        if (MaxPosition <= 0) return 0;
        // The position is normalised to the ceiling's taper position, so the Maximum level maps to
        // 1 at the top of travel.
        return Decibels.ToFaderPosition(Math.Min(db, Maximum)) / MaxPosition;
    }
    /// <summary>
    /// Inset is half the thumb height, so the thumb centre runs from Inset at the top to Inset +
    /// TravelHeight at the bottom.
    /// </summary>
    private double YOf(double db) => Inset + (1 - PositionOf(db)) * TravelHeight;

    /// <summary>
    /// Positions outside the travel are clamped to 0..1, so a drag past either end stops at the
    /// floor or at Maximum.
    /// </summary>
    private double DbAt(double position) =>
        Math.Min(Decibels.FromFaderPosition(Math.Clamp(position, 0, 1) * MaxPosition), Maximum);

    // The scale's marks, loudest first.
    private static readonly double[] Marks =
        [6, 3, 0, -3, -6, -9, -12, -18, -24, -30, -40, -50, -60];

    private bool _dragging;
    private double _dragStartY, _dragStartPosition;
    private double? _beforeJump;
    private bool _moved;

    static Fader()
    {
        AffectsRender<Fader>(ValueProperty, MaximumProperty, IsFocusedProperty);
        FocusableProperty.OverrideDefaultValue<Fader>(true);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        Focus();
        if (NumericEntry.IsResetClick(e)) { Commit(DefaultValue); return; }
        // && binds tighter than ||, so a double-click opens entry only if the first press did not
        // drag, while a command-click always opens it. A jump made by that first press is undone
        // before entry opens.
        if (e.ClickCount == 2 && !_moved || NumericEntry.IsCommandClick(e))
        {
            if (e.ClickCount == 2 && _beforeJump is { } was) Commit(was);
            _beforeJump = null;
            BeginNumericEntry();
            return;
        }
        _moved = false;
        _beforeJump = null;
        _dragging = true;
        _dragStartY = point.Position.Y;
        var thumbY = YOf(Value);
        // A press within Inset of the thumb centre keeps its current position. A press elsewhere
        // starts from the pressed spot, and the thumb jumps there at once.
        _dragStartPosition = Math.Abs(point.Position.Y - thumbY) <= Inset
            ? PositionOf(Value)
            : 1 - (point.Position.Y - Inset) / TravelHeight;
        e.Pointer.Capture(this);
        DragStarted?.Invoke(this, EventArgs.Empty);
        if (Math.Abs(point.Position.Y - thumbY) > Inset)
        {
            // The level before the jump is kept so that a double-click can restore it.
            _beforeJump = Value;
            ValueChanging?.Invoke(this, DbAt(_dragStartPosition));
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_dragging) return;
        var y = e.GetPosition(this).Y;
        // Anything over 1 px counts as a drag, and a drag stops the following double-click from
        // opening entry.
        _moved |= Math.Abs(y - _dragStartY) > 1;
        var fine = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 0.1 : 1.0;
        // The move is relative to the press: a travel-height drag covers the full range, or a
        // tenth of it with Shift.
        ValueChanging?.Invoke(this, DbAt(_dragStartPosition - (y - _dragStartY) * fine / TravelHeight));
    }

    // Both a release and a lost capture end the drag.
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        EndDrag(e.Pointer);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        EndDrag(null);
    }

    private void EndDrag(IPointer? pointer)
    {
        // The guard makes a release followed by the capture loss raise DragCompleted only once.
        if (!_dragging) return;
        _dragging = false;
        pointer?.Capture(null);
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void Commit(double db)
    {
        // A commit is wrapped in start and complete events so listeners treat it like a one-step
        // drag.
        DragStarted?.Invoke(this, EventArgs.Empty);
        // Clamped between the floor and the column's ceiling.
        ValueChanging?.Invoke(this, Math.Clamp(db, -70, Maximum));
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    public bool BeginNumericEntry(string? typed = null)
    {
        var thumb = new Rect(0, YOf(Value) - Inset, Bounds.Width, ThumbHeight);
        return NumericEntry.Open(this, new NumericField(Decibels.Format(Value),
            NumericInput.Decibels, Commit), typed, thumb);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.Key)
        {
            case Key.Enter:
                BeginNumericEntry();
                e.Handled = true;
                break;
            case Key.Back or Key.Delete:
                Commit(DefaultValue);
                e.Handled = true;
                break;
            case Key.Up or Key.Down:
                var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 0.1 : 1.0;
                // Arrow keys step 1 dB, or 0.1 dB with Shift, from the current value. The step
                // goes through Commit, so it respects the same limits.
                Commit(Value + (e.Key == Key.Up ? step : -step));
                e.Handled = true;
                break;
        }
    }

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var rail = Brush("Nd.Brush.Field", Brushes.Black);
        var dim = Brush("Nd.Brush.TextDim", Brushes.Gray);
        var thumbBrush = Brush("Nd.Brush.PanelRaised", Brushes.LightGray);
        var accent = Brush("Nd.Brush.Accent", Brushes.Orange);
        var center = Math.Round(Math.Max(12, width - 14));

        // The scale to the left of the rail: long ticks at the major marks, short between.
        // Zero is always labelled; other figures need room from the last one and, when
        // the column goes above zero, from zero's line.
        double lastLabelled = double.NegativeInfinity;
        var typeface = Typography.Regular;
        // This is the y of the 0 dB line. Other labels stay 12 px away from it, so they do not
        // crowd the zero label.
        var floor = Math.Round(YOf(0)) + 0.5;
        void Label(string text, double y, bool zero)
        {
            var formatted = new FormattedText(text, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, 9, zero ? accent : dim);
            context.DrawText(formatted, new Point(center - 14 - formatted.Width, y - formatted.Height / 2));
        }
        foreach (var db in Marks.Where(m => m <= Maximum))
        {
            var y = Math.Round(YOf(db)) + 0.5;
            // Ticks are major at multiples of 6 dB and at every mark from -30 dB down, and only
            // major ticks can carry a label.
            var major = db % 6 == 0 || db <= -30;
            context.DrawLine(new Pen(dim, 1), new Point(center - (major ? 11 : 9), y),
                new Point(center - 6, y));
            if (major && (db == 0 || y - lastLabelled >= 12
                && (Maximum < 0 || Math.Abs(y - floor) >= 12)))
            {
                Label(db > 0 ? $"+{db}" : db.ToString(CultureInfo.InvariantCulture), y, db == 0);
                lastLabelled = y;
            }
        }
        // The bottom of the travel reads -∞, where there is room for it.
        var end = Inset + TravelHeight;
        // The -∞ label is placed at the bottom of travel only if it is at least 12 px from the
        // last label drawn.
        if (end - lastLabelled >= 12) Label("-∞", end, false);

        // The taper's full length, silence at its floor.
        context.FillRectangle(rail, new Rect(center - 2, Inset, 4, TravelHeight), 2);

        var thumbY = YOf(Value);
        var thumb = new Rect(center - Math.Min(12, width / 2 - 1), thumbY - Inset,
            Math.Min(24, width - 2), ThumbHeight);
        context.FillRectangle(thumbBrush, thumb, 2);
        if (IsFocused)
            context.DrawRectangle(null, new Pen(accent), thumb.Deflate(0.5), 2, 2);
        // The thumb's line lights at unity.
        context.DrawLine(new Pen(Math.Abs(Value) < 1e-9 ? accent : dim, 2),
            new Point(thumb.Left + 3, thumbY), new Point(thumb.Right - 3, thumbY));
    }

    private IBrush Brush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var found) && found is IBrush brush
            ? brush : fallback;
}
