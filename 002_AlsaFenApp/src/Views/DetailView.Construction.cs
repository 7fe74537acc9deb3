using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>Detail panel: the clip editors and the device chain.</summary>
public partial class DetailView : UserControl
{
    /// <summary>The devices row's natural height, screen pixels: how tall the devices need to be to show every
    /// parameter at its standard height (a narrower panel wraps them onto more rows, a drag shrinks a device).
    /// (The row may be taller: the panel always fills its allotted height, never shorter.) NaN until first known,
    /// or while the chain scrolls sideways instead (no extra rows to wrap onto then).</summary>
    double _devicesHeight = double.NaN;

    private void UpdateDevicesNaturalHeight()
    {
        double value;
        // A hidden chain or an unlaid panel has no natural height to report, so it reads NaN; the
        // negated test also sends a NaN height there.
        if (!ChainScroll.IsEffectivelyVisible || !(Bounds.Height > 0)) value = double.NaN;
        else
        {
            // What the chain row itself needs, top to bottom: everything above the chain, its own padding,
            // and the wrap panel height (maybe clipped by the scrollviewer, still the honest demand).
            double framing = Bounds.Height - ChainScroll.Bounds.Height + ChainScroll.Padding.Bottom;
            // Never below the standard device height, rounded up to whole pixels: a framing of
            // 40.2 with a 180 chain gives 221.
            value = Math.Ceiling(framing + Math.Max(StandardDeviceHeight, Chain.DesiredSize.Height));
        }
        // Equals catches NaN against NaN, which the subtraction can't; changes under half a pixel
        // are ignored so layout jitter doesn't keep raising the event.
        if (value.Equals(_devicesHeight) || Math.Abs(value - _devicesHeight) < 0.5)
            return;
        _devicesHeight = value;
        DevicesNaturalHeightChanged?.Invoke(this, EventArgs.Empty);
    }

