using System;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;

namespace AlsaFen.App.ViewModels;

/// <summary>
/// The arrangement's view of time: zoom (pixels per beat) and scroll offset, the snap grid
/// (adaptive to the zoom or fixed), the editing tool, and the project and transport values the
/// lanes draw (loop, signature, tempo, start marker, playhead). Beats are quarter notes.
/// </summary>
public sealed class TimelineState : ObservableObject
{
    /// <summary>The adaptive grid's densities; level 0 is the default.</summary>
    public static readonly string[] AdaptiveNames = ["Medium", "Narrow", "Narrowest", "Wide", "Widest"];
    /// <summary>The smallest spacing (px) of grid lines at each adaptive level.</summary>
    private static readonly double[] AdaptiveSpacing = [24, 12, 6, 48, 96];
    /// <summary>Adaptive levels ordered from widest to narrowest, for Narrow/Widen Grid.</summary>
    private static readonly int[] AdaptiveOrder = [4, 3, 0, 1, 2];

    /// <summary>The fixed grid choices; negative beats are whole bars of the time signature.</summary>
    public static readonly (string Name, double Beats)[] FixedChoices =
    [
        ("8 Bars", -8), ("4 Bars", -4), ("2 Bars", -2), ("1 Bar", -1),
        ("1/2", 2), ("1/4", 1), ("1/8", 0.5), ("1/16", 0.25), ("1/32", 0.125),
    ];

    public const double MinPixelsPerBeat = 0.5, MaxPixelsPerBeat = 2000;

    private double _pixelsPerBeat = 24;
    private double _offsetBeats;
    private bool _snapToGrid = true;
    private bool _snapToZeroCrossing;
    private bool _adaptiveGrid = true;
    private int _adaptiveLevel;
    private int _fixedIndex = 7;
    private bool _tripletGrid;
    private ArrangementTool _tool = ArrangementTool.Select;
    private bool _automationMode;
    private LoopRegion _loop = new(false, 0, 16);
    private TimeSignature _signature = new(4, 4);
    private double _tempo = 120;
    private double _startMarker;
    private double _playheadBeat;
    private bool _playing;

    /// <summary>Raised when devices were deleted, so editors of them close.</summary>
    public event EventHandler? DevicesDeleted;

    public double PixelsPerBeat
    {
        get => _pixelsPerBeat;
        set => Set(ref _pixelsPerBeat, Math.Clamp(value, MinPixelsPerBeat, MaxPixelsPerBeat));
    }

    /// <summary>The beat at the left edge of the lanes; never before 0.</summary>
    public double OffsetBeats
    {
        get => _offsetBeats;
        set => Set(ref _offsetBeats, Math.Max(0, value));
    }

    /// <summary>The x (px from the lanes' left edge) of a beat.</summary>
    public double X(double beat) => (beat - OffsetBeats) * PixelsPerBeat;

    /// <summary>The beat at an x.</summary>
    public double Beat(double x) => x / PixelsPerBeat + OffsetBeats;

    /// <summary>Zooms by <paramref name="factor"/> keeping the beat under <paramref name="pivotX"/> in place.</summary>
    public void ZoomAround(double pivotX, double factor)
    {
        var beat = Beat(pivotX);
        PixelsPerBeat *= factor;
        OffsetBeats = beat - pivotX / PixelsPerBeat;
    }

    /// <summary>
    /// Keeps the playhead on screen while playing: "scroll" holds it in the middle, "off" and
    /// "free-play" leave the view alone, every other mode turns a page at the edge.
    /// </summary>
    public void Follow(double width, string mode)
    {
        if (!Playing || width <= 0 || mode is "off" or "free-play") return;
        double visible = width / PixelsPerBeat;
        if (mode == "scroll")
        {
            OffsetBeats = PlayheadBeat - visible / 2;
            return;
        }
        if (PlayheadBeat < OffsetBeats || PlayheadBeat >= OffsetBeats + visible * 0.98)
            OffsetBeats = PlayheadBeat - visible * 0.02;
    }

    // --- grid ---------------------------------------------------------------------------

    public bool SnapToGrid { get => _snapToGrid; set { if (Set(ref _snapToGrid, value)) RaiseGrid(); } }

    public bool SnapToZeroCrossing { get => _snapToZeroCrossing; set => Set(ref _snapToZeroCrossing, value); }

    public void ToggleSnapToZeroCrossing() => SnapToZeroCrossing = !SnapToZeroCrossing;

    /// <summary>Whether the grid follows the zoom (else it is the fixed choice).</summary>
    public bool AdaptiveGrid { get => _adaptiveGrid; set { if (Set(ref _adaptiveGrid, value)) RaiseGrid(); } }

    /// <summary>The adaptive density; picking one turns the adaptive grid and snapping on.</summary>
    public int AdaptiveLevel
    {
        get => _adaptiveLevel;
        set
        {
            Set(ref _adaptiveLevel, Math.Clamp(value, 0, AdaptiveNames.Length - 1));
            AdaptiveGrid = true;
            SnapToGrid = true;
            RaiseGrid();
        }
    }

