/*
 * Defines private drag state for the lanes control: a mutable record of one drag's track, lane
 * bounds, optional clip or automation targets, range values and pending task, plus an enum of drag
 * kinds.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

public sealed partial class ArrangementLanes : Control
{
    private sealed class WandDrag
    {
        public required TrackViewModel Track;
        public required Rect Lane;
        public MidiClipModel? Clip;
        public AutomationRow? Row;
        public List<WandClip> Clips = new();
        public bool Extend, Regenerate, Automation;
        public double Anchor, Start, End;
        public int Seed = 1;
        public AutomationLane? Envelope;
        public IPointer? Pointer;
        public Task? Pending;
        public List<WandClip> Items = new();
    }

    /// <summary>
    /// None comes first, so a default or unset DragMode value reads as None.
    /// </summary>
    private enum DragMode
    {
        None,
        Move,
        ResizeEnd,
        TrimStart,
        FadeIn,
        FadeOut,
        Slip,
        Pitch,
        ClipGain,
        RangeSelect,
        RangeGain,
    }
}
