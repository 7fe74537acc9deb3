using System;
using System.Collections.Generic;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.Controls;

/// <summary>
/// The view state of a clip editor strip (piano roll, clip envelopes): horizontal zoom and
/// scroll in clip beats, the edit grid and its snapping, the drawing modes and the shown
/// expression and velocity ranges.
/// </summary>
public sealed class PianoRollState : ObservableObject
{
    /// <summary>The grid steps offered, in beats (1 = a quarter note).</summary>
    public static readonly IReadOnlyList<double> GridChoices = [4, 2, 1, 0.5, 0.25, 0.125, 0.0625];

    public const double MinPixelsPerBeat = 2, MaxPixelsPerBeat = 4000;

    private double _pixelsPerBeat = 60;
    private double _offsetBeats;
    private double _grid = 0.25;
    private bool _triplet;
    private bool _snap = true;
    private bool _drawMode;
    private bool _wandMode;
    private bool _showExpression;
    private NoteExpressionKind _expressionLane = NoteExpressionKind.Pitch;
    private double _topPitch = 84;
    private double _keyHeight = 12;
    private double _velocityViewMinimum = 1;
    private double _velocityViewMaximum = 127;

    public double PixelsPerBeat
    {
        get => _pixelsPerBeat;
        set { if (Set(ref _pixelsPerBeat, Math.Clamp(value, MinPixelsPerBeat, MaxPixelsPerBeat))) Raise(nameof(Zoom)); }
    }

    /// <summary>The horizontal zoom (pixels per beat).</summary>
    public double Zoom => PixelsPerBeat;

    /// <summary>The clip beat at the left edge; never before 0.</summary>
    public double OffsetBeats { get => _offsetBeats; set => Set(ref _offsetBeats, Math.Max(0, value)); }

    public double X(double beat) => (beat - OffsetBeats) * PixelsPerBeat;
    public double Beat(double x) => x / PixelsPerBeat + OffsetBeats;

    /// <summary>Zooms keeping the beat under <paramref name="pivotX"/> in place.</summary>
    public void ZoomAround(double pivotX, double factor)
    {
        var beat = Beat(pivotX);
        PixelsPerBeat *= factor;
        OffsetBeats = beat - pivotX / PixelsPerBeat;
    }

    /// <summary>The pitch at the top edge (a fraction while scrolled between keys).</summary>
    public double TopPitch { get => _topPitch; set => Set(ref _topPitch, Math.Clamp(value, 11, 127)); }

    /// <summary>The height of one key row, in pixels.</summary>
    public double KeyHeight { get => _keyHeight; set => Set(ref _keyHeight, Math.Clamp(value, 4, 40)); }

    /// <summary>The top of a pitch's row.</summary>
    public double Y(int pitch) => (TopPitch - pitch) * KeyHeight;

    /// <summary>The pitch whose row holds a y.</summary>
    public int Pitch(double y) => Math.Clamp((int)Math.Ceiling(TopPitch - y / KeyHeight), 0, 127);

    /// <summary>A new clip in view: scrolled to its start, zoomed to show about four bars of it.</summary>
    public void ShowClip(ClipModel clip)
    {
        OffsetBeats = 0;
        PixelsPerBeat = 720 / Math.Max(4, Math.Min(16, clip.Length));
    }

    /// <summary>The straight grid step in beats.</summary>
    public double Grid { get => _grid; set { if (Set(ref _grid, value > 0 ? value : 0.25)) RaiseGrid(); } }

    /// <summary>Triplet steps: two thirds of the straight grid.</summary>
    public bool Triplet { get => _triplet; set { if (Set(ref _triplet, value)) RaiseGrid(); } }

    /// <summary>Edits land on the grid.</summary>
    public bool Snap { get => _snap; set => Set(ref _snap, value); }

    /// <summary>The grid step edits snap to and quantize uses, in beats.</summary>
    public double EffectiveGrid => Triplet ? Grid * 2 / 3 : Grid;

    /// <summary>The grid as a note value: "1/16", "1/8T", "1 Bar".</summary>
    public string GridLabel => Grid >= 4 ? $"{Grid / 4:0} Bar" + (Grid > 4 ? "s" : "")
        : $"1/{4 / Grid:0}" + (Triplet ? "T" : "");

    /// <summary>A beat on the grid while snapping (and not <paramref name="bypass"/>ed).</summary>
    public double SnapBeat(double beat, bool bypass = false)
    {
        if (bypass || !Snap) return beat;
        var step = EffectiveGrid;
        return Math.Round(beat / step) * step;
    }

    private void RaiseGrid()
    {
        Raise(nameof(EffectiveGrid));
        Raise(nameof(GridLabel));
    }

    /// <summary>A click draws a note.</summary>
    public bool DrawMode { get => _drawMode; set => Set(ref _drawMode, value); }

    /// <summary>The magic wand writes notes.</summary>
    public bool WandMode { get => _wandMode; set => Set(ref _wandMode, value); }

    /// <summary>The expression lane is shown.</summary>
    public bool ShowExpression { get => _showExpression; set => Set(ref _showExpression, value); }

    /// <summary>Which per-note expression the lane edits.</summary>
    public NoteExpressionKind ExpressionLane { get => _expressionLane; set => Set(ref _expressionLane, value); }

    /// <summary>The velocity lane's shown range (1..127).</summary>
    public double VelocityViewMinimum { get => _velocityViewMinimum; set => Set(ref _velocityViewMinimum, Math.Clamp(value, 0, 126)); }
    public double VelocityViewMaximum { get => _velocityViewMaximum; set => Set(ref _velocityViewMaximum, Math.Clamp(value, 1, 127)); }
}
