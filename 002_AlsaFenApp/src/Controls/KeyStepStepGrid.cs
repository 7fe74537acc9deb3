/*
 * Draws a 64-step note pattern as a piano roll, with a step ruler on top, piano keys on the left
 * and a velocity lane along the bottom, and edits it with the pointer and keyboard. A press picks
 * a mode from where it lands: ruler, velocity lane, or a note to resize or move. Later pointer
 * moves act in that mode until release clears it. Every note change goes through Edit, which
 * writes the pattern, raises StepEdited and redraws. Ruler drags only raise LengthEdited. The
 * selected note is tracked by step and pitch, so any edit that moves it must also update
 * _selected.
 */
using System.Collections.Immutable;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.KeyStep;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

public sealed class KeyStepStepGrid : KeyStepControl
{
    /// <summary>
    /// Layout sizes in Avalonia units. The grid lies between the ruler and the velocity lane, with
    /// one RowHeight row per pitch.
    /// </summary>
    public const double RulerHeight = 18, KeysWidth = 34, VelocityHeight = 46, RowHeight = 10;
    private KeyStepPattern? _pattern;
    /// <summary>
    /// Pitch serves as a note's identity within its step, because adding or moving a note drops any
    /// other note of that pitch in the same step.
    /// </summary>
    private (int step, int pitch)? _selected;
    private Mode _mode;
    /// <summary>
    /// The press point, plus the note and step as they were at the press. Moves are computed from
    /// these rather than added up move by move.
    /// </summary>
    private Point _press;
    private KeyStepNote _origin;
    private int _originStep;
    /// <summary>
    /// Pitches are fitted only when the first pattern arrives. A later pattern keeps the current
    /// scroll position.
    /// </summary>
    public KeyStepPattern? Pattern { get => _pattern; set { bool reset = _pattern is null; _pattern = value; if (reset && value is not null) FitPitches(); InvalidateVisual(); } }
    private double _top = 84;
    public double TopPitch { get => _top; set { _top = Math.Clamp(value, 20, 127); InvalidateVisual(); } }
    public void FitPitches()
    {
        if (_pattern is null) return;
        var pitch = Enumerable.Range(0, 64).SelectMany(s => _pattern.Notes(s)).Select(n => n.Pitch).ToList();
        // For example, a highest pitch of 60 puts pitch 65 at the top row. An empty pattern falls
        // back to 84.
        _top = pitch.Count == 0 ? 84 : Math.Clamp(pitch.Max() + 5, 20, 127);
        InvalidateVisual();
    }
    public event Action<int, IReadOnlyList<KeyStepNote>>? StepEdited;
    public event Action<int>? LengthEdited;

