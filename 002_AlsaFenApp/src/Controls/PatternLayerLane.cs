/*
 * Draws one bar per note of the selected row, showing the grid's current layer value between that
 * layer's minimum and maximum. Pointer drags turn the pointer height back into a value and send
 * `pattern.setStepLayer` commands to the grid's editor. `_editing` and `_lastStep` carry one drag
 * from press to release. `EditStarted` and `EditCompleted` bracket each drag, and `Finish` makes
 * sure the completion is raised once, however the drag ends.
 */
using System;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.Controls;

/// <summary>The value lane of the pattern's step layers: the selected layer's value
/// for each note of the selected row, drawn as bars on the layer's own ruler.</summary>
public sealed class PatternLayerLane : Control
{
    /// <summary>One lane's height.</summary>
    public const double LaneHeight = 40;

    /// <summary>The step grid this lane follows.</summary>
    public required PatternStepGrid Grid { get; init; }

    /// <summary>The step scroll, kept equal to the grid's.</summary>
    public double Offset { get; set; }

    private const double Top = 3;
    /// <summary>
    /// The height between the two `Top` margins, kept at least 1 so values never collapse onto one
    /// line; a 40 px lane gives 34.
    /// </summary>
    private double Usable => Math.Max(1, Bounds.Height - Top * 2);
    /// <summary>
    /// The step written by the previous `SetAt` of this drag; it is null at the start of a drag, so
    /// the first write covers one step.
    /// </summary>
    private int? _lastStep;
    private bool _editing;

    /// <summary>A drag begins / ends.</summary>
    public event EventHandler? EditStarted, EditCompleted;

    /// <summary>The y of a layer's value on its ruler — the minimum at the bottom,
    /// the maximum at the top.</summary>
    public double ValueY(PatternStepLayer layer, double value)
    {
        var info = PatternLayerInfo.Of(layer);
        // No clamping: with min 0, max 1 and a 40 px lane, value 0.25 maps to 3 + 34 × 0.75 =
        // 28.5, and values out of range land outside the lane.
        return Top + Usable * (1 - (value - info.Min) / (info.Max - info.Min));
    }

    /// <summary>
    /// Brushes are looked up on every render, so a theme change only needs a redraw.
    /// </summary>
    public PatternLayerLane() { Height = LaneHeight; ClipToBounds = true; ActualThemeVariantChanged += (_, _) => InvalidateVisual(); }

    public override void Render(DrawingContext c)
    {
        base.Render(c);
        c.FillRectangle(Grid.Brush("Field"), new Rect(Bounds.Size));
        // Without a pattern, or a row for the selected pitch, only the background is drawn.
        if (Grid.Editor?.Clip?.Pattern is not { } pattern
            || pattern.RowOf(Grid.SelectedPitch) is not { } row) return;
        var info = PatternLayerInfo.Of(Grid.Layer);
        var width = Grid.WidthOf(row);
        // Bipolar layers grow bars up or down from the zero line; the others grow up from the
        // bottom margin.
        var groundY = info.IsBipolar ? ValueY(Grid.Layer, 0) : Top + Usable;
        if (info.IsBipolar)
            c.DrawLine(new Pen(Grid.Brush("Border")), new Point(0, groundY), new Point(Bounds.Width, groundY));
        var value = Grid.Brush("Accent");
        var text = Grid.Brush("Text");
        var stepLine = new Pen(Grid.Brush("GridBar"));
        // Spacing of the bar lines in steps, rounded and at least 1 so the modulo below is safe;
        // `BeatsOf` 0.25 gives a line every 4 steps.
        var everyBar = Math.Max(1, (int)Math.Round(1 / pattern.BeatsOf(row)));
        for (var step = 0; step < pattern.StepsOf(row); step++)
        {
            var x = step * width - Offset;
            // Steps wholly left of the view are skipped, and the loop stops at the first step past
            // the right edge.
            if (x + width < 0) continue;
            if (x > Bounds.Width) break;
            if (step % everyBar == 0 && step > 0)
                c.DrawLine(stepLine, new Point(x, 0), new Point(x, Bounds.Height));
            if (Grid.CellAt(row.Pitch, step) is not { } cell) continue;
            var v = pattern.LayerValue(cell, Grid.Layer);
            var vy = ValueY(Grid.Layer, v);
            // Inset 2 px on each side, with a minimum height of 2, so a value sitting on the
            // ground line still shows.
            var rect = new Rect(x + 2, Math.Min(vy, groundY), Math.Max(1, width - 4), Math.Max(2, Math.Abs(vy - groundY)));
            c.FillRectangle(step == Grid.SelectedStep ? value : PatternStepGrid.Faded(value, 0.7), rect, 1);
            // Labels only appear when a step is at least 26 px wide, and their top is held inside
            // the lane.
            if (width >= 26)
                PatternStepGrid.Text(c, PatternStepGrid.LayerText(Grid.Layer, v),
                    new Point(x + 3, Math.Clamp(Math.Min(vy, groundY) - 13, 0, Bounds.Height - 13)),
                    width - 4, text, 9);
        }
    }