    public DetailView()
    {
        InitializeComponent();
        // Re-measured after every layout pass; the event only fires when the value actually moves.
        LayoutUpdated += (_, _) => UpdateDevicesNaturalHeight();
        // browser devices dropped anywhere on the panel, audio files as a fallback
        DragDrop.SetAllowDrop(this, true);
        // Registered for handled events too, so devices dropped over child controls that handle
        // drags still reach the panel.
        AddHandler(DragDrop.DragOverEvent, OnBrowserDeviceDragOver, RoutingStrategies.Bubble, true);
        AddHandler(DragDrop.DropEvent, OnBrowserDeviceDrop, RoutingStrategies.Bubble, true);
        // Registered after the device handlers, so file drops are the fallback.
        AddHandler(DragDrop.DropEvent, OnDrop);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Only when nothing earlier claimed the drag: audio files copy, anything else is
            // refused.
            if (!e.Handled)
                e.DragEffects = HasFile(e) ? DragDropEffects.Copy : DragDropEffects.None;
        });
        // the device chain: browser devices dropped anywhere in it, at the slot the insertion mark decides
        DragDrop.SetAllowDrop(ChainArea, true);
        ChainArea.AddHandler(DragDrop.DragOverEvent, OnChainDragOver);
        ChainArea.AddHandler(DragDrop.DragLeaveEvent, (_, _) => DropMarker.IsVisible = false);
        ChainArea.AddHandler(DragDrop.DropEvent, OnChainDrop);
    }


    MainViewModel? ViewModel => DataContext as MainViewModel;

    /// <summary>The piano roll control.</summary>
    public Control? PianoRoll => Roll;

    /// <summary>Zooms whatever pianorolly strip is in view: the clip envelopes, the audio waveform, a pattern tab's
    /// grid, or the piano roll. <paramref name="full"/> fits the whole clip instead of one step. True if there was a
    /// strip to zoom.</summary>
    public bool ZoomClip(double factor, bool full = false)
    {
        var vm = ViewModel;
        // Nothing to zoom unless a clip is shown; the order below decides which strip wins when
        // several could apply.
        if (vm is not { ShowClip: true }) return false;
        if (vm.ShowSessionEnvelope && vm.SessionEnvelope.HasClip)
        {
            if (full)
            {
                vm.SessionEnvelope.View.OffsetBeats = 0;
                // Fits the whole clip with 5% spare: 800 px over a 16 beat clip gives 800 / 16.8,
                // about 47.6 px per beat.
                vm.SessionEnvelope.View.PixelsPerBeat = ClipEnvelopes.Bounds.Width / (vm.SessionEnvelope.Length * 1.05);
            }
            else vm.SessionEnvelope.View.ZoomAround(ClipEnvelopes.Bounds.Width / 2, factor);
        }
        else if (vm.AudioEditor.HasClip) { if (full) AudioWave.ZoomFull(); else AudioWave.ZoomAround(AudioWave.Bounds.Width / 2, factor); }
        else if (vm.Editor.IsPattern) PatternPage.Zoom(factor, full);
        else if (vm.Editor.Clip is { } clip)
        {
            if (full)
            {
                vm.Editor.View.OffsetBeats = 0;
                // The same 5% margin as the envelopes, against the roll's width.
                vm.Editor.View.PixelsPerBeat = Roll.Bounds.Width / (clip.Length * 1.05);
            }
            else vm.Editor.View.ZoomAround(Roll.Bounds.Width / 2, factor);
        }
        else return false;
        return true;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Every handler below captures this view model, so they are wired once per view model: a
        // tab moving this view into its page hands it the same view model again.
        if (ViewModel is not { } vm || ReferenceEquals(vm, _wiredViewModel)) return;
        _wiredViewModel = vm;
        // the toolbar strips' hosted tools: the pattern page's and the midi envelopes drawer's, and the latter's width tracking
        PatternToolbarHost.Content = PatternPage.Toolbar;
        EnvelopeToolbarHost.Content = ClipEnvelopes.Toolbar;
        ClipEnvelopes.ToolbarWidth = () => RowWidth(EnvelopeToolbarHost);
        // the toolbar doesn't fit: the excess collapses into a "more" menu, and back in when there's room for it
        _clipOverflow ??= new(ClipTools, ClipMoreButton, [ExpressionButton, DrumsButton, ToolsButton, MelodyButton, DoubleDurationButton, HalveDurationButton, QuantizeButton,
            TuningButton, GhostSourceButton, GhostButton, ScaleMenuButton, ScaleModeButton, WandButton, TripletButton], () => ClipTools.Bounds.Width, ClipTitle);
        Control[] audioFirst = [ConvertSamplerButton, PitchEnabledToggle, PitchEnvelopeToggle, RestoreAudioButton, AudioAmplifyButton, AudioAttenuateButton, AudioTrimButton, PencilButton];
        // After those, the rest of the audio row folds from its right end.
        _audioOverflow ??= new(AudioTools, AudioMoreButton, [.. audioFirst, .. AudioTools.Children.Reverse().Except(audioFirst)],
            () => AudioTools.Bounds.Width);
        // The clip's field row folds from its right end; a pattern clip's own tabs and tools stay in the row.
        Control[] patternTools = [PatternEnvelopesTab, PatternStepsTab, PatternTitle, PatternToolbarHost];
        _fieldsOverflow ??= new(ClipFields, FieldsMoreButton, ClipFields.Children.Reverse().Except(patternTools), () => ClipFields.Bounds.Width);
        // a pattern clip's two pages: its step cells, or its envelopes
        PatternStepsTab.Click += (_, _) => vm.ShowSessionEnvelope = false;
        PatternEnvelopesTab.Click += (_, _) => vm.ShowSessionEnvelope = true;

        // the editor view of whatever pianorolly piano roll is being shown (the clip's own, or a pattern tab's);
        // the roll, the timeline and the gestures all read this state
        var view = vm.Editor.View;
        // Every toolbar control's handler (WireToolbars); the velocity row is the notes area's third.
        WireToolbars(this, vm, view, NotesArea.RowDefinitions[2]);
        // chromatic scale choices for each selector (C = 0)
        RootNoteBox.ItemsSource = MainViewModel.NoteNames;
        RootNoteBox.SelectedIndex = vm.RootNote;
        ScaleRootBox.ItemsSource = MainViewModel.NoteNames;
        ScaleRootBox.SelectedIndex = vm.RootNote;
        ScaleBox.ItemsSource = MainViewModel.ScaleNames;
        ScaleBox.SelectedIndex = (int)vm.Scale;

        HookGesture(HitpointSensitivityBox, vm.AudioEditor, "Set Hitpoint Threshold", vm.AudioEditor.SetHitpointSensitivity);
        HitpointSensitivityBox.Formatter = v => $"{v * 100:0}%";

        MidiScopeBox.ItemsSource = new[] { "Current Clip", "Selected Clips", "Track Clips" };
        MidiScaleBox.ItemsSource = new[] { "Chromatic", "Major", "Minor", "Major Pent.", "Minor Pent." };
        MidiScopeBox.SelectedIndex = (int)vm.Editor.Scope;
        MidiScaleBox.SelectedIndex = (int)vm.Editor.ScaleKind;

        // the vertical zoom of the velocity row
        view.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PianoRollState.VelocityViewMinimum) || e.PropertyName == nameof(PianoRollState.VelocityViewMaximum))
                VelocityEditor.SetZoom(view.VelocityViewMinimum, view.VelocityViewMaximum);
        };
        VelocityEditor.SetZoom(view.VelocityViewMinimum, view.VelocityViewMaximum);

        // hooked for undo : a drag is one gesture, and the player being rewritten live is one preview for its span
        HookGesture(PitchBox, vm.AudioEditor, "Set Audio Pitch", vm.AudioEditor.SetPitch);
        foreach (var box in new[] { ClipStartBox, MidiVelocityBox, MidiChanceBox, MidiVelocityRangeBox })
        {
            // Reuses a gesture already open rather than nesting a second one.
            box.DragStarted += (_, _) => _gesture ??= vm.Editor.BeginGesture("Edit Notes");
            box.DragCompleted += (_, _) => { _gesture?.Dispose(); _gesture = null; };
        }
        // the ▲▼ arrows line every selected note up/down a semitone or an octave (straight
        // transposition, not re-keying); each button's Tag is its semitones
        MidiTransposeButtons.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Button { Tag: string tag } || !int.TryParse(tag, out int semitones)) return;
            vm.TransposeInspectedMidi(semitones);
            e.Handled = true;
        });
        HookGesture(GainBox, vm.AudioEditor, "Set Clip Gain", vm.AudioEditor.SetGain);
        HookGesture(FadeInBox, vm.AudioEditor, "Set Fades", vm.AudioEditor.SetFadeIn);
        HookGesture(FadeOutBox, vm.AudioEditor, "Set Fades", vm.AudioEditor.SetFadeOut);
        GainBox.Formatter = Decibels.Format;
        FadeInBox.Formatter = FadeOutBox.Formatter = value => $"{value:0.##}s";
        HookGesture(BeatsEnvelopeBox, vm.AudioEditor, "Set Beats Options", vm.AudioEditor.SetBeatsEnvelope);
        BeatsEnvelopeBox.Formatter = value => $"{(int)Math.Round(value)}%";
        HookGesture(OriginalTempoBox, vm.AudioEditor, "Set Clip Tempo", vm.AudioEditor.SetOriginalTempo);
    }

    private void HookGesture(DragNumberBox box, AudioClipEditorViewModel editor, string label, Action<double> apply) // hooked for undo
    {
        // Each drag closes any gesture still open and begins a labelled one, so every drag is its
        // own undo step.
        box.DragStarted += (_, _) => { _gesture?.Dispose(); _gesture = editor.BeginGesture(label); };
        box.DragCompleted += (_, _) => { _gesture?.Dispose(); _gesture = null; };
        box.ValueChanging += (_, e) => apply(e.Value);
    }

    /// <summary>The grid step, as a menu of the grid choices.</summary>
    private ContextMenu GridMenu(MainViewModel vm)
    {
        var menu = new ContextMenu();
        foreach (double grid in PianoRollState.GridChoices)
        {
            // Grid steps are in beats, shown as note fractions: 0.25 gives 1/16 and 1 gives 1/4.
            var item = new MenuItem { Header = $"1/{(int)Math.Round(4 / grid)}" };
            item.Click += (_, _) => vm.Editor.View.Grid = grid;
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>Warp marker preservation: what survives an edit of a converted clip.</summary>
    private static ContextMenu BeatsPreserveMenu(MainViewModel vm)
    {
        var menu = new ContextMenu();
        foreach (var (beats, label) in AudioClipEditorViewModel.BeatsPreserveChoices)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => vm.AudioEditor.SetBeatsPreserve(beats);
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>Beats loop behaviour choices.</summary>
    private static ContextMenu BeatsLoopMenu(MainViewModel vm)
    {
        var menu = new ContextMenu();
        foreach (var (loop, label) in AudioClipEditorViewModel.BeatsLoopChoices)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => vm.AudioEditor.SetBeatsLoop(loop);
            menu.Items.Add(item);
        }
        return menu;
    }

    private ContextMenu HitpointGridMenu(MainViewModel vm)
    {
        var menu = new ContextMenu();
        foreach (var (beats, label) in AudioClipEditorViewModel.HitpointGridChoices)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => vm.AudioEditor.SetHitpointGrid(beats);
            menu.Items.Add(item);
        }
        return menu;
    }

    private static bool HasFile(DragEventArgs e) => DragFormats.AudioPaths(e.DataTransfer).Count > 0;
}