    public KeyStepStepGrid()
    {
        Name = "KeyStep.StepGrid";
        Focusable = true;
        Hint.SetText(this, "Click to add a note (up to 8 per step), drag its right edge for the length, drag it to move, double-click or right-click to delete, Cmd/Ctrl+click to type its numbers. Drag in the velocity lane; drag the ruler for Seq Length. Scroll to see other notes.");
    }
    /// <summary>
    /// Divides the width right of the keys into 64 columns of at least 4 units each. For example, a
    /// width of 674 gives (674 - 34) / 64 = 10.
    /// </summary>
    private double StepWidth => Math.Max(4, (Bounds.Width - KeysWidth) / 64);
    private double GridBottom => Bounds.Height - VelocityHeight;
    private double X(int step) => KeysWidth + step * StepWidth;
    /// <summary>
    /// With _top at 84, pitch 80 starts at 18 + 4 * 10 = 58.
    /// </summary>
    private double Y(int pitch) => RulerHeight + (_top - pitch) * RowHeight;
    private int StepAt(double x) => Math.Clamp((int)((x - KeysWidth) / StepWidth), 0, 63);
    /// <summary>
    /// Ceiling maps any y inside a row to that row's pitch. With _top at 84, y 58 and y 63 both
    /// give 80, and y 68 gives 79.
    /// </summary>
    private int PitchAt(double y) => Math.Clamp((int)Math.Ceiling(_top - (y - RulerHeight) / RowHeight), 0, 127);

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(Brush("Nd.Brush.ClipView"), bounds);
        var p = _pattern; int length = p?.Length ?? 16; double stepWidth = StepWidth;
        var gridRect = new Rect(KeysWidth, RulerHeight, bounds.Width - KeysWidth, Math.Max(0, GridBottom - RulerHeight));
        // The clip keeps rows and notes out of the ruler and the velocity lane. This matters
        // because the first row can start above the ruler when _top is fractional.
        using (context.PushClip(new Rect(0, RulerHeight, bounds.Width, gridRect.Height)))
        {
            // Starts at the row covering the top edge and stops below the grid bottom or at pitch
            // 0.
            for (int pitch = (int)Math.Ceiling(_top); Y(pitch) < GridBottom && pitch >= 0; pitch--)
            {
                double y = Y(pitch);
                context.FillRectangle(IsBlack(pitch) ? Brush("Nd.Brush.PianoRowBlack") : Brush("Nd.Brush.PianoRowWhite"), new Rect(KeysWidth, y, gridRect.Width, RowHeight));
                context.FillRectangle(IsBlack(pitch) ? Brush("Nd.Brush.PianoBlack") : Brush("Nd.Brush.PianoWhite"), new Rect(0, y, KeysWidth - 1, RowHeight - .5));
                // Every twelfth pitch gets a name label and a line under its row.
                if (pitch % 12 == 0)
                {
                    DrawText(context, NoteName(pitch), new Point(2, y - 1), 9, Brush("Nd.Brush.PianoBlack"));
                    context.DrawLine(PenOf("Nd.Brush.GridBar"), new Point(KeysWidth, y + RowHeight), new Point(bounds.Width, y + RowHeight));
                }
            }
            // Draws 65 lines so the right edge is closed. Every fourth line uses the bar pen.
            for (int step = 0; step <= 64; step++)
                context.DrawLine(PenOf(step % 4 == 0 ? "Nd.Brush.GridBar" : "Nd.Brush.GridBeat"), new Point(X(step), RulerHeight), new Point(X(step), GridBottom));
            context.FillRectangle(Brush("Nd.Brush.LoopShadeDark"), new Rect(X(length), RulerHeight, Math.Max(0, bounds.Width - X(length)), gridRect.Height));
            if (p is not null)
                for (int step = 0; step < 64; step++)
                    foreach (var note in p.Notes(step))
                    {
                        // Note length counts half steps, so a length of 2 spans one step. The
                        // width is never under 3 so short notes stay visible and clickable.
                        var rect = new Rect(X(step) + .5, Y(note.Pitch) + .5, Math.Max(3, stepWidth * note.Length / 2 - 1), RowHeight - 1);
                        bool selected = _selected is { } s && s.step == step && s.pitch == note.Pitch;
                        // Fill opacity runs from .35 at velocity 0 to 1 at 127. Notes past the
                        // sequence length are drawn in the dim colour.
                        context.DrawRectangle(Alpha(step < length ? "Nd.Brush.Accent" : "Nd.Brush.TextDim", .35 + .65 * note.Velocity / 127), new Pen(selected ? Brush("Nd.Brush.Text") : Brush("Nd.Brush.ClipView"), selected ? 1.5 : 1, null, PenLineCap.Flat, PenLineJoin.Bevel, RowHeight), rect, 1.5, 1.5);
                    }
        }
        context.FillRectangle(Brush("Nd.Brush.Chrome"), new Rect(0, 0, bounds.Width, RulerHeight));
        // Labels every fourth step, counting from 1: 1, 5, 9 and so on.
        for (int bar = 0; bar < 64; bar += 4)
            DrawText(context, (bar + 1).ToString(CultureInfo.InvariantCulture), new Point(X(bar) + 2, 3), 9, Brush("Nd.Brush.TextDim"));
        double layoutX = X(length);
        context.DrawRectangle(Brush("Nd.Brush.DisplayAccent"), null, new Rect(layoutX - 2, 0, 4, RulerHeight));
        DrawText(context, $"{length} steps", new Point(layoutX + 5, 3), 9, Brush("Nd.Brush.Text"));
        var lanes = new Rect(KeysWidth, GridBottom + 4, bounds.Width - KeysWidth, VelocityHeight - 6);
        context.FillRectangle(Brush("Nd.Brush.Lane"), new Rect(0, GridBottom, bounds.Width, VelocityHeight));
        DrawText(context, "Vel", new Point(4, GridBottom + 4), 9, Brush("Nd.Brush.TextDim"));
        if (p is null) return;
        for (int step = 0; step < 64; step++)
            foreach (var n in p.Notes(step).OrderBy(n => { var s = _selected; return s is { } v && v.step == step && v.pitch == n.Pitch ? 1 : 0; }))
            {
                double barh = lanes.Height * n.Velocity / 127;
                double x = X(step) + stepWidth / 2;
                var selected = _selected is { } s && s.step == step && s.pitch == n.Pitch;
                var brush = selected ? Brush("Nd.Brush.Text") : Alpha("Nd.Brush.Accent", (step < length ? .9 : .35));
                context.DrawLine(new Pen(brush, Math.Max(1.5, stepWidth * .35), null, PenLineCap.Flat, PenLineJoin.Bevel, RowHeight), new Point(x, lanes.Bottom), new Point(x, lanes.Bottom - barh));
            }
    }

    /// <summary>
    /// Scans back from the step under the pointer, because a long note that starts earlier can
    /// reach across later columns. The nearest start wins. The hit width matches the drawn width.
    /// </summary>
    private (int step, KeyStepNote note)? NoteAt(Point at)
    {
        if (_pattern is null || at.Y < RulerHeight || at.Y > GridBottom) return null;
        int pitch = PitchAt(at.Y);
        for (int step = StepAt(at.X); step >= 0; step--)
            foreach (var n in _pattern.Notes(step))
                if (n.Pitch == pitch && at.X >= X(step) && at.X <= X(step) + Math.Max(3, StepWidth * n.Length / 2)) return (step, n);
        return null;
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_pattern is null || !IsEffectivelyEnabled) return;
        Focus();
        var at = e.GetPosition(this);
        var point = e.GetCurrentPoint(this).Properties;
        _press = at;
        if (at.Y < RulerHeight) { _mode = Mode.Length; SetLength(at.X); e.Pointer.Capture(this); e.Handled = true; return; }
        if (at.Y > GridBottom) { _mode = Mode.Velocity; SetVelocity(at); e.Pointer.Capture(this); e.Handled = true; return; }
        var note = NoteAt(at);
        // Cmd/Ctrl+click on a note opens typed fields instead of selecting it.
        if (note is { } hit && NumericEntry.IsCommandClick(e)) { OpenNoteFields(hit.step, hit.note, at); e.Handled = true; return; }
        // Right-click deletes the note under the pointer if there is one. Double-click deletes
        // only when on a note.
        if (point.IsRightButtonPressed || (e.ClickCount == 2 && note is not null)) { if (note is { } n2) Remove(n2.step, n2.note.Pitch); e.Handled = true; return; }
        if (!point.IsLeftButtonPressed) return;
        if (note is { } found)
        {
            _selected = (found.step, found.note.Pitch); _origin = found.note; _originStep = found.step;
            double centreX = X(found.step) + StepWidth * found.note.Length / 2;
            // A press within 5 units of the note's right end, or past it, resizes the note.
            // Anywhere else it moves the note.
            _mode = at.X > centreX - 5 ? Mode.Resize : Mode.Move;
        }
        else
        {
            int step = StepAt(at.X), pitch = PitchAt(at.Y);
            // A step holds at most 8 notes, so a click on a full step adds nothing and captures
            // nothing.
            var ordinary = _pattern.Notes(step).Where(n => n.Pitch != pitch).ToList();
            if (ordinary.Count >= 8) return;
            // A new note gets velocity 100 and one step of length. It starts in resize mode so the
            // same drag sets its length.
            var added = new KeyStepNote(pitch, 100, 2);
            ordinary.Add(added);
            Edit(step, ordinary);
            _selected = (step, pitch); _origin = added; _originStep = step; _mode = Mode.Resize;
        }
        e.Pointer.Capture(this); e.Handled = true; InvalidateVisual();
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_pattern is null || _mode == Mode.None) return;
        var at = e.GetPosition(this);
        switch (_mode)
        {
            case Mode.Length: SetLength(at.X); break;
            case Mode.Velocity: SetVelocity(at); break;
            case Mode.Resize when _selected is { } s:
                // Measures from the step start in half steps. For example, with a step width of
                // 10, a pointer 25 units right gives 5 halves, which is 2.5 steps.
                int halves = Math.Clamp((int)Math.Round((at.X - X(s.step)) / StepWidth * 2), 1, 128);
                Replace(s.step, s.pitch, n => n with { Length = halves });
                break;
            case Mode.Move when _selected is { } selected:
                // For example, with a step width of 10, dragging 32 units right from step 3 rounds
                // to 3 steps and targets step 6.
                int target = Math.Clamp(_originStep + (int)Math.Round((at.X - _press.X) / StepWidth), 0, 63);
                int newPitch = Math.Clamp(_origin.Pitch + (int)Math.Round((_press.Y - at.Y) / RowHeight), 0, 127);
                if (target == selected.step && newPitch == selected.pitch) break;
                // A note already at newPitch in the target step would be replaced, so it is not
                // counted. Within the same step, every note counts.
                var keptAtTarget = _pattern.Notes(target).Where(n => n.Pitch != newPitch || target == selected.step).ToList();
                if (target != selected.step && keptAtTarget.Count >= 8) break;
                // The note is re-read from the pattern so any other edits made since the press
                // carry over.
                var moved = _pattern.Notes(selected.step).First(n => n.Pitch == selected.pitch) with { Pitch = newPitch };
                // Removal must come first. When the target is the same step, the second Edit then
                // reads the list without the old note.
                Edit(selected.step, _pattern.Notes(selected.step).Where(n => n.Pitch != selected.pitch).ToList());
                Edit(target, _pattern.Notes(target).Where(n => n.Pitch != newPitch).Append(moved).ToList());
                _selected = (target, newPitch);
                break;
        }
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Release ends any mode and frees the capture taken on press.
        if (_mode == Mode.None) return;
        _mode = Mode.None;
        e.Pointer.Capture(null);
    }
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Each wheel unit scrolls two pitches. TopPitch keeps the result within 20 to 127.
        TopPitch += e.Delta.Y * 2;
        e.Handled = true;
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Delete or Backspace removes the selected note, even one scrolled out of view.
        if (_selected is { } s && e.Key is Key.Delete or Key.Back) { Remove(s.step, s.pitch); e.Handled = true; }
    }

    private void OpenNoteFields(int step, KeyStepNote note, Point at)
    {
        var culture = CultureInfo.InvariantCulture;
        // Each commit looks the note up by its current pitch and updates the captured note. A Note
        // field that changes pitch therefore still lets later fields find it. If the note is gone,
        // nothing happens.
        void Apply(Func<KeyStepNote, KeyStepNote> edit)
        {
            if (_pattern is null) return;
            var notes = _pattern.Notes(step).ToList();
            int index = notes.FindIndex(n => n.Pitch == note.Pitch);
            if (index < 0) return;
            note = edit(notes[index]);
            notes[index] = note;
            _selected = (step, note.Pitch);
            Edit(step, notes);
        }
        // The fields pop up in a 64 by 20 box centred on the click.
        NumericEntry.Open(this, [
            new NumericField(note.Velocity.ToString(culture), NumericInput.Number, v => Apply(n => n with { Velocity = Math.Clamp((int)Math.Round(v), 1, 127) }), "Velocity"),
            new NumericField(note.Length.ToString(culture), NumericInput.Number, v => Apply(n => n with { Length = Math.Clamp((int)Math.Round(v), 1, 64) }), "Length"),
            new NumericField(note.Pitch.ToString(culture), NumericInput.Note, v => Apply(n => n with { Pitch = Math.Clamp((int)Math.Round(v), 0, 127) }), "Note")],
            at: new Rect(at - new Point(32, RowHeight), new Size(64, 20)));
    }

    private void SetLength(double x)
    {
        // Rounds to the nearest step boundary and clamps to 1 to 64. The pattern is not changed
        // here; listeners decide what to do with the new length.
        int length = Math.Clamp((int)Math.Round((x - KeysWidth) / StepWidth), 1, 64);
        if (_pattern is null || _pattern.Length == length) return;
        LengthEdited?.Invoke(length);
    }
    private void SetVelocity(Point at)
    {
        if (_pattern is null) return;
        int step = StepAt(at.X);
        // The point 2 units above the control's bottom maps to 0, and 40 units higher maps to 127.
        // For example, 10 units up gives 31.75, which rounds to 32. The result is clamped to at
        // least 1.
        int velocity = Math.Clamp((int)Math.Round((Bounds.Height - 2 - at.Y) / (VelocityHeight - 6) * 127), 1, 127);
        var notes = _pattern.Notes(step);
        if (notes.Count == 0) return;
        // If the selected note is in this step, only it changes. Otherwise every note in the step
        // gets the new velocity.
        int? only = _selected is { } s && s.step == step ? s.pitch : null;
        Edit(step, notes.Select(n => only is null || n.Pitch == only ? n with { Velocity = velocity } : n).ToList());
    }
    private void Replace(int step, int pitch, Func<KeyStepNote, KeyStepNote> change)
    {
        if (_pattern is null) return;
        var notes = _pattern.Notes(step).Select(n => n.Pitch == pitch ? change(n) : n).ToList();
        // Skipping unchanged lists keeps a resize drag from raising StepEdited on every move.
        if (notes.SequenceEqual(_pattern.Notes(step))) return;
        Edit(step, notes);
    }
    private void Remove(int step, int pitch)
    {
        if (_pattern is null) return;
        Edit(step, _pattern.Notes(step).Where(n => n.Pitch != pitch).ToList());
        if (_selected is { } s && s.step == step && s.pitch == pitch) _selected = null;
    }
    /// <summary>
    /// The pattern is written before StepEdited fires, so listeners read the new notes.
    /// </summary>
    private void Edit(int step, IReadOnlyList<KeyStepNote> notes)
    {
        _pattern?.SetNotes(step, notes);
        StepEdited?.Invoke(step, notes);
        InvalidateVisual();
    }
    private enum Mode { None, Resize, Move, Velocity, Length }
}