    /// <summary>The fixed choice (<see cref="FixedChoices"/>); picking one turns the fixed grid and snapping on.</summary>
    public int FixedIndex
    {
        get => _fixedIndex;
        set
        {
            Set(ref _fixedIndex, Math.Clamp(value, 0, FixedChoices.Length - 1));
            AdaptiveGrid = false;
            SnapToGrid = true;
            RaiseGrid();
        }
    }

    /// <summary>Note-value steps become triplets (two thirds as long).</summary>
    public bool TripletGrid { get => _tripletGrid; set { if (Set(ref _tripletGrid, value)) RaiseGrid(); } }

    /// <summary>A fixed grid with or without triplets.</summary>
    public void SetFixedGrid(int index, bool triplet)
    {
        FixedIndex = index;
        TripletGrid = triplet;
    }

    /// <summary>One step finer: the next denser adaptive level, or the next shorter fixed choice.</summary>
    public void NarrowGrid()
    {
        if (AdaptiveGrid)
        {
            int at = Array.IndexOf(AdaptiveOrder, AdaptiveLevel);
            AdaptiveLevel = AdaptiveOrder[Math.Min(AdaptiveOrder.Length - 1, at + 1)];
        }
        else FixedIndex = FixedIndex + 1;
    }

    /// <summary>One step coarser.</summary>
    public void WidenGrid()
    {
        if (AdaptiveGrid)
        {
            int at = Array.IndexOf(AdaptiveOrder, AdaptiveLevel);
            AdaptiveLevel = AdaptiveOrder[Math.Max(0, at - 1)];
        }
        else FixedIndex = FixedIndex - 1;
    }

    /// <summary>The grid step in beats: the fixed choice, or the adaptive step that keeps lines apart by the level's spacing.</summary>
    public double GridStep()
    {
        double bar = Signature.BeatsPerBar > 0 ? Signature.BeatsPerBar : 4;
        if (!AdaptiveGrid)
        {
            double beats = FixedChoices[FixedIndex].Beats;
            return beats < 0 ? -beats * bar : beats * (TripletGrid ? 2.0 / 3 : 1);
        }
        double minBeats = AdaptiveSpacing[AdaptiveLevel] / PixelsPerBeat;
        // Note values from 1/64 up to a bar, then whole bars doubling.
        for (double step = 1.0 / 16; step < bar; step *= 2)
        {
            double s = TripletGrid ? step * 2 / 3 : step;
            if (s >= minBeats) return s;
        }
        double bars = bar;
        while (bars < minBeats) bars *= 2;
        return bars;
    }

    /// <summary>The grid step as its note value ("1/16", "1/8T", "2 Bars").</summary>
    public string GridLabel
    {
        get
        {
            if (!AdaptiveGrid)
            {
                var (name, beats) = FixedChoices[FixedIndex];
                return beats > 0 && TripletGrid ? name + "T" : name;
            }
            double step = GridStep(), bar = Signature.BeatsPerBar > 0 ? Signature.BeatsPerBar : 4;
            if (step >= bar - 1e-9)
            {
                double bars = Math.Round(step / bar);
                return bars == 1 ? "1 Bar" : $"{bars:0} Bars";
            }
            double straight = TripletGrid ? step * 3 / 2 : step;
            return $"1/{Math.Round(4 / straight):0}" + (TripletGrid ? "T" : "");
        }
    }

    /// <summary>A beat on the grid when snapping is on.</summary>
    public double SnapBeat(double beat)
    {
        if (!SnapToGrid) return beat;
        double step = GridStep();
        return step > 0 ? Math.Round(beat / step) * step : beat;
    }

    private void RaiseGrid() => Raise(nameof(GridLabel));

    // --- tools --------------------------------------------------------------------------

    public ArrangementTool Tool
    {
        get => _tool;
        set
        {
            if (!Set(ref _tool, value)) return;
            Raise(nameof(SelectTool)); Raise(nameof(DrawTool)); Raise(nameof(ScissorsTool));
            Raise(nameof(EraseTool)); Raise(nameof(WandTool));
        }
    }

    public bool SelectTool => Tool == ArrangementTool.Select;
    public bool DrawTool => Tool == ArrangementTool.Draw;
    public bool ScissorsTool => Tool == ArrangementTool.Scissors;
    public bool EraseTool => Tool == ArrangementTool.Erase;
    public bool WandTool => Tool == ArrangementTool.Wand;

    /// <summary>The lanes edit automation instead of clips.</summary>
    public bool AutomationMode { get => _automationMode; set => Set(ref _automationMode, value); }

    // --- project and transport ------------------------------------------------------------

    public LoopRegion Loop { get => _loop; set => Set(ref _loop, value); }
    public TimeSignature Signature { get => _signature; set { if (Set(ref _signature, value)) RaiseGrid(); } }
    public double Tempo { get => _tempo; set => Set(ref _tempo, value); }
    public double StartMarker { get => _startMarker; set => Set(ref _startMarker, value); }
    public double PlayheadBeat { get => _playheadBeat; set => Set(ref _playheadBeat, value); }
    public bool Playing { get => _playing; set => Set(ref _playing, value); }

    /// <summary>Tells the views that devices were deleted.</summary>
    public void NotifyDevicesDeleted() => DevicesDeleted?.Invoke(this, EventArgs.Empty);
}
