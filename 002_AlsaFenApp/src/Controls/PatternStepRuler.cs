using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

// Step ruler for PatternStepGrid: label density follows the grid's zoom (CellWidth)
// and the scroll offset is applied while drawing, clipped to the ruler's bounds.
public sealed class PatternStepRuler : Control
{
	public const double RulerHeight = 20;
	public required PatternStepGrid Grid { get; init; }
	public double Offset { get; set; }

	public PatternStepRuler()
	{
		Height = RulerHeight;
		ClipToBounds = true;
		ActualThemeVariantChanged += (_, _) => InvalidateVisual();
	}

	public override void Render(DrawingContext c)
	{
		base.Render(c);
		c.FillRectangle(Grid.Brush("Panel"), new(Bounds.Size));
		var p = Grid.Editor?.Clip?.Pattern;
		if (p is null || Grid.Editor!.Clip is not { } clip) return;
		var text = Grid.Brush("TextDim");
		// Labels start at one beat and are spread further apart until they fit.
		var stride = PatternStepGrid.StepsPerBeat(p);
		while (stride * Grid.CellWidth < 24 && stride < 128) stride *= 2;
		// Steps are counted at the base step length, matching the grid width.
		var steps = (int)Math.Ceiling(p.GridBeats / p.StepBeats);
		var line = new Pen(text);
		for (var i = 0; i < steps; i += stride)
		{
			// Labels use the base cell width, so they line up with rows whose steps are one base
			// step long.
			var x = i * Grid.CellWidth - Offset;
			if (x > Bounds.Width) break;
			c.DrawLine(line, new(x + .5, 8), new(x + .5, 18));
			PatternStepGrid.Text(c, (i + 1).ToString(CultureInfo.InvariantCulture), new(x + 3, 3),
				Math.Max(stride * Grid.CellWidth - 4, 22), text);
		}
		// Rhythm cycle, then the same playhead line as the lane.
		c.FillRectangle(Grid.Brush("Accent"), new(-Offset, 18, Math.Max(0, p.Cycle / p.StepBeats * Grid.CellWidth), 2));
		if (Grid.Editor.Playhead >= 0 && Grid.Editor.Playhead < clip.Length)
		{
			// Unlike the lane, this wraps by the pattern cycle rather than by one row's sequence.
			var x = PatternModel.Wrap(Grid.Editor.Playhead + p.Phase, p.Cycle) / p.StepBeats * Grid.CellWidth - Offset;
			c.DrawLine(new Pen(Grid.Brush("Playhead"), 1), new(x, 0), new(x, RulerHeight));
		}
	}
}
