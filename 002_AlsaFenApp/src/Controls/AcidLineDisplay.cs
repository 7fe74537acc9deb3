using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.Controls;

/// <summary>
/// The Acid Line Bass front panel: 16 step columns over a note bar, octave, accent and slide rows.
/// The left label column names the rows. A lit column is the step a scrubber is on. Octave, accent
/// and slide are click toggles (octave cycles up/down/off); the note bar drags up and down.
/// Drawn whole from the parameters and the outputs each frame.
/// </summary>
public sealed class AcidLineDisplay : LiveDisplay
{
    public AcidLineDisplay(DeviceBoxViewModel box) : base(box) => FollowsFrames = true;
    static readonly string[] RowNames = [ "Oct", "Acc", "Slide" ];

    // The toggled fields, one per row, in RowNames order.
    static readonly string[] RowFields = [ "octave", "accent", "slide" ];

    // Left label column width, the header row height and a toggle row's height.
    const double Label = 30d;
    const double Header = 13d;
    const double Row = 13d;

    int _dragStep = -1;
    double _dragStartY;
    double _dragStartValue;
    IDisposable? _gesture;

    // The note area's bottom edge, where the toggle rows begin.
    double NotesBottom(Size size) => size.Height - RowFields.Length * Row - 2d;

    /// <summary>
    /// Sixteen equal columns fill the width to the right of the label column.
    /// </summary>
    double Cell(Size size) => (size.Width - Label) / 16d;

