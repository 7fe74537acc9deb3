/*
 * Connects the main window's transport and control bar to a MainViewModel. Number boxes get
 * formatters and parsers, and their drag edits are applied through the view model inside one undo
 * gesture per drag. Buttons and clicks send named commands through vm.Execute, and view-model
 * property changes are pushed back into the controls. The grid and count-in menus are rebuilt on
 * every click, so their check marks match the current state. One `_gesture` field is shared by
 * every hooked number box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using System.Globalization;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each call adds fresh handlers to the controls and the view model, so this is meant to run
    /// once per view model; a second call would fire every action twice.
    /// </summary>
    private void WireControlBar(MainViewModel vm)
    {
        WireTransportFit();
        // Drag-to-edit number boxes: text formatting per box, step/apply through the document.
        TempoBox.Formatter = value => value.ToString("0.00", CultureInfo.InvariantCulture);
        // The cast truncates toward zero, so a dragged value of 3.7 shows as "3" and is also
        // applied as 3.
        NumeratorBox.Formatter = value => ((int)value).ToString(CultureInfo.InvariantCulture);
        DenominatorBox.Formatter = NumeratorBox.Formatter;
        HookGesture(TempoBox, vm, "Set Tempo", vm.SetTempo);
        // Changing the numerator keeps the current denominator as it is.
        HookGesture(NumeratorBox, vm, "Set Time Signature",
            value => vm.SetTimeSignature((int)value, vm.Denominator));
        HookGesture(DenominatorBox, vm, "Set Time Signature",
            value => vm.SetTimeSignature(vm.Numerator, NearestDenominator(value, vm.Denominator)));
        RootNoteBox.ItemsSource = MainViewModel.NoteNames;
        RootNoteBox.SelectedIndex = vm.RootNote;
        RootNoteBox.SelectionChanged += (_, _) =>
        {
            // Index -1 (no selection) is ignored. The equality check stops a write-back loop when
            // the PropertyChanged handler below sets SelectedIndex from the view model.
            if (RootNoteBox.SelectedIndex >= 0 && RootNoteBox.SelectedIndex != vm.RootNote)
                vm.RootNote = RootNoteBox.SelectedIndex;
        };
        // Loop texts depend on the time signature at the moment they are formatted, which is why
        // the signature handler below calls RefreshText.
        LoopStartBox.Formatter = value => MusicalPosition.FromBeats(value, CurrentSignature(vm)).ToString();
        LoopStartBox.Parser = text => MusicalPosition.Parse(text, CurrentSignature(vm));
        LoopLengthBox.Formatter = value => MusicalPosition.FormatLength(value, CurrentSignature(vm));
        LoopLengthBox.Parser = text => MusicalPosition.Parse(text, CurrentSignature(vm), relative: true);
        // Transport position/time readouts: click the digits, type, Enter (Logic's LCD).
        PositionReadout.Field = () => new NumericField(vm.PositionText,
            text => MusicalPosition.Parse(text, CurrentSignature(vm)),
            beat => vm.Execute("transport.locate", new System.Text.Json.Nodes.JsonObject
                { ["beat"] = Math.Max(0, beat) }));
        // Typed clock time is turned into beats through the project tempo map, and a negative
        // result is clamped to beat 0.
        TimeReadout.Field = () => new NumericField(vm.TimeText, NumericInput.Clock,
            seconds => vm.Execute("transport.locate", new System.Text.Json.Nodes.JsonObject
                { ["beat"] = Math.Max(0, vm.Session.Project.TempoMap.BeatAtSeconds(seconds, vm.Tempo)) }));
        HookGesture(LoopStartBox, vm, "Set Loop", vm.SetLoopStart);
        HookGesture(LoopLengthBox, vm, "Set Loop", vm.SetLoopLength);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.RootNote))
                RootNoteBox.SelectedIndex = vm.RootNote;
            if (e.PropertyName is nameof(MainViewModel.Numerator) or nameof(MainViewModel.Denominator))
            {
                LoopStartBox.RefreshText();
                LoopLengthBox.RefreshText();
                // After a signature change, both loop boxes snap by BeatsPerBar divided by the
                // numerator, so drags step by one signature beat.
                LoopStartBox.Snap = LoopLengthBox.Snap = CurrentSignature(vm).BeatsPerBar / CurrentSignature(vm).Numerator;
            }
        };

        TempoMapButton.Click += (_, _) => TempoMapWindow.ShowFor(HostWindow, vm);
        CaptureMidiButton.Click += (_, _) => vm.CaptureMidi();
        PlayButton.Click += (_, _) => vm.Execute("transport.play");
        StopButton.Click += (_, _) => vm.Execute("transport.stop");
        RecordButton.Click += (_, _) => vm.Execute("transport.toggleRecord");
        AutomationButton.Click += (_, _) => vm.AutomationMode = !vm.AutomationMode;
        AllAutomationButton.Click += (_, _) => vm.Execute(
            "view.setAllAutomation",
            new System.Text.Json.Nodes.JsonObject { ["enabled"] = !vm.AllAutomationVisible });
        AutomationArmButton.Click += (_, _) => vm.ToggleAutomationArm();
        ReEnableAutomationButton.Click += (_, _) => vm.ReEnableAutomation();
        TrackZoomButton.Click += (_, _) => vm.ToggleTrackZoomExclusive(TracksScroll.Viewport.Height);
        TracksScroll.SizeChanged += (_, _) =>
        {
            // Heights of 50 or less are not stored, so the last larger height is kept.
            if (TracksScroll.Viewport.Height > 50) vm.TracksViewportHeight = TracksScroll.Viewport.Height;
        };

        MetronomeButton.Click += (_, _) => vm.Execute("metronome.toggle");
        LoopButton.Click += (_, _) => vm.Execute("song.toggleLoop");
        PunchInButton.Click += (_, _) => vm.Execute("song.togglePunchIn");
        PunchOutButton.Click += (_, _) => vm.Execute("song.togglePunchOut");
        KeysButton.Click += (_, _) => ToggleComputerKeyboard(vm);
        CountInButton.Click += (_, _) => CountInMenu(vm).Open(CountInButton);
        TopGridButton.Click += (_, _) => ShowTopGridMenu(vm);
        ZeroCrossingButton.Click += (_, _) =>
        {
            // The timeline toggles first and the session then copies its state, so the two never
            // disagree after a click.
            vm.Timeline.ToggleSnapToZeroCrossing();
            vm.Session.SnapToZeroCrossing = vm.Timeline.SnapToZeroCrossing;
        };
        // Initial sync, so the session matches the timeline before any click.
        vm.Session.SnapToZeroCrossing = vm.Timeline.SnapToZeroCrossing;

        // Color actions stay in the app pipeline as a registered operation.
        vm.RegisterUiOperation("view.trackColor", "Tracks", "Choose Selected Track Color",
            null!, () => ShowTrackColorPalette(vm));

        // Energy bar: a chart *and* a map — click a stretch to move the playhead there.
        EnergyBar.SectionClicked += section =>
            vm.Execute("transport.locate", new System.Text.Json.Nodes.JsonObject { ["beat"] = section.Start });

        // Mix health: the number is the work queue, and one click runs auto-mix.
        MixHealthText.PointerPressed += (_, _) => vm.Execute("view.autoMix");
        FinishLineText.PointerPressed += (_, _) => vm.Execute("finish.window");
        RegisterSectionLoudness(vm);

        // This goes through the registered "view.trackColor" operation rather than opening the
        // palette directly.
        TrackColorButton.Click += (_, _) => vm.Execute("view.trackColor");
    }
    private void ShowTopGridMenu(MainViewModel vm)
    {
        // The menu is rebuilt on each click, so the check marks reflect the timeline's state at
        // that moment.
        var menu = new ContextMenu();
        var mod = CommandKey;
        // "None" is checked only while snapping is off, and choosing it turns snapping off.
        menu.Items.Add(Item("None", new KeyGesture(Key.D0, mod), !vm.Timeline.SnapToGrid,
            () => vm.Timeline.SnapToGrid = false));
        menu.Items.Add(new Separator());
        // Each tuple holds a label, an optional shortcut, a fixed-grid index and a triplet flag. A
        // triplet entry shares its index with the straight value, for example "1/8" and "1/8T" are
        // both index 6.
        var values = new[]
        {
            ("8 Bars", (KeyGesture?)null, 0, false),
            ("4 Bars", (KeyGesture?)null, 1, false),
            ("2 Bars", (KeyGesture?)null, 2, false),
            ("1 Bar", new KeyGesture(Key.D9, mod), 3, false),
            ("1/2", (KeyGesture?)null, 4, false),
            ("1/2T", (KeyGesture?)null, 4, true),
            ("1/4", new KeyGesture(Key.D8, mod), 5, false),
            ("1/4T", (KeyGesture?)null, 5, true),
            ("1/8", new KeyGesture(Key.D7, mod), 6, false),
            ("1/8T", (KeyGesture?)null, 6, true),
            ("1/16", new KeyGesture(Key.D6, mod), 7, false),
            ("1/16T", (KeyGesture?)null, 7, true),
            ("1/32", (KeyGesture?)null, 8, false)
        };
        foreach (var value in values)
        {
            // No fixed entry is checked while the adaptive grid is on; an entry is checked only
            // when both its index and its triplet flag match.
            var selected = vm.Timeline.SnapToGrid && !vm.Timeline.AdaptiveGrid &&
                           vm.Timeline.FixedIndex == value.Item3 && vm.Timeline.TripletGrid == value.Item4;
            menu.Items.Add(Item(value.Item1, value.Item2!, selected,
                () => vm.Timeline.SetFixedGrid(value.Item3, value.Item4)));
        }
        menu.Open(TopGridButton);
    }
    private static TimeSignature CurrentSignature(MainViewModel vm) => new(vm.Numerator, vm.Denominator);

    /// Snap an edited denominator to the nearest power of two the engine supports.
    private static int NearestDenominator(double value, int current)
    {
        int[] denominators = { 1, 2, 4, 8, 16, 32 };
        // The index is -1 when the current value is not in the table, and then only the
        // nearest-value fallback can apply.
        int index = Array.IndexOf(denominators, current);
        // Moves one step along the table when the value lies short of the neighbouring entry, so a
        // drag from 4 up to 5 gives 8 rather than rounding back to 4. Only values more than half a
        // unit away from the current one count as a move.
        if (value > current + 0.5 && index >= 0 && index < denominators.Length - 1 && value < denominators[index + 1]) return denominators[index + 1];
        // Example: with current 4, a value of 3 is below 3.5 and above 2, so the result is 2.
        if (value < current - 0.5 && index > 0 && value > denominators[index - 1]) return denominators[index - 1];
        // Fallback to the nearest entry. OrderBy is stable, so ties go to the smaller entry: from
        // 4, a value of 12 is 4 away from both 8 and 16 and gives 8.
        return denominators.OrderBy(d => Math.Abs(d - value)).First();
    }

    /// <summary>
    /// The menu is built fresh on each open, with a check icon beside the current count-in and
    /// pre-roll bar counts.
    /// </summary>
    private ContextMenu CountInMenu(MainViewModel vm)
    {
        var menu = new ContextMenu();
        foreach (var bars in TransportSettings.CountInChoices)
        {
            var item = new MenuItem
            {
                Header = bars == 0 ? "No Count-In" : bars == 1 ? "1 Bar" : $"{bars} Bars",
                Icon = vm.CountInBars == bars ? Icons.Check() : null
            };
            // `bars` is the foreach variable, so each item's closure keeps its own value.
            item.Click += (_, _) => vm.Execute("metronome.setCountIn", new System.Text.Json.Nodes.JsonObject { ["bars"] = bars });
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        foreach (var bars in TransportSettings.PreRollChoices)
        {
            var item = new MenuItem
            {
                Header = bars == 0 ? "No Pre-Roll" : bars == 1 ? "Pre-Roll 1 Bar" : $"Pre-Roll {bars} Bars",
                Icon = vm.PreRollBars == bars ? Icons.Check() : null
            };
            item.Click += (_, _) => vm.Execute("transport.setPreRoll", new System.Text.Json.Nodes.JsonObject { ["bars"] = bars });
            menu.Items.Add(item);
        }
        return menu;
    }

    /// A drag gesture is one undo step: the first drag tick opens it, mouse-up closes it.
    private void HookGesture(DragNumberBox box, MainViewModel vm, string label, Action<double> apply)
    {
        // Any gesture still open is closed before a new one starts, so only one gesture is open at
        // a time across all hooked boxes.
        box.DragStarted += (_, _) =>
        {
            _gesture?.Dispose();
            _gesture = vm.BeginGesture(label);
        };
        box.DragCompleted += (_, _) =>
        {
            // Mouse-up closes the gesture, ending the undo step that grouped the drag's edits.
            _gesture?.Dispose();
            _gesture = null;
        };
        // Every intermediate value is applied at once, and a drag's changes are grouped into one
        // undo step only because the gesture is open around them.
        box.ValueChanging += (_, e) => apply(e.Value);
    }
}
