/*
 * Draws one device parameter as a control whose shape comes from an explicit style or from its
 * options list, and turns clicks, drags, wheel steps, Enter and typed numbers into a clamped value
 * index. The constructor fixes the style and column count. MeasureOverride sizes a 14-high name
 * row above a style-specific body. Render hands off to a toggle, knob or stepper painter, or to a
 * per-cell painter that highlights the cell equal to the value. The input paths shown all end in
 * Set, which clamps, repaints and raises Changed only on a real change; assigning Value repaints
 * but raises nothing.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.Core.KeyStep;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Controls;

/// <summary>
/// One KeyStep parameter drawn in the shape of what it means: a toggle, a knob, a stepper, or a row
/// of cells for named options, curves, levels, volts, clock pulses, a pitch reference or gate shapes.
/// </summary>
public sealed class KeyStepParamView : KeyStepControl, INumericEntryTarget
{
    /// <summary>
    /// Height of the name row; Body starts below it, and the cell painters reuse it for the caption
    /// strip at the bottom of each box.
    /// </summary>
    private const double LabelHeight = 14;

    /// <summary>Fired with the parameter's new value when the control is changed by playing it.</summary>
    public event System.Action<int>? Changed;

    private readonly KeyStepParam _param;
    private readonly KeyStepStyle _style;
    /// <summary>
    /// Index shown, or null when unknown; Set keeps it in 0..Count-1, but the Value setter stores
    /// whatever it is given.
    /// </summary>
    private int?   _value;

    public KeyStepParamView(KeyStepParam param, KeyStepStyle style = KeyStepStyle.Auto, int columns = 0)
    {
        _param = param;
        // Auto is resolved once here, so every later switch on _style sees a concrete style.
        _style = style == KeyStepStyle.Auto ? AutoStyle(param) : style;
        // A positive argument wins; otherwise Grid gets 8 and other styles 0, which nothing
        // divides by because only Grid code reads Columns.
        Columns = columns > 0 ? columns : _style == KeyStepStyle.Grid ? 8 : 0;
        Name = $"KeyStep.{param.Key}";
        VerticalAlignment = VerticalAlignment.Top;
        Cursor = new Cursor(StandardCursorType.Hand);
        Focusable = true;
        Hint.SetText(this, param.Unlabeled
            ? $"Device parameter {param.Id}: the KeyStep answers it, but MIDI Control Center does not show it, so its meaning is unknown."
            : $"{param.Name}. Click or drag; the scroll wheel steps through the values; a double-click types a number.");
    }

    /// <summary>The parameter this control draws and drives.</summary>
    public KeyStepParam Param    => _param;
    public KeyStepStyle VisualStyle => _style;

    /// <summary>The number of columns of a <see cref="KeyStepStyle.Grid"/>.</summary>
    public int Columns { get; }

    /// <summary>The displayed value; null draws the place as "—".</summary>
    public int? Value
    {
        get => _value;
        set { if (_value != value) { _value = value; InvalidateVisual(); } }
    }

    /// <summary>
    /// Arms are tried in order: ["Off","On"] gives Toggle, a two-item list not starting with "Off"
    /// falls through to Segments, 12 options give Grid, 30 give Stepper, and no options give Knob.
    /// </summary>
    private static KeyStepStyle AutoStyle(KeyStepParam p) => p.Options switch
    {
        { Count: 2 } o when o[0] == "Off" => KeyStepStyle.Toggle,
        not null when p.Options.Count <= 5                          => KeyStepStyle.Segments,
        not null when p.Options.Count <= 17                         => KeyStepStyle.Grid,
        null                                                        => KeyStepStyle.Knob,
        _                                                           => KeyStepStyle.Stepper,
    };

    /// <summary>
    /// Ceiling division over the value count: 12 values in 8 columns give (12+7)/8 = 2 rows; every
    /// non-grid style is one row.
    /// </summary>
    private int Rows => _style == KeyStepStyle.Grid ? (_param!.Count + Columns - 1) / Columns : 1;

    /// <summary>
    /// availableSize is ignored; the width grows to the name's width at size 9 plus 2, so a long
    /// label widens the control rather than being clipped.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var body = BodySize();
        return new Size(Math.Max(body.Width, Text(_param!.Name, 9, Brushes.Black).Width + 2), body.Height);
    }

    /// <summary>
    /// Count-scaled styles give each cell a fixed width (Curve 46, Levels 40, Volts 18, Pulses 64,
    /// GateShape 72); Segments with 3 options is max(120, 174) = 174 wide; only Grid adds
    /// LabelHeight itself.
    /// </summary>
    private Size BodySize() => _style switch
    {
        KeyStepStyle.Toggle   => new Size(64, 34),
        KeyStepStyle.Knob     => new Size(72, 72),
        KeyStepStyle.Segments => new(Math.Max(120, _param!.Count * 58), 36),
        KeyStepStyle.Grid     => new(Columns * 28, LabelHeight + Rows * 20),
        KeyStepStyle.Stepper  => new Size(150, 36),
        KeyStepStyle.Curve    => new(_param!.Count * 46, 68),
        KeyStepStyle.Levels    => new(_param!.Count * 40, 56),
        KeyStepStyle.Volts     => new(_param!.Count * 18 + 4, 74),
        KeyStepStyle.Pulses        => new(_param!.Count * 64, 60),
        KeyStepStyle.PitchRef => new Size(240, 64),
        KeyStepStyle.GateShape => new(_param!.Count * 72, 64),
        _                     => new Size(120, 36),
    };

    /// <summary>
    /// Height is floored at 0 so a control arranged shorter than the name row yields an empty body
    /// instead of a negative one.
    /// </summary>
    private Rect Body => new(0, LabelHeight, Bounds.Width, Math.Max(0, Bounds.Height - LabelHeight));

    /// <summary>
    /// Grid cells fill row-major: with 8 columns, index 10 lands in column 2 of row 1; every other
    /// style slices the body into Count equal-width columns.
    /// </summary>
    private Rect Cell(int i)
    {
        var body = Body;
        switch (_style)
        {
            case KeyStepStyle.Grid:
            {
                var w = body.Width / Columns; var h = body.Height / Rows;
                return new Rect(body.X + (i % Columns) * w, body.Y + (i / Columns) * h, w, h);
            }
            case KeyStepStyle.PitchRef:
            {
                var w = body.Width / _param!.Count; return new Rect(body.X + i * w, body.Y, w, body.Height);
            }
            default:
            {
                var w = body.Width / _param!.Count; return new Rect(body.X + i * w, body.Y, w, body.Height);
            }
        }
    }

    /// <summary>
    /// Styles that draw one cell per index and select by clicking a cell; these also refuse typed
    /// entry.
    /// </summary>
    private bool PicksCells => _style is KeyStepStyle.Segments or KeyStepStyle.Grid
                                                               or KeyStepStyle.Curve    or KeyStepStyle.Levels
                                                               or KeyStepStyle.Volts    or KeyStepStyle.Pulses
                                                               or KeyStepStyle.PitchRef or KeyStepStyle.GateShape;

    public override void Render(DrawingContext context)
    {
        var dim = Brush("Nd.Brush.DeviceTextDisabled");
        var fg  = Brush("Nd.Brush.DeviceText");
        DrawText(context, _param!.Name, new Point(0, 0), 9, IsEffectivelyEnabled ? fg : dim,
            TextAlignment.Left);

        var value = _value;
        switch (_style)
        {
            case KeyStepStyle.Toggle:   RenderToggle(context, value);  break;
            case KeyStepStyle.Knob:     RenderKnob(context, value);    break;
            case KeyStepStyle.Stepper:  RenderStepper(context, value); break;
            // Every cell style paints all Count cells; a null value matches no index, so none is
            // highlighted.
            default:
                for (var i = 0; i < _param!.Count; i++)
                    RenderCell(context, i, Cell(i), value == i);
                break;
        }
    }

    private void RenderToggle(DrawingContext context, int? value)
    {
        // Only 1 reads as on; 0, null or any other index draws the off state.
        var on  = value == 1;
        var box = new Rect(0, 16, 44, 16);
        context.DrawRectangle(on ? Brush("Nd.Brush.ControlOn") : Brush("Nd.Brush.ControlBg"),
            PenOf("Nd.Brush.ControlFrame", 1), box, 8, 8);

        // The knob sits 9 in from whichever end, centring it in the 16-high rounded cap of the
        // 44-wide box.
        var knob = on ? box.Right - 9 : box.X + 9;
        context.DrawEllipse(on ? Brush("Nd.Brush.ControlOnText") : Brush("Nd.Brush.DeviceTextDisabled"), null,
            new Point(knob, box.Center.Y), 5.5, 5.5);
        // An unknown value is shown as "—": the box alone is not enough,
        // since its left end is what a 0 reads.
        if (value is null)
            DrawText(context, "—", new Point(box.Right + 4, box.Y), 10, Brush("Nd.Brush.DeviceTextDisabled"),
                TextAlignment.Left);
    }

    private void RenderKnob(DrawingContext context, int? value)
    {
        var center = new Point(Bounds.Width / 2, 36);
        const double r = 17;

        // The track starts at 0.75π and sweeps 1.5π clockwise in y-down coordinates, leaving a gap
        // at the bottom.
        context.DrawGeometry(null, new Pen(Brush("Nd.Brush.ControlFrame"), 3, lineCap: PenLineCap.Round),
            Arc(center, r, 0.75 * Math.PI, 1.5 * Math.PI));

        // Count must exceed 1 or frac would divide by zero; a one-value parameter shows only the
        // track and text. With Count 128 and v 64, frac is about 0.504 and the needle lands near
        // 1.506π, almost straight up.
        if (value is { } v && _param!.Count > 1)
        {
            var frac = (double)v / (_param.Count - 1);
            // At frac 0 the value arc would have zero length, so only the needle is drawn.
            if (frac > 0)
                context.DrawGeometry(null,
                    new Pen(Brush("Nd.Brush.Poti"), 3, lineCap: PenLineCap.Round),
                    Arc(center, r, 0.75 * Math.PI, 1.5 * Math.PI * frac));
            var angle = 0.75 * Math.PI + 1.5 * Math.PI * frac;
            context.DrawLine(new Pen(Brush("Nd.Brush.PotiNeedle"), 2, lineCap: PenLineCap.Round),
                center, new Point(center.X + Math.Cos(angle) * 13, center.Y + Math.Sin(angle) * 13));
        }
        CenterText(context, value is { } x ? _param!.Format(x) : "—", new Rect(0, 56, Bounds.Width, 16),
                   10, Brush("Nd.Brush.DeviceText"));
    }

    /// <summary>
    /// The large-arc flag is set when the sweep exceeds π, so the 1.5π track takes the long way
    /// round; the figure is neither filled nor closed.
    /// </summary>
    private static Geometry Arc(Point center, double radius, double start, double sweep)
    {
        var geometry = new StreamGeometry();
        using var g = geometry.Open();
        var a = new Point(center.X + Math.Cos(start) * radius, center.Y + Math.Sin(start) * radius);
        var b = new Point(center.X + Math.Cos(start + sweep) * radius,
                          center.Y + Math.Sin(start + sweep) * radius);
        g.BeginFigure(a, false);
        g.ArcTo(b, new Size(radius, radius), 0, sweep > Math.PI, SweepDirection.Clockwise,
                true);
        g.EndFigure(false);
        return geometry;
    }

    private void RenderStepper(DrawingContext context, int? value)
    {
        // The text is inset 16 on each side to clear the 10-wide chevrons; OnPointerPressed uses
        // matching 18-pixel zones at each end.
        var pane = Body.Deflate(new Thickness(0, 2));
        context.DrawRectangle(Brush("Nd.Brush.Display"), PenOf("Nd.Brush.ControlFrame", 1), pane, 2, 2);
        var ink = Brush("Nd.Brush.DisplayTitle");
        Icon.Draw(context, IconKind.ChevronLeft,  new Rect(pane.X + 3, pane.Center.Y - 5, 10, 10), ink);
        Icon.Draw(context, IconKind.ChevronRight, new Rect(pane.Right - 13, pane.Center.Y - 5, 10, 10), ink);
        CenterText(context, value is { } v ? _param!.Format(v) : "—",
                   pane.Deflate(new Thickness(16, 0)), 10, Brush("Nd.Brush.DisplayAccent"));
    }

    private void RenderCell(DrawingContext context, int i, Rect cell, bool selected)
    {
        var accent = Brush("Nd.Brush.DisplayAccent");
        var ink    = selected ? accent : Brush("Nd.Brush.DisplayLine");
        // Named options label their own cells; otherwise the index is formatted by the parameter.
        var label  = _param!.Options?[i] ?? _param.Format(i);

        if (_style is KeyStepStyle.Segments or KeyStepStyle.Grid)
        {
            var frame = cell.Deflate(1.5);
            context.DrawRectangle(selected ? Brush("Nd.Brush.ControlOn") : Brush("Nd.Brush.ControlBg"),
                PenOf("Nd.Brush.ControlFrame", 1), frame, 2, 2);
            CenterText(context, label, frame, 9, selected ? Brush("Nd.Brush.ControlOnText") : Brush("Nd.Brush.DeviceText"));
            return;
        }

        var box = cell.Deflate(1.5);
        context.DrawRectangle(Brush("Nd.Brush.Display"),
            new Pen(selected ? accent : Brush("Nd.Brush.ControlFrame"), selected ? 1.5 : 1),
            box, 2, 2);

        // The plot is inset 5 at the sides and 4 at the top, and leaves 14 at the bottom for the
        // caption, hence the 18 subtracted from the height.
        var plot = new Rect(box.X + 5, box.Y + 4, box.Width - 10, box.Height - 18);
        var pen  = new Pen(ink, selected ? 2 : 1.25, lineCap: PenLineCap.Round);
        switch (_style)
        {
            case KeyStepStyle.Curve:    DrawCurve(context, label, plot, pen);   break;
            case KeyStepStyle.Levels:    DrawLevels(context, i, plot, selected ? accent : Brush("Nd.Brush.DisplayLine"));break;
            // Volts draws its own numeric caption, so it returns before the shared caption below.
            case KeyStepStyle.Volts:    DrawVolts(context, i, box, selected); return;
            case KeyStepStyle.Pulses: DrawPulses(context, label, plot, pen);    break;
            case KeyStepStyle.PitchRef: DrawOctave(context, plot, selected);   break;
            case KeyStepStyle.GateShape: DrawGate(context, i, plot, pen);      break;
        }
        CenterText(context, label, new Rect(box.X, box.Bottom - LabelHeight, box.Width, 13), 9,
                   selected ? accent : Brush("Nd.Brush.DisplayTitle"));
    }

    private static void DrawCurve(DrawingContext context, string option, Rect plot, Pen pen)
    {
        // Log at x=0.5 gives log10(5.5) ≈ 0.74 and Exp gives (3.16-1)/9 ≈ 0.24; an option starting
        // with "Fixed" whose text from index 6 parses as n draws a flat line at n/127; any other
        // label draws the diagonal.
        Func<double, double> shape = option switch
        {
            "Log" => x => Math.Log(1 + 9 * x) / Math.Log(10),
            "Exp" => x => (Math.Pow(10, x) - 1) / 9,
            _ => option.StartsWith("Fixed", StringComparison.Ordinal) && int.TryParse(option[6..], out var n)
                       ? _ => n / 127.0 : x => x,
        };
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            const int steps = 24;
            // 25 samples from x=0 to 1 inclusive, plotted with y inverted so higher shape values
            // rise.
            for (var i = 0; i <= steps; i++)
            {
                var x = i / (double)steps;
                var point = new Point(plot.X + x * plot.Width, plot.Bottom - shape(x) * plot.Height);
                if (i == 0) g.BeginFigure(point, false); else g.LineTo(point);
            }
            g.EndFigure(false);
        }
        context.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Every cell draws all Count bars of rising height and fills those up to its own index: with
    /// Count 4, cell 2 fills bars 0 to 2 of heights 1/4 to 3/4.
    /// </summary>
    private void DrawLevels(DrawingContext context, int level, Rect plot, IBrush brush)
    {
        var steps = _param!.Count;
        var barWidth = plot.Width / steps;
        for (var i = 0; i < steps; i++)
        {
            var h = plot.Height * (i + 1) / steps;
            var bar = new Rect(plot.X + i * barWidth + 2, plot.Bottom - h, barWidth - 4, h);
            context.DrawRectangle(i <= level ? brush : Brush("Nd.Brush.DisplayFill"), null, bar, 1, 1);
        }
    }

    private void DrawVolts(DrawingContext context, int i, Rect cell, bool selected)
    {
        // Reads the current value rather than the cell's selection, so every cell up to the value
        // lights; null becomes -1 and lights none.
        var active = _value ?? -1;
        var steps = _param!.Count;
        var height = (cell.Height - 16) * (i + 1) / steps;
        var bar = new Rect(cell.X + 3, cell.Bottom - 15 - height, cell.Width - 6, height);
        // The selected cell is full accent and lower lit cells are accent at 45% opacity.
        context.DrawRectangle(i <= active
                ? selected ? Brush("Nd.Brush.DisplayAccent") : Alpha("Nd.Brush.DisplayAccent", 0.45)
                : Brush("Nd.Brush.DisplayFill"),
            null, bar, 1, 1);
        // Captions count from 1, so cell 0 reads "1".
        CenterText(context, (i + 1).ToString(CultureInfo.InvariantCulture),
                   new Rect(cell.X, cell.Bottom - LabelHeight, cell.Width, 13), 9,
                   selected ? Brush("Nd.Brush.DisplayAccent") : Brush("Nd.Brush.DeviceText"));
    }

    private static void DrawPulses(DrawingContext context, string option, Rect plot, Pen pen)
    {
        // Unrecognised labels fall back to 2 pulses.
        var strokes = option switch { "1PPQ" => 1, "4PPQ" => 4, "24PPQ" => 24, "48PPQ" => 48, _ => 2 };
        var step = plot.Width / strokes;
        for (var i = 0; i < strokes; i++)
        {
            var x = plot.X + i * step;
            // Pulse width is 40% of the spacing, at least 1; the top and falling edge are drawn
            // only when it exceeds 2. With 48 pulses in a plot about 51 wide, the spacing is near
            // 1 and each pulse collapses to a tick.
            var w = Math.Max(1, step * 0.4);
            context.DrawLine(pen, new Point(x, plot.Bottom), new Point(x, plot.Y + 2));
            if (w > 2) context.DrawLine(pen, new Point(x, plot.Y + 2), new Point(x + w, plot.Y + 2));
            if (w > 2) context.DrawLine(pen, new(x + w, plot.Y + 2), new(x + w, plot.Bottom));
        }
    }

    private void DrawOctave(DrawingContext context, Rect plot, bool selected)
    {
        var key = plot.Width / 7;
        for (var i = 0; i < 7; i++)
        {
            var w = new Rect(plot.X + i * key, plot.Y, key - 0.5, plot.Height);
            // Every cell draws the same octave; only the first white key lights, and only in the
            // selected cell.
            context.DrawRectangle(i == 0 && selected ? Brush("Nd.Brush.DisplayAccent") : Brush("Nd.Brush.PianoWhite"),
                null, w);
        }
        // Black keys are drawn after the white ones so they overlay the boundaries they straddle.
        foreach (var black in new[] { 1, 2, 4, 5, 6 })
            context.DrawRectangle(Brush("Nd.Brush.PianoBlack"), null,
                new Rect(plot.X + black * key - key * 0.3, plot.Y, key * 0.6, plot.Height * 0.6));
    }

    private static void DrawGate(DrawingContext context, int i, Rect plot, Pen pen)
    {
        // Index 2 rises to the top of the plot, other indices to 45% down. Index 0 swaps low and
        // high, so its line sits at 30% and dips to the bottom.
        var top   = i == 2 ? plot.Y : plot.Y + plot.Height * 0.45;
        var left  = plot.X;
        var leftDown = plot.X + plot.Width * 0.25;
        var rightUp  = plot.X + plot.Width * 0.75;
        var right    = plot.Right;
        var low      = i == 0 ? plot.Y + plot.Height * 0.30 : plot.Bottom;
        var high     = i == 0 ? plot.Bottom : top;

        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(new Point(left, low), false);
            g.LineTo(new Point(leftDown, low));
            g.LineTo(new Point(leftDown, high));
            g.LineTo(new Point(rightUp, high));
            g.LineTo(new Point(rightUp, low));
            g.LineTo(new Point(right, low));
            g.EndFigure(false);
        }
        context.DrawGeometry(null, pen, geometry);
    }

    // -- interaction --------------------------------------------------------------------

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Disabled controls and non-left buttons leave the press unhandled.
        if (!IsEffectivelyEnabled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var pos = e.GetPosition(this);

        if (_style == KeyStepStyle.Toggle)
        {
            // Null counts as off, so the first click on an unknown toggle sets 1.
            Set(_value == 1 ? 0 : 1);
            e.Handled = true;
            return;
        }
        if (_style == KeyStepStyle.Stepper)
        {
            var pane = Body;
            // Steps from the value, or from 0 when unknown; a middle press opens typed entry if
            // IsTypeGesture accepts it and BeginNumericEntry succeeds, and drags otherwise.
            if (pos.X < pane.X + 18)      Set((_value ?? 0) - 1);
            else if (pos.X > pane.Right - 18) Set((_value ?? 0) + 1);
            else if (!NumericEntry.IsTypeGesture(e) || !BeginNumericEntry())
                                                            BeginDrag(e, pos);
            e.Handled = true;
            return;
        }
        if (PicksCells)
        {
            // The first cell containing the point is chosen; a press in the name row picks nothing
            // but is still marked handled.
            for (var i = 0; i < _param!.Count; i++)
                if (Cell(i).Contains(pos)) { Set(i); break; }
            e.Handled = true;
            return;
        }
        // Only the styles reaching this point, Knob among them, take focus here, which lets Enter
        // open typed entry later.
        Focus();
        if (_param!.Options is null && NumericEntry.IsResetClick(e))
        {
            // Resets to 0 clamped into Min..Max, converted to an index by IndexOf; with a range of
            // 1..127 that is the index of 1.
            Set(_param.IndexOf(Math.Clamp(0, _param.Min, _param.Max)));
            e.Handled = true;
        }
        else if (NumericEntry.IsTypeGesture(e) && BeginNumericEntry())
            e.Handled = true;
        else {
            BeginDrag(e, pos);
            e.Handled = true;
        }
    }

    /// <summary>Opens a number to type for a stepped parameter that is not a named mode; false when it is one.</summary>
    public bool BeginNumericEntry(string? typed = null)
    {
        // Only option-less parameters in a style that is neither a toggle nor a cell row get typed
        // entry.
        if (_param!.Options is not null || PicksCells || _style == KeyStepStyle.Toggle) return false;
        // The field starts from the current value, or 0 when unknown; the parsed index is rounded
        // on commit and passed through Set, so out-of-range input is clamped.
        return NumericEntry.Open(this, new NumericField(
                _param.Format(_value ?? 0),
                text => _param.TryParse(text, out var i) ? (double)i : null,
                index => Set((int)Math.Round(index)), _param.Name),
            typed);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // When typed entry is refused, Enter stays unhandled for other handlers.
        if (e.Key == Key.Enter && BeginNumericEntry()) e.Handled = true;
    }

    /// <summary>
    /// Pointer Y and value at the press; moves are measured from these, not accumulated.
    /// </summary>
    private double _dragStart;
    private int    _dragValue;
    private bool   _dragging;

    private void BeginDrag(PointerPressedEventArgs e, Point at)
    {
        _dragging   = true;
        _dragStart  = at.Y;
        _dragValue  = _value ?? 0;
        // Capture keeps moves arriving outside the control's bounds until release.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_dragging) return;
        var delta = _dragStart - e.GetPosition(this).Y;
        var fine  = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            // Upward motion is positive. Lists and ranges of up to 40 values step once per 8
            // pixels: 20 pixels rounds 2.5 to even, giving 2. Longer ranges map 150 pixels, or
            // 1200 with Shift, to the whole span: 30 pixels over 128 values gives 25, or 3 with
            // Shift.
            var steps = _param!.Options is not null || _param.Count <= 40 ? (int)Math.Round(delta / 8)
            : (int)Math.Round(delta / (fine ? 1200.0 : 150.0) * (_param.Count - 1));
        Set(_dragValue + steps);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragging)
        {
            _dragging = false;
            // Releasing capture here ends the drag even if the pointer is outside the control.
            e.Pointer.Capture(null);
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (!IsEffectivelyEnabled || e.Delta.Y == 0) return;
        // Shift jumps 10 only on ranges over 40 values; only the wheel delta's sign is used, so
        // one notch and a fast spin step alike.
        var jump = e.KeyModifiers.HasFlag(KeyModifiers.Shift) && _param!.Count > 40 ? 10 : 1;
        Set((_value ?? 0) + Math.Sign(e.Delta.Y) * jump);
        e.Handled = true;
    }

    private void Set(int index)
    {
        // Repeated moves landing on the same index return early, so Changed fires once per actual
        // change, after the repaint request.
        index = Math.Clamp(index, 0, _param!.Count - 1);
        if (index == _value) return;
        _value = index;
        InvalidateVisual();
        Changed?.Invoke(index);
    }
}
