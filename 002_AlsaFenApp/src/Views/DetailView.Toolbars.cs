/*
 * Connects the detail view's toolbar controls to the main view model, the piano-roll state and the
 * velocity grid row, all from one static wiring method. Most buttons forward straight to a
 * view-model command string or to an audio or MIDI editor method. Combo boxes and "on" button
 * styles are synced in both directions through PropertyChanged subscriptions, with guards that
 * skip unchanged or invalid indices. Local variables captured by the lambdas (the saved velocity
 * height and the instrument-update flag) and the view's _gesture field are state shared between
 * handlers. Direct calls to the update functions paint the current state before any event arrives.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public partial class DetailView : UserControl
{
    /// <summary>
    /// Treats the input as a fraction: 0.456 becomes Math.Round(45.6) = 46, giving "46%".
    /// </summary>
    private static readonly Func<double, string> PercentFormat = v => $"{Math.Round(v * 100):0}%";
    /// <summary>
    /// Invariant culture keeps the separator a dot whatever the user's locale, so 1.5 gives "1.50".
    /// </summary>
    private static readonly Func<double, string> TwoDecimalFormat = v => v.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Expects a value already in percent units, so unlike PercentFormat it does not multiply by
    /// 100: 45.6 gives "46%".
    /// </summary>
    private static readonly Func<double, string> WholePercentFormat = v => $"{v:0}%";

    /// <summary>
    /// Shared static templates: one panel lays items out left to right, and the two below build a
    /// fresh control for each realized item.
    /// </summary>
    private static readonly FuncTemplate<Panel?> HorizontalItemsPanel = new(() => new StackPanel { Orientation = Orientation.Horizontal });
    /// <summary>
    /// Both template arguments are ignored, so the item itself is never read here.
    /// </summary>
    private static readonly FuncDataTemplate<object> DeviceBoxTemplate = new((_, _) => new DeviceBox());
    private static readonly FuncDataTemplate<object> DeviceRackTemplate = new((_, _) => new DeviceRackView());

    /// <summary>
    /// velocityRow is the grid row hosting the velocity editor; its height is saved and restored by
    /// the fold button below.
    /// </summary>
    private static void WireToolbars(DetailView self, MainViewModel vm, PianoRollState view, RowDefinition velocityRow)
    {
        // Remembers the last expanded height of the velocity row so a collapse to 18 px can be
        // undone.
        GridLength velocityHeight = velocityRow.Height;
        // Set while refreshInstruments writes to InstrumentBox, so the SelectionChanged handler
        // does not send that programmatic selection back to the device.
        bool updatingInstrument = false;

        self.MidiClipButton.Click += (_, _) => vm.ShowClipView();
        self.ScriptsButton.Click += (_, _) => vm.Execute("view.showScripts");
        self.DevicesButton.Click += (_, _) => vm.ShowDevices = true;
        self.MixerButton.Click += (_, _) => vm.ShowMixer = !vm.ShowMixer;
        self.SessionEnvelopeButton.Click += (_, _) => vm.ShowSessionEnvelope = !vm.ShowSessionEnvelope;
        // Gives the pattern page the width to the right of the toolbar host, minus a 6 px margin:
        // view width 1200 with the host at X = 400 yields 794. TranslatePoint returns null when no
        // common visual tree exists, and sizing is then skipped.
        void placePatternToolbar()
        {
            if (self.PatternToolbarHost.TranslatePoint(default, self) is { } o)
            {
                self.PatternPage.FitToolbar(self.Bounds.Width - o.X - 6);
            }
        }
        self.PatternToolbarHost.SizeChanged += (_, e) =>
        {
            // Below 860 px of host width the title is hidden to leave room for the toolbar.
            self.PatternTitle.IsVisible = e.NewSize.Width >= 860;
            // Posted at Render priority so the host's position is read after layout has settled,
            // not mid-resize.
            Dispatcher.UIThread.Post(placePatternToolbar, DispatcherPriority.Render);
        };
        // The host's offset can change when the page is attached or shown, so both events re-run
        // the placement too.
        self.PatternPage.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(placePatternToolbar, DispatcherPriority.Render);
        self.PatternPage.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.IsVisibleProperty) Dispatcher.UIThread.Post(placePatternToolbar, DispatcherPriority.Render);
        };
        double envelopeFixed() => self.RowWidth(self.EnvelopeToolbarHost);
        double clipFixed() => self.RowWidth(self.ClipTools);
        double audioFixed() => self.RowWidth(self.AudioTools);
        self.SessionEnvelopeDoneButton.Click += (_, _) => vm.ShowSessionEnvelope = false;
        self.SessionEnvelopeEditButton.Click += (_, _) => vm.ShowSessionEnvelope = true;
        self.FollowActionButton.Click += (_, _) => vm.Execute("view.followActions");
        self.PoolButton.Click += (_, _) => vm.Execute("view.groovePool");
        self.GrooveCommitButton.Click += (_, _) => vm.CommitInspectedGroove();
        // An index of -1 (no selection) is ignored, and the inequality test ends the round trip
        // with the RootNote handler below, which writes the value back into this box.
        self.RootNoteBox.SelectionChanged += (_, _) => { if (self.RootNoteBox.SelectedIndex >= 0 && self.RootNoteBox.SelectedIndex != vm.RootNote) vm.RootNote = self.RootNoteBox.SelectedIndex; };
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.RootNote)) self.RootNoteBox.SelectedIndex = vm.RootNote; };
        // A second root selector bound to the same RootNote; the handler at the RootNote/Scale
        // write-back keeps both boxes in step.
        self.ScaleRootBox.SelectionChanged += (_, _) => { if (self.ScaleRootBox.SelectedIndex >= 0 && self.ScaleRootBox.SelectedIndex != vm.RootNote) vm.RootNote = self.ScaleRootBox.SelectedIndex; };
        // The cast assumes the ScaleBox items are listed in MusicalScaleKind order.
        self.ScaleBox.SelectionChanged += (_, _) => { if (self.ScaleBox.SelectedIndex >= 0 && self.ScaleBox.SelectedIndex != (int)vm.Scale) vm.Scale = (MusicalScaleKind)self.ScaleBox.SelectedIndex; };
        self.ScaleModeButton.Click += (_, _) => vm.Execute("song.toggleScaleMode");
        // Clamping keeps an out-of-range RootNote or Scale from throwing: any index past the end
        // shows the last name in the array.
        void updateScaleHeader() => ToolTip.SetTip(self.ScaleMenuButton, MainViewModel.NoteNames[global::System.Math.Clamp(vm.RootNote, 0, MainViewModel.NoteNames.Length - 1)] + " " + MainViewModel.ScaleNames[global::System.Math.Clamp((int)vm.Scale, 0, MainViewModel.ScaleNames.Length - 1)]);
        vm.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(MainViewModel.RootNote) or nameof(MainViewModel.Scale)) updateScaleHeader(); };
        self.TuningButton.Click += (_, _) => TuningMenu.Build(vm, TopLevel.GetTopLevel(self) as Window).Open(self._clipOverflow.Anchor(self.TuningButton));
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.RootNote)) self.ScaleRootBox.SelectedIndex = vm.RootNote; if (e.PropertyName == nameof(MainViewModel.Scale)) self.ScaleBox.SelectedIndex = (int)vm.Scale; };
        self.AudioTuneButton.Click += async (_, _) => await vm.TuneAudioSelectionAsync();
        self.AudioNormalizeButton.Click += async (_, _) => await vm.NormalizeAudioSelectionAsync();
        self.AudioSplitButton.Click += (_, _) => vm.AudioEditor.Split();
        self.AudioTrimButton.Click += (_, _) => vm.AudioEditor.TrimSelection();
        self.AudioAttenuateButton.Click += (_, _) => vm.AudioEditor.SetSelectionGain(-3);
        self.AudioAmplifyButton.Click += (_, _) => vm.AudioEditor.SetSelectionGain(3);
        self.HitpointButton.Click += (_, _) => vm.Execute("view.audio.toggleHitpoints");
        self.HitpointGridButton.Click += (_, _) => self.HitpointGridMenu(vm).Open(self.HitpointGridButton);
        self.SliceHitpointsButton.Click += (_, _) => vm.AudioEditor.SliceAtHitpoints();
        self.CreateWarpMarkersButton.Click += (_, _) => vm.AudioEditor.CreateWarpMarkers();
        self.QuantizeAudioButton.Click += (_, _) => vm.AudioEditor.QuantizeAudio();
        self.HitpointsMidiButton.Click += (_, _) => vm.AudioEditor.HitpointsToMidi();
        self.HitpointsMarkersButton.Click += (_, _) => vm.AudioEditor.HitpointsToMarkers();
        self.ResetHitpointsButton.Click += (_, _) => vm.AudioEditor.ResetHitpoints();
        self.PencilButton.Click += (_, _) => vm.Execute("view.audio.togglePencil");
        self.RestoreAudioButton.Click += (_, _) => vm.AudioEditor.RestoreOriginalAudio();
        self.VariAudioToggleButton.Click += (_, _) => vm.AudioEditor.ToggleVariAudio();
        self.VariAudioQuantizeButton.Click += (_, _) => vm.AudioEditor.QuantizeVariAudioPitch();
        self.VariAudioStraightenButton.Click += (_, _) => vm.AudioEditor.StraightenVariAudioPitch();
        self.VariAudioMidiButton.Click += (_, _) => vm.AudioEditor.VariAudioToMidi();
        self.VariAudioResetButton.Click += (_, _) => vm.AudioEditor.ResetVariAudio();
        self.RmsBox.ValueChanging += (_, args) => vm.RmsTargetDb = args.Value;
        // As with ScaleBox, the casts rely on the combo items following the enum order.
        self.MidiScopeBox.SelectionChanged += (_, _) => { if (self.MidiScopeBox.SelectedIndex >= 0) vm.Editor.Scope = (MidiEditScope)self.MidiScopeBox.SelectedIndex; };
        self.MidiScaleBox.SelectionChanged += (_, _) => { if (self.MidiScaleBox.SelectedIndex >= 0) vm.Editor.ScaleKind = (MusicalScaleKind)self.MidiScaleBox.SelectedIndex; };
        // Reverse direction: when the editor's scope or scale kind changes elsewhere, the boxes
        // are moved to match.
        vm.Editor.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Editor.Scope)) self.MidiScopeBox.SelectedIndex = (int)vm.Editor.Scope; if (e.PropertyName == nameof(vm.Editor.ScaleKind)) self.MidiScaleBox.SelectedIndex = (int)vm.Editor.ScaleKind; };
        // Repaints every piano-roll toolbar state at once; the subscription below has no property
        // filter, so any view change re-runs it.
        void updateNoteview()
        {
            self.GridButton.Content = view.GridLabel;
            self.DrawButton.Classes.Set("on", view.DrawMode);
            self.WandButton.Classes.Set("on", view.WandMode);
            self.TripletButton.Classes.Set("on", view.Triplet);
            self.SnapButton.Classes.Set("on", view.Snap);
            self.ExpressionButton.Classes.Set("on", view.ShowExpression);
            // Header and lane are shown and hidden together.
            self.ExpressionHeader.IsVisible = self.ExpressionLane.IsVisible = view.ShowExpression;
            self.ExpressionPitchButton.Classes.Set("on", view.ExpressionLane == NoteExpressionKind.Tuning);
            self.ExpressionSlideButton.Classes.Set("on", view.ExpressionLane == NoteExpressionKind.Slide);
            self.ExpressionPressureButton.Classes.Set("on", view.ExpressionLane == NoteExpressionKind.Pressure);
        }
        view.PropertyChanged += (_, _) => updateNoteview();
        self.DrawButton.Click += (_, _) => view.DrawMode = !view.DrawMode;
        self.WandButton.Click += (_, _) => vm.Execute("view.notes.toggleWand");
        self.GhostButton.Click += (_, _) => vm.Execute("view.notes.toggleGhosts");
        self.GhostSourceButton.Click += (_, _) => DetailView.GhostMenu(vm).Open(self._clipOverflow.Anchor(self.GhostSourceButton));
        void updateGhosts() => self.GhostButton.Classes.Set("on", vm.Editor.ShowGhosts);
        vm.Editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.Editor.ShowGhosts)) updateGhosts();
        };
        self.GridButton.Click += (_, _) => self.GridMenu(vm).Open(self.GridButton);
        self.TripletButton.Click += (_, _) => view.Triplet = !view.Triplet;
        self.SnapButton.Click += (_, _) => view.Snap = !view.Snap;
        self.ExpressionButton.Click += (_, _) => view.ShowExpression = !view.ShowExpression;
        // Collapsing saves the current height and shrinks the row to 18 px with the splitter
        // disabled. Expanding restores the saved height with a 32 px minimum. Example: collapse at
        // 120 px stores 120; the next expand sets Height back to 120.
        self.VelocityFoldButton.Click += (_, _) =>
        {
            bool wasExpanded = self.VelocityEditor.IsVisible;
            if (wasExpanded) velocityHeight = velocityRow.Height;
            self.VelocityEditor.IsVisible = !wasExpanded;
            self.VelocitySplitter.IsEnabled = !wasExpanded;
            velocityRow.MinHeight = wasExpanded ? 18 : 32;
            velocityRow.Height = wasExpanded ? new GridLength(18) : velocityHeight;
            self.VelocityFoldIcon.Kind = wasExpanded ? IconKind.ChevronRight : IconKind.ChevronDown;
        };
        self.ExpressionPitchButton.Click += (_, _) => view.ExpressionLane = NoteExpressionKind.Tuning;
        self.ExpressionSlideButton.Click += (_, _) => view.ExpressionLane = NoteExpressionKind.Slide;
        self.ExpressionPressureButton.Click += (_, _) => view.ExpressionLane = NoteExpressionKind.Pressure;
        // Initial paint, since no PropertyChanged has fired yet.
        updateNoteview();
        updateGhosts();
        self.QuantizeButton.Click += (_, _) => vm.Editor.Quantize();
        self.HalveDurationButton.Click += (_, _) => vm.Editor.Scale(0.5);
        self.DoubleDurationButton.Click += (_, _) => vm.Editor.Scale(2);
        self.MelodyButton.Click += (_, _) => GeneratorPanels.Melody(vm, vm.Editor).ShowAt(self._clipOverflow.Anchor(self.MelodyButton));
        self.ToolsButton.Click += (_, _) => GeneratorPanels.Tools(vm, vm.Editor).ShowAt(self._clipOverflow.Anchor(self.ToolsButton));
        self.DrumsButton.Click += (_, _) => GeneratorPanels.Drums(vm, vm.Editor).ShowAt(self._clipOverflow.Anchor(self.DrumsButton));
        self.RepitchSlider.ValueChanged += (_, _) =>
        {
            // The tolerance skips SetPitch when the slider already matches the model, for instance
            // after the slider was moved to reflect the model. Without a clip, slider moves are
            // ignored.
            if (vm.AudioEditor.HasClip && Math.Abs(self.RepitchSlider.Value - vm.AudioEditor.Pitch) > 0.00001)
                vm.AudioEditor.SetPitch(self.RepitchSlider.Value);
        };
        // handledEventsToo is needed because the slider consumes the press itself and the handler
        // would otherwise never run. Any open gesture is disposed first, so only one is active,
        // and release or capture loss below closes it.
        self.RepitchSlider.AddHandler(PointerPressedEvent, (object? _, PointerPressedEventArgs e) =>
        {
            if (e.GetCurrentPoint(self.RepitchSlider).Properties.IsLeftButtonPressed)
            { self._gesture?.Dispose(); self._gesture = vm.AudioEditor.BeginGesture("Automate Clip Pitch"); }
        }, handledEventsToo: true);
        self.RepitchSlider.PointerReleased += (_, _) => { self._gesture?.Dispose(); self._gesture = null; };
        self.RepitchSlider.PointerCaptureLost += (_, _) => { self._gesture?.Dispose(); self._gesture = null; };
        // These fire on every drag step; a drag on the length box is grouped under the gesture
        // opened in DragStarted.
        self.ClipLengthBox.ValueChanging += (_, e) => vm.SetInspectedClipLength(e.Value);
        self.ClipStartBox.ValueChanging += (_, e) => vm.SetInspectedClipStart(e.Value);
        self.ClipLengthBox.DragStarted += (_, _) => { self._gesture?.Dispose(); self._gesture = vm.BeginGesture("Edit Clip Settings"); };
        self.ClipLengthBox.DragCompleted += (_, _) => { self._gesture?.Dispose(); self._gesture = null; };
        self.MidiChanceBox.ValueChanging += (_, e) => vm.Editor.SetSelectionChance(e.Value);
        self.MidiVelocityRangeBox.ValueChanging += (_, e) => vm.Editor.SetSelectionVelocityRange(e.Value);
        self.MidiVelocityBox.ValueChanging += (_, e) => vm.Editor.SetSelectionVelocity(e.Value);
        // The semitone count is read from the clicked button's Tag string, so Tag "12" transposes
        // by 12. A missing or non-numeric tag does nothing.
        self.TransposeUpButton.Click += (_, e) => { if (e.Source is Button { Tag: string s } && int.TryParse(s, out int semitones)) vm.TransposeInspectedMidi(semitones); };
        self.ClipLoopToggle.Click += (_, _) => vm.ToggleInspectedClipLoop();
        self.RepitchToggle.Click += (_, _) => vm.AudioEditor.ToggleRepitch();
        self.FormantToggle.Click += (_, _) => vm.AudioEditor.ToggleFormant();
        self.PitchEnvelopeToggle.Click += (_, _) => vm.AudioEditor.TogglePitchEnvelopeView();
        self.PitchEnabledToggle.Click += (_, _) => vm.AudioEditor.TogglePitchEnvelopeEnabled();
        self.ConvertSamplerButton.Click += (_, _) => vm.AudioEditor.ConvertToSampler();
        self.StretchToggle.Click += (_, _) => vm.AudioEditor.ToggleStretch();
        self.ReverseButton.Click += (_, _) => vm.AudioEditor.ToggleReverse();
        self.WarpToggle.Click += (_, _) => vm.AudioEditor.ToggleWarp();
        self.WarpModeButton.Click += (_, _) => vm.AudioEditor.ToggleWarpMode();
        self.BeatsPreserveButton.Click += (_, _) => DetailView.BeatsPreserveMenu(vm).Open(self.BeatsPreserveButton);
        self.BeatsLoopButton.Click += (_, _) => DetailView.BeatsLoopMenu(vm).Open(self.BeatsLoopButton);
        // Only warped clips change; halving is floored at 5, so a tempo of 8 becomes 5.
        self.BpmHalveButton.Click += (_, _) => { if (vm.AudioEditor.IsWarped) vm.AudioEditor.SetOriginalTempo(Math.Max(5, vm.AudioEditor.OriginalTempo / 2)); };
        // Doubling is capped at 999, so 600 becomes 999.
        self.BpmDoubleButton.Click += (_, _) => { if (vm.AudioEditor.IsWarped) vm.AudioEditor.SetOriginalTempo(Math.Min(999, vm.AudioEditor.OriginalTempo * 2)); };
        // The timeline owns the toggle; its new state is then copied into the session.
        self.ZeroCrossingButton.Click += (_, _) => { vm.Timeline.ToggleSnapToZeroCrossing(); vm.Session.SnapToZeroCrossing = vm.Timeline.SnapToZeroCrossing; };

        // Builds the combo list from the built-in instrument names. If the device reports no
        // built-in index but a name, that name is appended and selected: with five choices, index
        // -1 and a non-empty name give six items and selection 5. An index of -1 with an empty
        // name leaves nothing selected.
        void refreshInstruments()
        {
            // Restoring the previous value instead of clearing it keeps an outer call's guard
            // active if refreshes nest.
            bool wasUpdating = updatingInstrument;
            updatingInstrument = true;
            try
            {
                var values = DeviceViewModel.InstrumentChoices.Select(static c => c.Name).ToList();
                int selected = vm.Device.InstrumentIndex;
                if (selected < 0 && vm.Device.InstrumentName.Length > 0)
                {
                    values.Add(vm.Device.InstrumentName);
                    selected = values.Count - 1;
                }

                // ItemsSource is replaced only when its contents differ, so a plain selection
                // change does not rebuild the items.
                if (self.InstrumentBox.ItemsSource is not IEnumerable<string> current || !current.SequenceEqual(values))
                {
                    self.InstrumentBox.ItemsSource = values;
                }

                self.InstrumentBox.SelectedIndex = selected;
            }
            finally { updatingInstrument = wasUpdating; }
        }

        vm.Device.PropertyChanged += (_, args) =>
        {
            // Only the two instrument properties trigger a rebuild.
            if (args.PropertyName is nameof(DeviceViewModel.InstrumentIndex) or nameof(DeviceViewModel.InstrumentName)) refreshInstruments();
        };
        refreshInstruments();

        self.InstrumentBox.SelectionChanged += (_, _) =>
        {
            // Only user-driven changes pass, recognized by an open dropdown or keyboard focus. The
            // index must also fall inside the built-in choices, so selecting an appended custom
            // name (index equal to the count) sends nothing.
            if (!updatingInstrument && (self.InstrumentBox.IsDropDownOpen || self.InstrumentBox.IsKeyboardFocusWithin) &&
                self.InstrumentBox.SelectedIndex >= 0 && self.InstrumentBox.SelectedIndex < DeviceViewModel.InstrumentChoices.Count)
                vm.Device.SetInstrument(DeviceViewModel.InstrumentChoices[self.InstrumentBox.SelectedIndex].Type);
        };
        self.InitialDeviceRackView.LoadSampleRequested += async (_, _) =>
        {
            // Without a top-level host there is no storage provider to open a picker.
            if (TopLevel.GetTopLevel(self) is not { } host) return;
            var files = await host.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions { Title = "Load Sample", AllowMultiple = false, FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("WAV audio") { Patterns = new[] { "*.wav", "*.wave" } } } });
            // Only the first file is used. Files without a local path, and a cancelled picker,
            // leave the device unchanged.
            if (files.Count > 0 && Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(files[0]) is { } path) vm.Device.LoadSample(path);
        };
    }
}