    /// <summary>
    /// Clamped so that presses at the far edge still land on step 0 or 15.
    /// </summary>
    int StepAt(double x, Size size) => Math.Clamp((int)((x - Label) / Cell(size)), 0, 15);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || !Enabled)
        {
            return;
        }

        var p = e.GetPosition(this);
        var size = Bounds.Size;
        if (p.X < Label)
        {
            return;
        }

        var step = StepAt(p.X, size);
        e.Handled = true;
        // The header row toggles the step on or off.
        if (p.Y < Header)
        {
            Click(step, "on", "Toggle Acid Step");
            return;
        }

        var notesBottom = NotesBottom(size);
        if (p.Y >= notesBottom)
        {
            // Clamped so that a press on the bottom edge still maps to the slide row.
            var row = Math.Clamp((int)((p.Y - notesBottom) / Row), 0, RowFields.Length - 1);
            Click(
                step,
                RowFields[row],
                row switch
                {
                    0 => "Set Acid Step Octave",
                    1 => "Toggle Acid Accent",
                    _ => "Toggle Acid Slide",
                });
            return;
        }

        // Notes: press and drag up or down, five pixels a semitone.
        var value = P(AcidLineLayout.Param(step, "note"));
        if (value is null)
        {
            return;
        }

        // A type gesture enters the step's semitone exactly.
        if (NumericEntry.IsTypeGesture(e))
        {
            // The entry box covers the step's whole note area.
            NumericEntry.Open(this, NumericField.For(value, value.Name), null, new Rect(
                Label + step * Cell(size),
                Header,
                Cell(size),
                notesBottom - Header));
            return;
        }

        // Opened here and closed on release or on lost capture, so the whole drag is one undo
        // level.
        _gesture = Box.BeginGesture("Edit Acid Step Note");
        _dragStep = step;
        _dragStartY = p.Y;
        _dragStartValue = value.Value;
        e.Pointer.Capture(this);
    }

    /// <summary>One toggle as an undoable step. octave cycles −1 → 0 → +1 → −1.</summary>
    void Click(int step, string field, string label)
    {
        var p = P(AcidLineLayout.Param(step, field));
        if (p is null)
        {
            return;
        }

        using (Box.BeginGesture(label))
        {
            if (field == "octave")
            {
                // Thresholds of ±0.5 round the stored value: +1 goes to −1, −1 goes to 0, and 0
                // goes to +1.
                p.SetValue(p.Value >= 0.5 ? -1 : p.Value <= -0.5 ? 0 : 1);
            }
            else
            {
                p.Toggle();
            }

            InvalidateVisual();
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (_dragStep < 0 || P(AcidLineLayout.Param(_dragStep, "note")) is not { } value)
        {
            return;
        }

        // The drag is measured from the press point, not from the last move, so rounding never
        // accumulates. Example: a drag up of 12 px from 3 gives round(3 + 2.4) = 5.
        value.SetValue(Math.Clamp(
            Math.Round(_dragStartValue + (_dragStartY - e.GetPosition(this).Y) / 5d),
            value.Info.Min,
            value.Info.Max));
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // Capture is released only if a drag is in progress, since a click on a toggle never
        // captured the pointer.
        if (_dragStep >= 0)
        {
            e.Pointer.Capture(null);
        }

        _dragStep = -1;
        _gesture?.Dispose();
        _gesture = null;
    }

    // Lost capture ends the drag too; without this the gesture, and the undo level
    // behind it, never closes.
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        _dragStep = -1;
        _gesture?.Dispose();
        _gesture = null;
        base.OnPointerCaptureLost(e);
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        // Below this size the label column and rows leave no usable cells, so nothing is drawn.
        if (size.Width < 120 || size.Height < 70)
        {
            return;
        }

        ctx.FillRectangle(Brushes.Transparent, new Rect(size));
        var cell = Cell(size);
        var notesBottom = NotesBottom(size);
        var steps = (int)Math.Round(V("steps", 16d));
        var notesMode = V("mode", 0d) >= 0.5;
        // The first live output is the playing step index. A NaN or negative value lights no
        // column.
        var idx = Box.LiveOutputs.Count > 0 ? Box.LiveOutputs[0] : double.NaN;
        var current = double.IsFinite(idx) && idx >= 0 ? (int)Math.Round(idx) : -1;

        // On steps light in the display accent, accent steps in the second accent; both grey out when disabled.
        var onBrush = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";
        var accentBrush = Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale";
        Text(ctx, "Step", new Point(2d, 1d), "Nd.Brush.DisplayTitle", 9d, false, false);
        Text(ctx, "Note", new Point(2d, Header + 2d), "Nd.Brush.DisplayScale", 9d, false, false);
        for (var r = 0; r < RowNames.Length; r++)
        {
            Text(ctx, RowNames[r], new Point(2d, notesBottom + r * Row + 1d), "Nd.Brush.DisplayScale", 9d, false, false);
        }

        for (var step = 0; step < 16; step++)
        {
            var x = Label + step * cell;
            // In notes mode, or past the step count, a step is drawn greyed out while its stored
            // values stay.
            var unused = step >= steps || notesMode;
            var on = V(AcidLineLayout.Param(step, "on")) >= 0.5;
            var head = new Rect(x + 1d, 1d, cell - 2d, Header - 2d);
            ctx.DrawRectangle(
                on && !unused ? Brush("Nd.Brush.ControlOn") : Brush("Nd.Brush.ControlBg"),
                step == current ? new Pen(Brush("Nd.Brush.DisplayTitle")) : null,
                head);
            Text(
                ctx,
                (step + 1).ToString(CultureInfo.InvariantCulture),
                new Point(x + cell / 2d, 1d),
                on && !unused ? "Nd.Brush.Display" : "Nd.Brush.DisplayScale",
                9d,
                false,
                true);

            var body = new Rect(x + 1d, Header + 1d, cell - 2d, notesBottom - Header - 2d);
            if (step % 4 == 0)
            {
                ctx.DrawRectangle(Alpha("Nd.Brush.DisplayLine", 0.35), null, body);
            }

            var note = on && !unused;
            var brush = !note ? "Nd.Brush.DisplayScale" : step == current ? onBrush : "Nd.Brush.Range";

            // The note as a bar over two octaves, -12 to +12 semitones, with its name above.
            if (on)
            {
                var semi = (int)Math.Round(V(AcidLineLayout.Param(step, "note")));
                var height = body.Height - 22d;
                // Maps −12..+12 semitones linearly into the bar's height. Example: semitone 0 sits
                // halfway, at Bottom − 8 − height/2.
                var top = body.Bottom - 8d - height * (semi + 12) / 24d;
                ctx.DrawRectangle(
                    Brush(brush),
                    null,
                    new Rect(body.X + 1, top, body.Width - 2, 6));
                Text(
                    ctx,
                    AcidLineLayout.NoteName(semi),
                    new Point(body.X + body.Width / 2d, top - 11d),
                    brush,
                    9d,
                    false,
                    true);
            }

            var octave = (int)Math.Round(V(AcidLineLayout.Param(step, "octave")));
            var rows = new[]
            {
                octave != 0,
                V(AcidLineLayout.Param(step, "accent")) >= 0.5,
                V(AcidLineLayout.Param(step, "slide")) >= 0.5,
            };

            for (var r = 0; r < RowFields.Length; r++)
            {
                var cellRect = new Rect(x + 2d, notesBottom + r * Row + 1d, cell - 4d, Row - 2d);
                // A toggle row only lights when the step is on, but the octave label still shows
                // for an off step.
                var lit = rows[r] && on;
                ctx.DrawRectangle(
                    lit ? r == 1 ? Brush(accentBrush) : Brush(onBrush) : null,
                    new Pen(Alpha("Nd.Brush.DisplayScale", lit ? 0d : 0.45)),
                    cellRect,
                    2d, 2d);
                if (r == 0 && octave != 0)
                {
                    Text(
                        ctx,
                        octave > 0 ? "up" : "dn",
                        new Point(cellRect.X + cellRect.Width / 2d, cellRect.Y),
                        lit ? "Nd.Brush.Display" : "Nd.Brush.DisplayScale",
                        9d,
                        false,
                        true);
                }
            }

            // A slide step draws a short tie across to the next step's column.
            if (rows[2] && on && step + 1 < 16)
            {
                ctx.DrawLine(
                    new Pen(Alpha(onBrush, 0.6), 1.5),
                    new Point(x + cell - 3d, notesBottom - 4d),
                    new Point(x + cell + 3d, notesBottom - 4d));
            }
        }

        if (notesMode)
        {
            Text(
                ctx,
                "Notes mode: the MIDI notes play as written",
                new Point(Label + (size.Width - Label) / 2d, Header + 4d),
                "Nd.Brush.DisplayTitle",
                9d,
                false,
                true);
        }
    }
}
