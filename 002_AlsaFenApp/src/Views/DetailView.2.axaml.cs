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
        // Every handler below captures this view model; each further context change adds another
        // set on top.
        if (ViewModel is not { } vm) return;
        ClipTabButton.Click += (sender, a) => vm.ShowClipTab();
        ScriptsTabButton.Click += (sender, a) => vm.ShowScriptsTab();
        DevicesTabButton.Click += (sender, a) => vm.ShowDevicesTab();
        MixerTabButton.Click += (sender, a) => vm.ShowMixerTab();
        SessionEnvelopeButton.Click += (sender, a) => vm.ToggleSessionEnvelope();
        PatternFieldsHost.Content = PatternPage.ClipFields;
        PatternToolbarHost.Content = PatternPage.Toolbar;
        // track the toolbar strip's width as the detail panel resizes ...
        SizeChanged += (sender, e) => PatternPage.ToolbarWidth = e.NewSize.Width;
        // ... and seed it once mounted
        PatternToolbarHost.AttachedToVisualTree += (s, e) => PatternPage.ToolbarWidth = PatternToolbarHost.Bounds.Width;
        PatternTabs.PropertyChanged += (s, e) =>
        {
            // A new items source needs its own subscription, then a refresh for the items it
            // already holds.
            if (e.Property != ItemsControl.ItemsSourceProperty) return;
            if (PatternTabs.ItemsSource is System.Collections.Specialized.INotifyCollectionChanged changed)
                changed.CollectionChanged += (_, _) => PatternPage.NotifyTransportChanged();
            PatternPage.NotifyTransportChanged();
        };
        // the midi envelopes drawer's shared toolbar strip, and its width tracking
        EnvelopeToolbarHost.Content = ClipEnvelopes.Toolbar;
        ClipEnvelopes.ToolbarWidth = () => PatternPage.ToolbarWidth;
        // the toolbar doesn't fit: the excess collapses into a "more" menu, and back in when there's room for it
        _clipOverflow ??= new(ClipTools, ClipMoreButton, [ExpressionButton, DrumsButton, ToolsButton, MelodyButton, DoubleButton, HalveButton, QuantizeButton,
            TuningButton, GhostSourceButton, GhostButton, ScaleMenuButton, ScaleModeButton, WandButton, TripletButton], () => ClipTools.Bounds.Width, ClipTitle);
        _audioOverflow ??= new(AudioTools, AudioMoreButton, [ToSamplerButton, PitchEnvelopeEnabledButton, PitchEnvelopeViewButton, AudioRestoreButton, AudioLouderButton, AudioQuieterButton, AudioTrimButton, AudioPencilButton],
            () => AudioTools.Bounds.Width);
        PatternStepsTab.Click += (_, _) => PatternPage.Tab = PatternPageKind.CellView;
        PatternEnvelopesTab.Click += (_, _) => PatternPage.Tab = PatternPageKind.EnvelopeView;
        FollowActionsButton.Click += (_, _) => vm.Editor.Clip?.Port<bool>("followAction")?.Set(true);
        GroovePoolButton.Click += (_, _) => vm.ShowGroovePool = !vm.ShowGroovePool;
        CommitGrooveButton.Click += (_, _) => vm.Editor.Clip?.CommitGroove(vm.GroovePool.Selected?.Data);


        // the editor view of whatever pianorolly piano roll is being shown (the clip's own, or a pattern tab's);
        // the roll, the timeline and the gestures all read this state
        var view = vm.Editor.View;
        // chromatic scale choices for each selector (C = 0)
        RootNoteBox.ItemsSource = MainViewModel.NoteNames;
        RootNoteBox.SelectedIndex = vm.RootNote;
        RootNoteBox.SelectionChanged += (sender, e) =>
        {
            // Only user picks with an added item write back, so clearing or resetting the
            // selection leaves the root note alone.
            if (e.AddedItems.Count > 0)
                vm.RootNote = RootNoteBox.SelectedIndex;
        };
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.RootNote))
                RootNoteBox.SelectedIndex = vm.RootNote;
        };
        ScaleRootBox.ItemsSource = MainViewModel.NoteNames;
        ScaleRootBox.SelectedIndex = vm.RootNote;
        ScaleRootBox.SelectionChanged += (_, e) =>
        {
            if (e.AddedItems.Count > 0)
                vm.RootNote = ScaleRootBox.SelectedIndex;
        };
        ScaleBox.ItemsSource = MainViewModel.ScaleNames;
        ScaleBox.SelectedIndex = (int)vm.Scale;
        ScaleBox.SelectionChanged += (_, e) =>
        {
            if (e.AddedItems.Count > 0)
                vm.Scale = (ScaleKind)ScaleBox.SelectedIndex;
        };
        // the mode menu's checks and the overlay follow any change, wherever it happened
        ScaleModeButton.Click += (sender, e) => view.Flyout = FlyoutSlot.ScaleMode;
        SetScaleMarks();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.Scale) or nameof(MainViewModel.RootNote) or nameof(MainViewModel.ShowScaleOverlay))
                SetScaleMarks();
        };

        TuningButton.Click += (_, _) => view.Flyout = FlyoutSlot.Tuning;
        // the markings follow any change to the tuning, wherever it came from (the flyout, or another piano roll's mark menu)
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.Tuning)) SetScaleMarks(); };
        TuneRootButton.Click += (_, _) => { view.Grid = 1; view.Flyout = FlyoutSlot.TuneClip; };
        MatchRmsButton.Click += (_, _) => vm.MatchRms();
        AudioSplitButton.Click += (_, _) => vm.SplitAudioClip();
        AudioTrimButton.Click += (_, _) => vm.TrimSelection();
        AudioQuieterButton.Click += (_, _) => vm.AttenuateSelection();
        AudioLouderButton.Click += (_, _) => vm.AmplifySelection();
        HitpointsButton.Click += (_, _) => view.Flyout = FlyoutSlot.Hitpoints;
        HookGesture(HitpointSensitivityBox, vm.AudioEditor, "Set Hitpoint Threshold", vm.AudioEditor.SetHitpointSensitivity);
        HitpointSensitivityBox.Formatter = v => $"{v:0}%";
        HitpointGridButton.Click += (_, _) => view.Flyout = FlyoutSlot.HitpointGrid;
        HitpointSliceButton.Click += (_, _) => vm.SliceAtHitpoints();
        HitpointWarpButton.Click += (_, _) => vm.SetWarpMarkersFromHitpoints(quantize: false);
        HitpointQuantizeButton.Click += (_, _) => vm.SetWarpMarkersFromHitpoints(quantize: true);
        HitpointMidiButton.Click += (_, _) => vm.PitchMidiFromHitpoints();
        HitpointMarkersButton.Click += (_, _) => view.Flyout = FlyoutSlot.HitpointMarkers;
        HitpointResetButton.Click += (_, _) => vm.AudioEditor.ClearHitpointMarkers();
        AudioPencilButton.Click += (_, _) => vm.AudioEditor.PencilTool = !vm.AudioEditor.PencilTool;
        AudioRestoreButton.Click += (_, _) => vm.AudioEditor.RestoreReversedSelection();
        VariAudioButton.Click += (_, _) => view.Flyout = FlyoutSlot.VariAudio;
        VariAudioQuantizeButton.Click += (_, _) => vm.QuantizeVariAudioSlices();
        VariAudioStraightenButton.Click += (_, _) => vm.StraightenVariAudioSlices();
        VariAudioMidiButton.Click += (_, _) => vm.ExportVariAudioMidi();
        VariAudioResetButton.Click += (_, _) => vm.ResetVariAudio();
        RmsTargetBox.ValueChanging += (_, e) => view.ContextTarget = e.Value;


        MidiScopeBox.ItemsSource = new[] { "Current Clip", "Selected Clips", "Track Clips" };
        MidiScaleBox.ItemsSource = new[] { "Chromatic", "Major", "Minor", "Major Pent.", "Minor Pent." };
        MidiScopeBox.SelectedIndex = (int)vm.Editor.Scope;
        MidiScaleBox.SelectedIndex = (int)vm.Editor.ScaleKind;
        MidiScopeBox.SelectionChanged += (_, e) =>
        {
            if (e.AddedItems.Count > 0)
                vm.Editor.Scope = (MidiScope)MidiScopeBox.SelectedIndex;
        };

        MidiScaleBox.SelectionChanged += (_, e) =>
        {
            if (e.AddedItems.Count > 0)
                vm.Editor.ScaleKind = (ClipScaleKind)MidiScaleBox.SelectedIndex;
        };
        vm.Editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MidiClipEditorViewModel.Snap))
                MidiSnapBox.SelectedIndex = Math.Clamp(PianoRollState.SnapDivisors.IndexOf(view.Snap), 0, MidiSnapBox.ItemCount - 1);
        };


        // the vertical zoom of the velocity row
        view.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PianoRollState.VelocityViewMinimum) || e.PropertyName == nameof(PianoRollState.VelocityViewMaximum))
                Velocity.SetZoom(view.VelocityViewMinimum, view.VelocityViewMaximum);
        };
        Velocity.SetZoom(view.VelocityViewMinimum, view.VelocityViewMaximum);

        DrawButton.Click += (_, _) => view.Tool = EditTool.Pencil;
        WandButton.Click += (_, _) => view.Tool = EditTool.Wand;
        GhostButton.Click += (_, _) => view.GhostOverlay = !view.GhostOverlay;
        GhostSourceButton.Click += (_, _) => view.Flyout = FlyoutSlot.GhostSource;
        vm.Editor.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MidiClipEditorViewModel.GhostCount)) SetGhostToolTip(); };
        SetGhostToolTip();
        GridButton.Click += (_, _) => view.Flyout = FlyoutSlot.Grid;
        // With a grid set the triplet step is 1.5 times it, 1/4 becoming 3/8; with none it starts
        // at a third.
        TripletButton.Click += (_, _) => view.Grid = view.Grid is { } grid ? grid * 1.5 : 1.0 / 3;
        SnapButton.Click += (_, _) => view.Flyout = FlyoutSlot.Snap;
        ExpressionButton.Click += (_, _) => view.Flyout = FlyoutSlot.Expression;
        var velocityRow = ClipPage.RowDefinitions[2];
        // Captured before any fold, so unfolding brings back the designed height rather than zero.
        var velocityHeight = velocityRow.Height;
        VelocityFoldButton.Click += (_, _) =>
        {
            // folding collapses the row; unfolding restores its height
            velocityFold.Delay(); // the toggle's IsChecked binding lands a pass late
            VelocityFoldButton.IsChecked = velocityFold.Toggle(() => { velocityRow.Height = new GridLength(0); Velocity.IsEnabled = false; },
                () => { velocityRow.Height = velocityHeight; Velocity.IsEnabled = true; });
        };
        ExpressionPitchButton.Click += (_, _) => view.ToggleExpression(NoteExpression.Pitch);
        ExpressionSlideButton.Click += (_, _) => view.ToggleExpression(NoteExpression.Slide);
        ExpressionPressureButton.Click += (_, _) => view.ToggleExpression(NoteExpression.Pressure);
        QuantizeButton.Click += (_, _) =>
        {
            if (vm.Editor.Clip is not { } midiClip) return;
            // Edited on the preview copy, then committed against the original, so the change lands
            // as one undoable step.
            var clip = vm.Editor.WithPreview(midiClip);
            clip.Quantize(view.Grid);
            vm.Editor.Commit(midiClip, clip);
        };
        HalveButton.Click += (_, _) =>
        {
            if (vm.Editor.Clip is not { } midiClip) return;
            double factor = ToolsMenu.Settings.DoubleHalveFactor;
            var clip = vm.Editor.WithPreview(midiClip);
            // Halving divides the length by the settings factor: a 4 beat clip with a factor of 2
            // becomes 2 beats.
            clip.Scale(midiClip.Length / factor);
            vm.Editor.Commit(midiClip, clip);
        };
        DoubleButton.Click += (_, _) =>
        {
            if (vm.Editor.Clip is not { } midiClip) return;
            double factor = ToolsMenu.Settings.DoubleHalveFactor;
            var clip = vm.Editor.WithPreview(midiClip);
            clip.Scale(midiClip.Length * factor);
            vm.Editor.Commit(midiClip, clip);
        };
        MelodyButton.Click += (_, _) => { view.Flyout = FlyoutSlot.Melody; view.ContextTarget = ToolsMenu.Settings.MelodyPercent; };
        ToolsButton.Click += (_, _) => { view.Flyout = FlyoutSlot.Notes; view.ContextTarget = ToolsMenu.Settings.NotesCount; };
        DrumsButton.Click += (_, _) => { view.Flyout = FlyoutSlot.Drums; view.ContextTarget = ToolsMenu.Settings.DrumsCount; };

        // hooked for undo : a drag is one gesture, and the player being rewritten live is one preview for its span
        HookGesture(PitchBox, vm.AudioEditor, "Set Audio Pitch", vm.AudioEditor.SetPitch);
        RepitchSlider.ValueChanged += (_, _) =>
        {
            var clip = vm.AudioEditor.Clip; if (clip is null) return;
            // Semitones to a playback ratio: +12 gives 2, -12 gives 0.5, +7 about 1.498.
            double ratio = Math.Pow(2, RepitchSlider.Value / 12);
            // One gesture spans a whole sweep: the press opens it and later value changes reuse
            // it, so a drag undoes as one step.
            _gesture ??= vm.AudioEditor.BeginGesture("Repitch");
            double selStart = Math.Max(0, vm.AudioEditor.SelectionStartSeconds);
            // With no selection, or an empty one (end not after start), the shift covers the whole
            // clip, out to its start plus its length.
            double selEnd = vm.AudioEditor.SelectionEndSeconds > selStart ? vm.AudioEditor.SelectionEndSeconds : clip.Length + clip.Start;
            vm.AudioEditor.ApplyPreview(
                Repitch.Shift(clip, ratio, selStart, selEnd, clip.MasterWarpEnabled
                    ? 1 / (clip.WarpMarkers[^1].Beats > 0 ? clip.WarpMarkers[^1].Seconds / clip.WarpMarkers[^1].Beats : clip.Length / Math.Max(1e-9, vm.Transport.Bpm * clip.Length / 60)) : 1,
                    vm.AudioEditor.HasSelection, vm.AudioEditor.Algorithm == PitchAlgorithm.ZPlane), ratio);
            vm.AudioEditor.RefreshLoop();
        };

        // the slider is for sweeping, typing an exact shift is the boxes and scroll wheel's job : it springs back
        RepitchSlider.AddHandler(PointerPressedEvent, (_, e) =>
        {
            // Opened on tunnel, handled or not, so the gesture exists before the first
            // ValueChanged of the drag.
            _gesture = vm.AudioEditor.BeginGesture("Repitch");
        }, RoutingStrategies.Tunnel, true);
        RepitchSlider.AddHandler(PointerReleasedEvent, (_, _) =>
        {
            // Springing back to 0 raises ValueChanged again, which applies a ratio of 1 inside the
            // same gesture; the 1e-5 test skips a value already at rest.
            if (Math.Abs(RepitchSlider.Value) >= 1e-5) RepitchSlider.Value = 0;
        }, RoutingStrategies.Bubble, true);
        // A drag that loses capture without a release still springs back, so the slider never
        // stays off centre.
        RepitchSlider.PointerCaptureLost += (_, _) => { if (Math.Abs(RepitchSlider.Value) >= 1e-5) RepitchSlider.Value = 0; };
        // grid-local distances (clip editing is grid-local: the clips column is a fixed slice of the page)
        ClipLengthBox.ValueChanging += (_, e) =>
        {
            if (vm.Editor.Clip is not { } clip) return;
            var local = (ClipLengthBox.TranslatePoint(default, Roll) ?? default).X;
            // Two scrubs: the first, one beat pixel before the point, begins the drag, the second
            // at the new length commits it.
            ClipView.ScrubToX(local - 1 / view.PixelsPerBeat, false);
            ClipView.ScrubToX(local + clip.Start + e.Value / Math.Max(1e-9, view.Zoom), true);
        };
        ClipStartBox.ValueChanging += (_, e) =>
        {
            if (vm.Editor.Clip is not { } clip) return;
            double px = (ClipView.TranslatePoint(default, Roll) ?? default).X;
            // The clip's start is subtracted so the first scrub lands just before where the clip
            // starts.
            ClipView.ScrubToX(px - clip.Start * view.PixelsPerBeat - 1 / view.PixelsPerBeat, false);
            ClipView.ScrubToX(px + e.Value * view.PixelsPerBeat, true);
        };
        foreach (var box in new[] { ClipLengthBox, ClipStartBox, MidiVelocityBox, MidiChanceBox, MidiVelocityRangeBox })
        {
            // Reuses a gesture already open rather than nesting a second one.
            box.DragStarted += (_, _) => _gesture ??= vm.Editor.BeginGesture();
            box.DragCompleted += (_, _) => { _gesture?.Dispose(); _gesture = null; };
        }
        MidiChanceBox.ValueChanging += (_, e) => vm.Editor.PreviewChance((int)Math.Round(e.Value), (int)Math.Round(MidiVelocityRangeBox.Value));
        MidiVelocityRangeBox.ValueChanging += (_, e) => vm.Editor.PreviewVelocityRange((int)Math.Round(e.Value));
        MidiVelocityBox.ValueChanging += (_, e) => vm.Editor.PreviewVelocity((int)Math.Round(e.Value));
        // the top ▲▼ arrows line every selected note up/down a semitone, the bottom ones an octave (straight
        // transposition, not re-keying) . streamed as one gesture like any number box
        MidiTransposeButtons.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (vm.Editor.Clip is not { } clip) return;
            _gesture ??= vm.Editor.BeginGesture();
            // A drawing source takes the current selection; anything else starts from the preview
            // clip.
            var source = (object o) => o is Drawing ? WithSelection(vm.Editor, clip) : vm.Editor.WithPreview(clip);
            // With no notes selected the transpose is told so through the flag.
            if (ReferenceEquals(e.Source, Up)) { _gesture.Switch(NotesTool.TransposeUp(source, clip.SelectedCount == 0)); e.Handled = true; }
            else if (ReferenceEquals(e.Source, Down)) { _gesture.Switch(NotesTool.TransposeDown(source, clip.SelectedCount == 0)); e.Handled = true; }
            else if (ReferenceEquals(e.Source, OctaveUp)) { _gesture.Switch(NotesTool.TransposeUp(source, clip.SelectedCount == 0, 12)); e.Handled = true; }
            else if (ReferenceEquals(e.Source, OctaveDown)) { _gesture.Switch(NotesTool.TransposeDown(source, clip.SelectedCount == 0, 12)); e.Handled = true; }
            else { _gesture.Dispose(); _gesture = null; }
        });
        SessionClipLoopButton.Click += (sender, e) => vm.SetLoop(!vm.SessionLooping, vm.SessionLoopStart, vm.SessionLoopStart + vm.SessionLoopLength);
        RepitchButton.Click += (_, _) => vm.AudioEditor.RevertToOriginal();
        FormantButton.Click += (_, _) => vm.AudioEditor.FormantPreserve = !vm.AudioEditor.FormantPreserve;
        PitchEnvelopeViewButton.Click += (_, _) =>
        {
            var editor = vm.AudioEditor;
            editor.FocusAxis = editor.FocusAxis is ClipAxis.Pitch ? ClipAxis.Audio : ClipAxis.Pitch;
        };
        PitchEnvelopeEnabledButton.Click += (_, _) => { var clip = vm.AudioEditor.Clip; if (clip is not null) clip.PitchEnvelopeEnabled = !clip.PitchEnvelopeEnabled; };
        ToSamplerButton.Click += (_, _) => vm.AudioEditor.SliceIntoDrumRack();
        StretchButton.Click += (_, _) => vm.TimeStretchClip();
        HookGesture(GainBox, vm.AudioEditor, "Set Clip Gain", vm.AudioEditor.SetGain);
        HookGesture(FadeInBox, vm.AudioEditor, "Set Fades", vm.AudioEditor.SetFadeIn);
        HookGesture(FadeOutBox, vm.AudioEditor, "Set Fades", vm.AudioEditor.SetFadeOut);
        GainBox.Formatter = Decibels.Format;
        FadeInBox.Formatter = FadeOutBox.Formatter = value => $"{value:0.##}s";
        ReverseButton.Click += (_, _) => vm.AudioEditor.Reverse();
        WarpButton.Click += (_, _) => vm.AudioEditor.ReadAsBeats = !vm.AudioEditor.ReadAsBeats;
        WarpModeButton.Click += (_, _) => view.Flyout = FlyoutSlot.BeatsPreserve;
        BeatsPreserveButton.Click += (_, _) => view.Flyout = FlyoutSlot.BeatsLoop;
        BeatsLoopButton.Click += (_, _) => view.Flyout = FlyoutSlot.Transients;
        HookGesture(BeatsEnvelopeBox, vm.AudioEditor, "Set Beats Options", vm.AudioEditor.SetBeatsEnvelope);
        BeatsEnvelopeBox.Formatter = value => $"{(int)Math.Round(value)}%";
        HookGesture(OriginalTempoBox, vm.AudioEditor, "Set Clip Tempo", vm.AudioEditor.SetOriginalTempo);
        // With no clip, halving and doubling start from 120 BPM.
        HalveTempoButton.Click += (_, _) => vm.AudioEditor.SetOriginalTempo((vm.AudioEditor.Clip?.OriginalBpm ?? 120) / 2);
        DoubleTempoButton.Click += (_, _) => vm.AudioEditor.SetOriginalTempo((vm.AudioEditor.Clip?.OriginalBpm ?? 120) * 2);
        ZeroCrossingButton.Click += (_, _) => vm.AudioEditor.SnapIn = !vm.AudioEditor.SnapIn;


        bool updatingInstrument = false;
        vm.Device.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(DeviceViewModel.Instrument)) RefreshInstrument(); };
        RefreshInstrument();
        InstrumentBox.SelectionChanged += (sender, e) =>
        {
            // The guard stops selection changes made while the box is being refilled from writing
            // back.
            if (updatingInstrument || vm.Device.Instrument is not { } instrument)
                return;
            int selected = InstrumentBox.SelectedIndex;
            if (selected == 0) // the root : back to the flat list
                instrument.Group = 0;
            else if (selected - 1 is >= 0 and var index && index < instrument.Collection.Groups.Count)
                instrument.Group = instrument.Collection.Groups[index].Deduplicated;
            else
                return;
            Action.RefreshParams(); // the parameters and the editor belong to the new instrument
            DevicesView.RefreshAll();
        };
        LoadSampleButton.Click += (_, _) => vm.Device.Instrument?.LoadSampleString("saw");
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
