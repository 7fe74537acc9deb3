/*
 * Connects the session toolbar, combo boxes and hold button to string commands on a MainViewModel,
 * and copies the view model's session state back into those controls. Subscribe follows one view
 * model at a time; it re-subscribes on attach, detach and DataContext changes, then runs Sync.
 * Sync sets _syncing so the SelectionChanged handlers don't send back, as commands, the values
 * Sync just wrote. The view also keeps two scroll viewers vertically aligned and sizes the top
 * grid rows to the mixer.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using AlsaFen.App.ViewModels;
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views;

public partial class SessionView : UserControl {

    /// <summary>
    /// True only while Sync writes the combo boxes, so the selections it sets there send no
    /// command.
    /// </summary>
    private bool _syncing;
    private MainViewModel? _vm;
    /// <summary>
    /// Setting one viewer's offset raises its ScrollChanged, which would call SyncScroll in the
    /// other direction; this flag stops that re-entry.
    /// </summary>
    private bool _syncingScroll;

    public SessionView() {
        InitializeComponent();

        DragDrop.SetAllowDrop(TrackColumnsScroll, true);
        // Drag-over shows a copy effect only for data that ArrangementLanes.AcceptsBrowserData
        // accepts. A drop is passed to Launcher at a position in Launcher's coordinates and counts
        // as handled only if Launcher reports success.
        TrackColumnsScroll.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (Controls.ArrangementLanes.AcceptsBrowserData(e.DataTransfer)) {
                e.DragEffects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        TrackColumnsScroll.AddHandler(DragDrop.DropEvent, (_, e) =>
            e.Handled = Launcher.DropBrowserData(e.DataTransfer, e.GetPosition(Launcher)),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The top row of the track and scene grids height-matches the mixer on every resize.
        SizeChanged += (_, _) => UpdateMixerHeight();

        SlotsScroll.ScrollChanged += (_, _) => SyncScroll(SlotsScroll, ScenesScroll);
        ScenesScroll.ScrollChanged += (_, _) => SyncScroll(ScenesScroll, SlotsScroll);

        // The boxes hold labels only, and a selected index is read back into the same array, so
        // each array's order must match its box.
        QuantizationBox.ItemsSource = Quantizations.Select(q => q.Label).ToArray();
        RecordLengthBox.ItemsSource = RecordLengths.Select(q => q.Label).ToArray();

        AddSceneButton.Click += (_, _) => _vm?.Execute("session.addScene");
        StopAllButton.Click += (_, _) => _vm?.Execute("session.stopAll");
        BackButton.Click += (_, _) => _vm?.Execute("session.backToArrangement");
        // Hold: the left button turns it on while pressed; release or capture loss turns it off.
        HoldButton.AddHandler(InputElement.PointerPressedEvent,
            (_, e) => { if (e.GetCurrentPoint(HoldButton).Properties.IsLeftButtonPressed) SetTransitionHold(true); },
            RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        HoldButton.AddHandler(InputElement.PointerReleasedEvent,
            (_, _) => SetTransitionHold(false),
            RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        // Losing capture turns the hold off even when no release arrives on the button.
        HoldButton.PointerCaptureLost += (_, _) => SetTransitionHold(false);

        QuantizationBox.SelectionChanged += (_, _) =>
        {
            if (!_syncing && QuantizationBox.SelectedIndex >= 0)
                _vm?.Execute("session.setQuantization", new JsonObject { ["beats"] = Quantizations[QuantizationBox.SelectedIndex].Beats });
        };
        RecordLengthBox.SelectionChanged += (_, _) =>
        {
            if (!_syncing && _vm is { } vm && RecordLengthBox.SelectedIndex >= 0)
                vm.Execute("view.setSessionRecordLength", new JsonObject { ["beats"] = RecordLengths[RecordLengthBox.SelectedIndex].Beats ?? 0 });
        };

        AttachedToVisualTree += (_, _) => Subscribe(DataContext as MainViewModel);
        DetachedFromVisualTree += (_, _) => Subscribe(null);
    }

    /// <summary>Sends the Transition Hold press state to the view model when it differs from
    /// the session's current state.</summary>
    internal void SetTransitionHold(bool on)
    {
        // Skipped when the state already matches, so a release followed by capture loss sends one
        // command, not two.
        if (_vm is { } vm && vm.Session.TransitionHold != on)
            vm.Execute("scene.transitionHold", new JsonObject { ["on"] = on });
    }

    protected override void OnDataContextChanged(EventArgs e) {
        base.OnDataContextChanged(e);
        Subscribe(DataContext as MainViewModel);
    }

    private void Subscribe(MainViewModel? vm) {
        // Returns early for the same instance, so attach and DataContext events together don't add
        // the handlers twice.
        if (ReferenceEquals(_vm, vm)) return;
        _vm?.Session.Changed -= OnSessionChanged;
        if (_vm != null) _vm.PropertyChanged -= OnViewModelChanged;
        _vm = vm;
        _vm?.Session.Changed += OnSessionChanged;
        if (_vm != null) _vm.PropertyChanged += OnViewModelChanged;
        Sync();
    }

    private void OnSessionChanged(object? sender, EventArgs e) => Sync();

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(MainViewModel.SessionRecordLength)) Sync();
    }

    private void Sync() {
        if (_vm is not { } vm) return;
        _syncing = true;
        // FindIndex gives -1 for a value not in the table, which clears the selection. The
        // handlers ignore -1, so nothing is sent.
        QuantizationBox.SelectedIndex = Array.FindIndex(Quantizations, item => item.Beats == vm.Session.Project.LaunchQuantization);
        RecordLengthBox.SelectedIndex = Array.FindIndex(RecordLengths, item => item.Beats == vm.SessionRecordLength);
        HoldButton.Classes.Set("on", vm.Session.TransitionHold);
        _syncing = false;
        UpdateMixerHeight();
    }

    /// <summary>Size the top row of the track and scene grids to line up with the scene mixer:
    /// 30px track-header row + 28px per scene + a 24px DAW footer, clamped to between 60px
    /// and the space below the 219px clip launcher.</summary>
    private void UpdateMixerHeight() {
        if (_vm == null) return;
        // With 4 scenes, desired is 30 + 112 + 24 = 166. At a Bounds.Height of 500, available is
        // 468 and 468 - 219 = 249, so the height is 166. At 300, 268 - 219 = 49 is raised to 60,
        // so the height is 60.
        var desired = 30.0
            + _vm.Session.Scenes.Count * 28.0 + 24.0;
        var available = Math.Max(0, Bounds.Height - 32);   // toolbar row 32px
        var height = Math.Min(desired, Math.Max(60, available - 219));
        SessionTracksGrid.RowDefinitions[0].Height = new GridLength(height);
        SessionScenesGrid.RowDefinitions[0].Height = new GridLength(height);
    }

    /// <summary>Refresh playback state on both the track launcher and the scene column.</summary>
    public void RefreshPlayback() {
        Launcher.RefreshPlayback();
        SceneLauncher.RefreshPlayback();
    }

    private void SyncScroll(ScrollViewer source, ScrollViewer target) {
        // Equal offsets return early, which ends the back-and-forth. Only Y is copied, and X is
        // set to 0.
        if (_syncingScroll || target.Offset.Y == source.Offset.Y) return;
        _syncingScroll = true;
        try { target.Offset = new Avalonia.Vector(0, source.Offset.Y); }
        finally { _syncingScroll = false; }
    }

    /// <summary>
    /// Beats per entry, with one bar as 4 beats. Sync matches LaunchQuantization against these
    /// values by exact equality.
    /// </summary>
    private static readonly (string Label, double Beats)[] Quantizations = {
        ("None", 0),
        ("1/16", 0.25),
        ("1/8", 0.5),
        ("1/4", 1),
        ("1/2", 2),
        ("1 Bar", 4),
        ("2 Bars", 8),
        ("4 Bars", 16),
    };

    private static readonly (string Label, double? Beats)[] RecordLengths = {
        ("Manual", null),
        ("1 Bar", 4),
        ("2 Bars", 8),
        ("4 Bars", 16),
        ("8 Bars", 32),
    };
}
