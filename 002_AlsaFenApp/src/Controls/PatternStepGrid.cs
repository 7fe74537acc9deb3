/*
 * Draws a clip's step pattern as one row per pitch and turns pointer and keyboard input into
 * pattern commands sent through the editor. Refresh must run after the editor's clip changes: it
 * rebuilds the (pitch, step) note cache, fixes the selection and sizes the control, and Render
 * reads only that cache, VisibleRows and any paint gesture in progress. A left-button press starts
 * a gesture that records the clip and project generation, moves add cells, and release sends one
 * "pattern.paint" command only if both are unchanged. Escape, capture loss and detachment drop the
 * gesture without sending anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Themes;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

// Sampler step lane.  Each row is one pitch and is drawn in steps along the horizontal axis; the
// active authoring layer decides which per-step value is visualised inside a cell.
public sealed class PatternStepGrid : Control
{
	public const double RowHeight = 19;
	public double CellWidth { get; set; } = 24;
	public int SelectedPitch { get; private set; } = 36;
	public int SelectedStep { get; private set; }
	public bool Fold { get; set; }
	public bool Preview { get; set; } = true;
	public PatternStepLayer Layer { get; set; }
	public ClipEditorViewModel Editor { get; set; }
	public IReadOnlyList<PatternRow> VisibleRows { get; private set; } = [];
	public event EventHandler SelectionChanged;

	readonly HashSet<(int, int)> _paint = [];
	MidiClipModel _source;
	long _generation;
	bool _enabled;
	(int Pitch, int Step)? _lastCell;
	Dictionary<(int, int), NoteModel> _cells = [];
	MidiClipModel _cached;
	int? _sounding;

	public PatternStepGrid() { Focusable = true; ActualThemeVariantChanged += (_, _) => InvalidateVisual(); }
	public double WidthOf(PatternRow row)
	{
		// Scales the base width by the row's step length over the pattern step, e.g. CellWidth 24,
		// row beats 0.5, StepBeats 0.25 gives 48.
		var p = Editor?.Clip?.Pattern; return p is null ? CellWidth : CellWidth * p.BeatsOf(row) / p.StepBeats;
	}
	public Rect CellBounds(int pitch, int step)
	{
		var index = 0;
		// Keeps the last matching row; with no match the index stays 0 and the first row's
		// geometry is used.
		for (var row = 0; row < VisibleRows.Count; row++) if (VisibleRows[row].Pitch == pitch) index = row;
		// The index can only be out of range when no rows are visible, so the base width is used
		// then.
		var width = index < VisibleRows.Count ? WidthOf(VisibleRows[index]) : CellWidth;
		return new(step * width, index * RowHeight, width, RowHeight);
	}
	public NoteModel CellAt(int pitch, int step) => _cells.GetValueOrDefault((pitch, step));
	/// <summary>
	/// Clears only the selected cell, by sending setStep with enabled false.
	/// </summary>
	public void DeleteSelection() => Editor?.PatternCommand("pattern.setStep", new JsonObject { ["pitch"] = SelectedPitch, ["step"] = SelectedStep, ["enabled"] = false });
	public void Select(int pitch, int step) { SelectedPitch = pitch; SelectedStep = step; Refresh(); SelectionChanged?.Invoke(this, EventArgs.Empty); }

	public void Refresh()
	{
		var pattern = Editor?.Clip?.Pattern; if (pattern is not null)
		{
			// The cache is rebuilt only when Editor.Clip is a different object; ToDictionary
			// throws if two notes fall on the same pitch and step.
			if (!ReferenceEquals(_cached, Editor!.Clip)) { _cached = Editor.Clip; _cells = _cached.Notes.ToDictionary(n => (n.Pitch, pattern.Step(n))); }
			// Moves the selection to the first row when the selected pitch is no longer in the
			// pattern.
			if (!pattern.Rows.Any(r => r.Pitch == SelectedPitch)) SelectedPitch = pattern.Rows[0].Pitch;
			// Keeps the selected step inside the selected row's authored steps.
			SelectedStep = Math.Clamp(SelectedStep, 0, pattern.StepsOf(pattern.RowOf(SelectedPitch)) - 1);
			// Folding keeps the selected row plus every row that holds at least one note.
			IReadOnlyList<PatternRow> visible = Fold
				? [.. pattern.Rows.Where(r => r.Pitch == SelectedPitch || _cached.Notes.Any(n => n.Pitch == r.Pitch))] : pattern.Rows;
			// Width covers the whole grid at base cell width, e.g. 4 grid beats at 0.25 beats per
			// step gives 16 × 24 = 384.
			VisibleRows = visible; Width = pattern.GridBeats / pattern.StepBeats * CellWidth; Height = VisibleRows.Count * RowHeight;
		}
		else { VisibleRows = []; Width = 0; Height = RowHeight; _cached = null; _cells = []; }
		InvalidateVisual();
	}
	/// <summary>
	/// Falls back to gray when the theme has no brush of that name.
	/// </summary>
	internal IBrush Brush(string name) => this.TryFindResource($"Nd.Brush.{name}", ActualThemeVariant, out var value) && value is IBrush brush ? brush : Brushes.Gray;
	/// <summary>
	/// Only solid colour brushes can be faded; any other brush comes back unchanged.
	/// </summary>
	internal static IBrush Faded(IBrush brush, double alpha) => brush is ISolidColorBrush c ? new SolidColorBrush(c.Color, alpha) : brush;

	/// <summary>
	/// For example StepBeats 0.25 gives 4; steps of a beat or longer give 1.
	/// </summary>
	internal static int StepsPerBeat(PatternModel p) => Math.Max(1, (int)Math.Round(1 / p.StepBeats));
	/// <summary>
	/// For example Offset 0.25 gives "+25 %", Pitch −3 gives "-3", and Chance or Length 0.5 gives
	/// "50 %".
	/// </summary>
	internal static string LayerText(PatternStepLayer layer, double value) => layer switch
	{
		PatternStepLayer.Velocity => value.ToString("0", CultureInfo.InvariantCulture),
		PatternStepLayer.Repeat => "×" + value.ToString("0", CultureInfo.InvariantCulture),
		PatternStepLayer.Pitch => value.ToString("+0;-0;0", CultureInfo.InvariantCulture),
		PatternStepLayer.Offset => (value * 100).ToString("+0;-0;0", CultureInfo.InvariantCulture) + " %",
		_ => (value * 100).ToString("0", CultureInfo.InvariantCulture) + " %",
	};
	internal static void Text(DrawingContext c, string text, Point at, double width, IBrush brush, double size = 10)
	{
		// Text is kept to one line, trimmed with an ellipsis, and given a width of at least 1.
		var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
			Typography.Regular, size, brush) { MaxTextWidth = Math.Max(1, width), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
		c.DrawText(formatted, at);
	}

	public override void Render(DrawingContext c)
	{
		base.Render(c); c.FillRectangle(Brush("Panel"), new(Bounds.Size));
		var p = Editor?.Clip?.Pattern; if (p is null || Editor!.Clip is not { } clip) return;
		var on = Brush("Accent"); var absent = Brush("TextDim"); var textOn = Brush("OnAccent");
		// When any row is soloed, every row that is not soloed is drawn in the dim colour.
		var solo = p.Rows.Any(r => r.Solo);
		for (var rowIndex = 0; rowIndex < VisibleRows.Count; rowIndex++)
		{
			var row = VisibleRows[rowIndex]; var y = rowIndex * RowHeight; var width = WidthOf(row);
			// Rows are laid out top to bottom, so the first row below the bounds ends drawing.
			var authored = p.StepsOf(row); if (y > Bounds.Height) break;
			if (row.Pitch == SelectedPitch) c.FillRectangle(Brush("LaneSelected"), new(0, y, Bounds.Width, RowHeight));
			var colour = row.Muted || solo && !row.Solo ? absent : on;
			// Steps per beat for this row, used for alternating shading and beat lines, e.g.
			// 0.25-beat steps give a stride of 4.
			var stride = Math.Max(1, (int)Math.Round(1 / p.BeatsOf(row)));
			var sequence = p.Sequence(row);
			// Enough columns to fill the control, which can be more than the row's authored steps.
			var count = (int)Math.Ceiling(Bounds.Width / Math.Max(1, width));
			for (var step = 0; step < count; step++)
			{
				var cell = new Rect(step * width, y, width, RowHeight).Deflate(width >= 6 ? 1 : 0);
				if (step >= authored)
				{
					// Columns past the authored steps repeat the row's sequence: the column is
					// mapped back through sequence and drawn faded when that source step holds a
					// note.
					if (_cells.ContainsKey((row.Pitch, sequence[step % sequence.Length]))) c.FillRectangle(Faded(colour, .22), cell, 2);
					continue;
				}
				var note = _cells.GetValueOrDefault((row.Pitch, step));
				// During a drag the gesture's mode overrides the stored state of each painted
				// cell.
				var active = _paint.Contains((row.Pitch, step)) ? _enabled : note is not null;
				if (active) DrawActive(c, cell, note, p, colour, textOn);
				else c.FillRectangle(Brush(step / stride % 2 == 0 ? "PanelRaised" : "Lane"), cell, 2);
				if (row.Pitch == SelectedPitch && step == SelectedStep) c.DrawRectangle(null, new Pen(Brush("Text"), 1), cell, 2, 2);
			}
			var line = new Pen(Brush("GridBar"), 1);
			for (var step = stride; step < authored; step += stride) c.DrawLine(line, new(step * width, y), new(step * width, y + RowHeight));
			if (Editor.Playhead >= 0 && Editor.Playhead < clip.Length)
			{
				// Wraps the phase-shifted playhead into the row's loop and turns it into a
				// fractional step, e.g. 0.25-beat steps, 8-step sequence, playhead 2.3 and phase 0
				// give 0.3 / 0.25 = slot 1.2.
				var beats = p.BeatsOf(row); var slot = PatternModel.Wrap(Editor.Playhead + p.Phase, sequence.Length * beats) / beats;
				// Clamping keeps a slot that reaches the sequence length inside the array.
				var playheadStep = Math.Min(sequence.Length - 1, (int)slot);
				// Places the line inside the mapped step by adding the slot's fraction, e.g.
				// (sequence[1] + 0.2) × width.
				var position = (sequence[playheadStep] + slot - playheadStep) * width;
				c.DrawLine(new Pen(Brush("Playhead"), 1), new(position, y), new(position, y + RowHeight));
			}
		}
	}
	void DrawActive(DrawingContext c, Rect cell, NoteModel note, PatternModel p, IBrush on, IBrush text)
	{
		// A cell painted on with no note yet shows as full; only the velocity, chance and length
		// layers give partial values.
		double value = note is null ? 1 : Layer switch
		{
			PatternStepLayer.Velocity => note.Velocity / 127.0,
			PatternStepLayer.Chance => note.Chance,
			PatternStepLayer.Length => p.LayerValue(note, PatternStepLayer.Length),
			_ => 1,
		};
		if (value >= 1) c.FillRectangle(on, cell, 2);
		else
		{
			c.FillRectangle(Faded(on, .32), cell, 2);
			// Length fills from the left, the other layers from the bottom, e.g. velocity 64 fills
			// about half the height.
			c.FillRectangle(on, Layer == PatternStepLayer.Length
				? new(cell.X, cell.Y, cell.Width * value, cell.Height)
				: new(cell.X, cell.Bottom - cell.Height * value, cell.Width, cell.Height * value), 2);
		}
		if (note is null) return;
		if (note.StepRepeat > 1)
		{
			var pen = new Pen(text);
			for (var tick = 1; tick < note.StepRepeat; tick++)
			{
				// StepRepeat 3 draws ticks at one third and two thirds of the cell.
				var x = cell.X + cell.Width * tick / note.StepRepeat;
				c.DrawLine(pen, new(x, cell.Y + 2), new(x, cell.Y + 6));
			}
		}
		if (Layer == PatternStepLayer.Offset && note.StepOffset != 0)
		{
			// The marker is shifted from the centre by the offset as a fraction of the cell width.
			var x = cell.Center.X + note.StepOffset * cell.Width;
			c.DrawLine(new Pen(text, 2), new(x, cell.Bottom - 5), new(x, cell.Bottom - 1));
		}
		if (cell.Width < 20) return;
		// When the active layer has nothing to show, a chance below 1 is labelled instead.
		var label = Layer switch
		{
			PatternStepLayer.Pitch when note.StepPitch != 0 => LayerText(Layer, note.StepPitch),
			PatternStepLayer.Offset when note.StepOffset != 0 => LayerText(Layer, note.StepOffset),
			PatternStepLayer.Repeat when note.StepRepeat > 1 => LayerText(Layer, note.StepRepeat),
			_ when note.Chance < 1 => LayerText(PatternStepLayer.Chance, note.Chance),
			_ => null,
		};
		if (label is not null) Text(c, label, new(cell.X + 2, cell.Y + 6), cell.Width - 3, text, 9);
	}
	(int Pitch, int Step)? Hit(Point at)
	{
		var p = Editor?.Clip?.Pattern; if (p is null || at.Y < 0) return null;
		var index = (int)(at.Y / RowHeight); if (index < 0 || index >= VisibleRows.Count || at.X < 0) return null;
		var row = VisibleRows[index]; var step = (int)Math.Floor(at.X / WidthOf(row));
		// Points past the row's authored steps do not hit, so the repeated columns cannot be
		// edited.
		return step < p.StepsOf(row) ? (row.Pitch, step) : null;
	}
	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		var p = Editor?.Clip?.Pattern; if (p is null || !Editor!.IsPattern) return;
		var point = e.GetPosition(this); var pointer = e.GetCurrentPoint(this);
		if (Hit(point) is not { } hit || !pointer.Properties.IsLeftButtonPressed && !pointer.Properties.IsRightButtonPressed) return;
		// Either button selects the cell; only the left button starts painting.
		Focus(); SelectedPitch = hit.Pitch; SelectedStep = hit.Step; SelectionChanged?.Invoke(this, EventArgs.Empty);
		if (pointer.Properties.IsLeftButtonPressed)
		{
			// The clip reference and generation are kept so release can tell whether the project
			// changed during the drag.
			_source = Editor.Clip; _generation = Editor.ProjectGeneration;
			// The whole drag uses one mode: it enables cells if the first cell was empty and
			// clears them otherwise.
			_enabled = !_source.Notes.Any(n => n.Pitch == hit.Pitch && p.Step(n) == hit.Step);
			_paint.Clear(); _paint.Add(hit); _lastCell = hit; e.Pointer.Capture(this);
			// Only enabling drags play the pitch, and StopSound ends it when the gesture ends.
			if (_enabled && Preview) { Editor.Audition(hit.Pitch, true); _sounding = hit.Pitch; }
		}
		InvalidateVisual(); e.Handled = true;
	}
	void StopSound() { if (_sounding is { } pitch) Editor?.Audition(pitch, false); _sounding = null; }
	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		if (_source is not null && Hit(e.GetPosition(this)) is { } hit)
		{
			// On the same row every step between the last and current cell is added, so fast moves
			// leave no gaps.
			if (_lastCell is { } start && start.Pitch == hit.Pitch) for (var step = Math.Min(start.Step, hit.Step); step <= Math.Max(start.Step, hit.Step); step++) _paint.Add((hit.Pitch, step));
			else _paint.Add(hit);
			_lastCell = hit; InvalidateVisual();
		}
	}
	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e); if (_source is null) return;
		// A drag whose clip or generation changed is discarded instead of sent.
		var applies = ReferenceEquals(Editor?.Clip, _source) && Editor.ProjectGeneration == _generation;
		// The cells and mode are copied before Cancel clears the gesture state.
		var paint = _paint.ToArray(); var enabled = _enabled; Cancel(); e.Pointer.Capture(null);
		if (applies) Editor!.PatternCommand("pattern.paint", new JsonObject { ["cells"] = new JsonArray(paint.Select(cell => (JsonNode)new JsonArray(cell.Item1, cell.Item2)).ToArray()), ["enabled"] = enabled });
		SelectionChanged?.Invoke(this, EventArgs.Empty); e.Handled = true;
	}
	protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) { Cancel(); base.OnPointerCaptureLost(e); }
	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) { Cancel(); base.OnDetachedFromVisualTree(e); }
	void Cancel()
	{
		StopSound();
		_source = null; _paint.Clear(); _lastCell = null; InvalidateVisual();
	}
	protected override void OnKeyDown(KeyEventArgs e)
	{
		if (e.Key == Key.Escape) { Cancel(); e.Handled = true; }
		else if (e.Key is Key.Delete or Key.Back) { DeleteSelection(); e.Handled = true; }
		else if (Editor?.Clip?.Pattern is { } p && e.Key is Key.Up or Key.Down or Key.Left or Key.Right && VisibleRows.Count > 0)
		{
			// Up and Down move one visible row, clamped to the ends; if the selected pitch is
			// hidden FindIndex gives −1, so the move lands on the first row.
			var row = Math.Clamp(VisibleRows.ToList().FindIndex(r => r.Pitch == SelectedPitch) + (e.Key == Key.Up ? -1 : e.Key == Key.Down ? 1 : 0), 0, VisibleRows.Count - 1);
			SelectedPitch = VisibleRows[row].Pitch;
			// The step is clamped to the new row's authored steps, which may differ from the old
			// row.
			SelectedStep = Math.Clamp(SelectedStep + (e.Key == Key.Left ? -1 : e.Key == Key.Right ? 1 : 0), 0, p.StepsOf(VisibleRows[row]) - 1);
			SelectionChanged?.Invoke(this, EventArgs.Empty); InvalidateVisual(); e.Handled = true;
		}
		// The base handler also runs for keys this control has already handled.
		base.OnKeyDown(e);
	}
}