    // Drags write a setStepLayer command over the steps passed since the last move;
    // a double-click sets the step to the layer's default.
    private void SetAt(Point at, bool reset = false)
    {
        if (Grid.Editor?.Clip?.Pattern is not { } pattern
            || pattern.RowOf(Grid.SelectedPitch) is not { } row) return;
        var info = PatternLayerInfo.Of(Grid.Layer);
        var step = Math.Clamp((int)Math.Floor((at.X + Offset) / Grid.WidthOf(row)), 0, pattern.StepsOf(row) - 1);
        // The inverse of `ValueY`, clamped to the layer's range: a y of 20 in a 40 px lane with
        // range 0..1 gives 1 − 17/34 = 0.5. A double-click reset uses the layer default instead.
        var value = reset ? info.Default : info.Min + (1 - Math.Clamp((at.Y - Top) / Usable, 0, 1)) * (info.Max - info.Min);
        value = info.IsWhole ? Math.Round(value) : Math.Round(value * 100) / 100;
        // Spanning from the last step to this one fills the steps a fast move skipped; from step 3
        // to step 7, steps 3–7 all get the value.
        var lo = Math.Min(_lastStep ?? step, step);
        var hi = Math.Max(_lastStep ?? step, step);
        _lastStep = step;
        var cells = new JsonArray();
        for (var s = lo; s <= hi; s++)
            if (Grid.CellAt(row.Pitch, s) is not null) cells.Add(new JsonArray(row.Pitch, s, value));
        if (Grid.CellAt(row.Pitch, step) is not null && step != Grid.SelectedStep)
            Grid.Select(row.Pitch, step);
        // No command is sent when the span holds no notes.
        if (cells.Count > 0)
            Grid.Editor.PatternCommand("pattern.setStepLayer",
                new JsonObject { ["layer"] = info.Id, ["cells"] = cells });
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button edits, and only while the editor is in pattern mode.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || Grid.Editor?.IsPattern != true) return;
        _lastStep = null;
        _editing = true;
        EditStarted?.Invoke(this, EventArgs.Empty);
        // Capture keeps move events coming while the pointer is outside the lane.
        e.Pointer.Capture(this);
        SetAt(e.GetPosition(this), e.ClickCount == 2);
        e.Handled = true;
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_editing) SetAt(e.GetPosition(this));
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_editing) return;
        e.Pointer.Capture(null);
        Finish();
    }
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) { Finish(); base.OnPointerCaptureLost(e); }
    // Leaving the visual tree mid-drag must not leave a drag hung.
    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e) { Finish(); base.OnDetachedFromVisualTree(e); }
    private void Finish()
    {
        // Release and capture loss can both arrive for one drag; the guard raises `EditCompleted`
        // only for the first.
        if (!_editing) return;
        _editing = false;
        _lastStep = null;
        EditCompleted?.Invoke(this, EventArgs.Empty);
    }
}
