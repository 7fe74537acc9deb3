/*
 * Shows sixteen CC numbers as dials in a four-by-four grid, and the user edits them by dragging,
 * by the mouse wheel or in a numeric-entry field. SetValue stores values read from the device
 * without raising Changed. Every user edit goes through Set, which clamps the value, skips it if
 * unchanged and then raises Changed with the cell's id. The drag fields hold state only between
 * press and release, and _focusKnob tells BeginNumericEntry which cell to edit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>
/// The CC numbers of the KeyStep's Knobs 1–4 in each of the four banks.
/// Dragging or scrolling a knob changes it, and a double-click types the value.
/// </summary>
public sealed class KeyStepCcBanks : KeyStepControl, INumericEntryTarget
{
    // 16 cells: row = bank (A–D) and column = knob (1–4); the change event carries
    // `24584 + bank * 4 + knob` and the CC number.
    private readonly int?[] _values = new int?[16];
    /// <summary>
    /// Index of the cell being dragged, or -1 when no drag is active. The move and release handlers
    /// do nothing while it is -1, and Render draws this cell's number in the accent brush.
    /// </summary>
    private int _drag = -1;
    private double _dragY;
    private int _dragValue;
    private int _focusKnob;

    public KeyStepCcBanks()
    {
        Name = "KeyStep.CcBanks";
        Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
        Focusable = true;
        Hint.SetText(this, "CC numbers of Knobs 1–4 in Banks A–D (the MIDI CC button switches banks). Drag or scroll a knob; a double-click types its number.");
    }

    public event Action<int, int>? Changed;

    /// <summary>Refreshes from the keyboard's reads; null shows a dash (never asked, or a timeout). A display.</summary>
    public void SetValue(int id, int? value)
    {
        // Ids outside 24584–24599 belong to other controls and are ignored; for example 24590
        // lands in index 6, which is bank B, knob 3.
        if (id < 24584 || id >= 24600) return;
        _values[id - 24584] = value;
        InvalidateVisual();
    }

    /// <summary>
    /// The size matches the grid: 30 + 4 × 52 = 238 wide and 14 + 4 × 48 = 206 high.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(238, 206);

    /// <summary>
    /// Cell i sits in column i % 4 and row i / 4, below the 14-pixel header strip; cell 6 gives the
    /// rectangle (134, 62, 52, 48).
    /// </summary>
    private Rect KnobRect(int i) => new(30 + i % 4 * 52, 14 + i / 4 * 48, 52, 48);

    public override void Render(DrawingContext context)
    {
        for (var row = 0; row < 4; row++)
            DrawText(context, ((char)('A' + row)).ToString(), new Point(6, 14 + row * 48 + 10), 12,
                Brush("Nd.Brush.DeviceText"), TextAlignment.Left, true);
        for (var i = 0; i < 16; i++)
        {
            var rect = KnobRect(i);
            var dial = new Point(rect.Center.X, rect.Y + 18);
            context.DrawEllipse(Brush("Nd.Brush.ControlBg"), PenOf("Nd.Brush.ControlFrame"), dial, 13, 13);
            // The pointer sweeps 270 degrees clockwise from 135 degrees, which is lower left
            // because screen y grows downward. A value of 64 points almost straight up at about
            // 271 degrees, and 127 ends at 405 degrees, lower right. A null value draws no
            // pointer.
            if (_values[i] is { } value)
                context.DrawLine(new Pen(Brush("Nd.Brush.Poti"), 2, lineCap: PenLineCap.Round),
                    dial, dial + new Vector(Math.Cos((135 + 270 * value / 127.0) * Math.PI / 180) * 10,
                        Math.Sin((135 + 270 * value / 127.0) * Math.PI / 180) * 10));
            CenterText(context, _values[i] is { } v ? $"CC {v}" : "—", new Rect(rect.X, rect.Y + 32, rect.Width, 14),
                9, i == _drag ? Brush("Nd.Brush.DisplayAccent") : Brush("Nd.Brush.DeviceText"));
            if (i < 4)
                CenterText(context, $"Knob {i + 1}", new Rect(rect.X, 0, rect.Width, 13), 9, Brush("Nd.Brush.DeviceTextDisabled"));
        }
    }

    public bool BeginNumericEntry(string? typed = null)
    {
        // The knob is copied so the commit callback writes the cell that was focused when the
        // field opened, even if _focusKnob changes meanwhile.
        var knob = _focusKnob;
        // The field starts from the "CC n" text shown on the dial, and the parser strips "cc" in
        // any case so that prefix does not reach NumericInput.Number. The result is rounded, then
        // clamped by Set, and cell 6 is labelled "Knob 3 B".
        return NumericEntry.Open(this, new NumericField(
                _values[knob] is { } current ? $"CC {current}" : "",
                text => NumericInput.Number(text.Replace("cc", "", StringComparison.OrdinalIgnoreCase)),
                v => Set(knob, (int)Math.Round(v)), $"Knob {knob % 4 + 1} {(char)('A' + knob / 4)}"),
            typed, KnobRect(knob));
    }

    private int Hit(Point at)
    {
        for (var i = 0; i < 16; i++)
            if (KnobRect(i).Contains(at))
                return i;
        return -1;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var cell = Hit(e.GetPosition(this));
        // Presses outside the cells, such as on the row letters or the header, and presses while
        // disabled are ignored.
        if (cell < 0 || !IsEffectivelyEnabled) return;
        Focus();
        // Focus and _focusKnob are set before the type-gesture check so the numeric entry edits
        // the pressed cell; if the entry does not open, the press falls through to a drag.
        _focusKnob = cell;
        if (NumericEntry.IsTypeGesture(e) && BeginNumericEntry())
        {
            e.Handled = true;
            return;
        }
        _drag = cell;
        _dragY = e.GetPosition(this).Y;
        // The drag starts from the stored value, or from 0 when a dash is shown, and capture keeps
        // move events coming after the pointer leaves the control.
        _dragValue = _values[cell] ?? 0;
        e.Pointer.Capture(this);
        e.Handled = true;
        InvalidateVisual();
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_drag < 0) return;
        // The value is recomputed from the press point, not added step by step, so rounding does
        // not build up. Every 3 pixels up adds one: 30 pixels up from 40 gives 50, and moving
        // below the start point lowers the value.
        Set(_drag, _dragValue + (int)Math.Round((_dragY - e.GetPosition(this).Y) / 3));
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_drag < 0) return;
        // Clearing _drag ends the drag, and the repaint drops the accent colour from the cell's
        // number.
        _drag = -1;
        e.Pointer.Capture(null);
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var cell = Hit(e.GetPosition(this));
        if (cell < 0 || !IsEffectivelyEnabled) return;
        // Only the sign of the wheel delta counts, so each event moves the value by exactly one. A
        // zero delta sets the same value again, which Set ignores.
        Set(cell, (_values[cell] ?? 0) + Math.Sign(e.Delta.Y));
        e.Handled = true;
    }

    private void Set(int knob, int cc)
    {
        // Results out of range from dragging or typing are clamped, not rejected. An unchanged
        // value returns early, so neither a repaint nor a Changed event follows.
        cc = Math.Clamp(cc, 0, 127);
        if (_values[knob] == cc) return;
        _values[knob] = cc;
        InvalidateVisual();
        Changed?.Invoke(24584 + knob, cc);
    }

}
