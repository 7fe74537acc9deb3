/*
 * Code-behind for a device panel whose constructor wires every button and pointer event to the
 * bound view model Box, mostly as null-checked one-line forwards. TitleBar and CollapsedBar share
 * the press handlers and the press fields, and the collapsed bar's release unfolds the device only
 * when _collapsedClick is still set. Sampler controls set the mode and page, or build a fresh
 * slice menu on each click. Async slice commands keep their button disabled until the task ends.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public partial class DeviceBox : UserControl
{
    /// <summary>
    /// Current press on a title surface; each release on TitleBar or CollapsedBar clears it.
    /// </summary>
    private PointerPressedEventArgs? _press;
    private Point _pressPoint;
    private Control? _pressSurface;                     // the surface that tracks that press

    // collapsed cell: tap to unfold
    private bool _collapsedClick;
    // Instant of the click that unfolded this cell
    private DateTime _unfoldedByClick;

    private IDisposable? _depthGesture;

    private PadViewModel? _pressedPad;
    private PointerPressedEventArgs? _padPress;
    private Point _padPoint;

    public DeviceBox()
    {
        InitializeComponent();

        RackFoldButton.Click += (_, _) => { if (Box != null) Box.RackExpanded = !Box.RackExpanded; };
        CollapseButton.Click += (_, _) => Box?.ToggleCollapsed();
        ExpandButton.Click += (_, _) => Box?.ToggleCollapsed();
        CollapsedActivatorButton.Click += (_, _) => Box?.ToggleBypass();

        // collapsed bar: a drag still moves the device, a plain left click unfolds it
        CollapsedBar.PointerPressed += OnTitlePressed;
        CollapsedBar.PointerMoved += OnTitleMoved;
        CollapsedBar.PointerReleased += (_, e) =>
        {
            // Cleared before the checks, so press tracking ends even when the release does not
            // unfold.
            _press = null;
            // Unfolds only when a click is still flagged, the press began with the left button,
            // and Box is present and collapsed.
            if (!_collapsedClick || e.InitialPressMouseButton != MouseButton.Left
                || Box is not { IsCollapsed: true } box) return;

            _collapsedClick = false;
            // Records the unfold time in UTC before toggling.
            _unfoldedByClick = DateTime.UtcNow;
            box.ToggleCollapsed();
            e.Handled = true;
        };

        ActivatorButton.Click += (_, _) => Box?.ToggleBypass();
        EditButton.Click += (_, _) => Box?.OpenEditor();
        PluginPreviewButton.Click += (_, _) => Box?.OpenEditor();
        PluginPreviewButton.LayoutUpdated += (_, _) => FitPreview();
        ParametersButton.Click += (_, _) => Box?.ToggleParameters();
        PreviousParameterPageButton.Click += (_, _) => { if (Box != null) Box.ParameterPage--; };
        NextParameterPageButton.Click += (_, _) => { if (Box != null) Box.ParameterPage++; };
        RemoveButton.Click += (_, _) => Box?.Remove();
        ExpandViewButton.Click += (_, _) => { if (Box is { } box) box.Owner.ToggleExpandedDevice(box); };
        IsolationButton.Click += (_, _) => Box?.RestartIsolation();
        RestartButton.Click += (_, _) => Box?.RestartIsolation();
        HotSwapButton.Click += (_, _) => Box?.ToggleHotSwap();
        PresetButton.Click += (_, _) =>
        {
            // The preset menu opens only when the control sits in a Window; any other top level
            // does nothing.
            if (Box is { } box && TopLevel.GetTopLevel(this) is Window window)
                DevicePresetMenu.Build(window, box).Open(PresetButton);
        };

        TitleBar.PointerPressed += OnTitlePressed;
        TitleBar.PointerMoved += OnTitleMoved;
        TitleBar.PointerReleased += (_, _) => _press = null;

        WirePads();
        WireModulator();

        SampleClassicButton.Click += (_, _) => Box?.SetParam("mode", 0d);
        SampleOneShotButton.Click += (_, _) => Box?.SetParam("mode", 1d);
        SampleSliceButton.Click += (_, _) => Box?.SetParam("mode", 2d);

        SamplerSamplePage.Click += (_, _) => { if (Box != null) Box.SamplerPage = 0; };
        SamplerPitchPage.Click += (_, _) => { if (Box != null) Box.SamplerPage = 1; };
        SamplerFilterPage.Click += (_, _) => { if (Box != null) Box.SamplerPage = 2; };
        SamplerAmplitudePage.Click += (_, _) => { if (Box != null) Box.SamplerPage = 3; };

        // slice generation: how the sample is chopped
        SliceGridButton.Click += (_, _) =>
        {
            var menu = new ContextMenu();
            // Each menu item captures its own count, so choosing "8 equal slices" calls
            // GridSlices(8).
            foreach (var count in new[] { 1, 2, 4, 8, 16, 32 })
            {
                var item = new MenuItem { Header = $"{count} equal slices" };
                item.Click += (_, _) => Box?.GridSlices(count);
                menu.Items.Add(item);
            }
            menu.Open(SliceGridButton);
        };
        // Indexed in step with the sensitivity labels: Low is 0.25, Normal 0.5, High 0.85.
        var thresholds = new[] { 0.25, 0.5, 0.85 };
        SliceSensitivityBox.ItemsSource = new[] { "Low", "Normal", "High" };
        // Starts on Normal, so detection uses 0.5 unless changed.
        SliceSensitivityBox.SelectedIndex = 1;
        SliceBeatsButton.Click += (_, _) =>
        {
            var menu = new ContextMenu();
            // Each pair gives the slice length in beats and its menu label, e.g. "1 bar" passes
            // 4.0.
            foreach (var (beats, label) in new[] { (0.25, "1/16"), (0.5, "1/8"), (1.0, "1/4 (beats)"),
                (2.0, "1/2 bar"), (4.0, "1 bar") })
            {
                var item = new MenuItem { Header = label };
                item.Click += (_, _) => Box?.SliceBeats(beats);
                menu.Items.Add(item);
            }
            menu.Open(SliceBeatsButton);
        };

        SlicesToClipButton.Click += (_, _) => Box?.SlicesToClip();
        SlicesToRackButton.Click += async (_, _) =>
        {
            if (Box is not { } box) return;
            // Disabled while the task runs so it can't be started twice; finally re-enables it
            // even if the task throws.
            SlicesToRackButton.IsEnabled = false;
            try { await box.SlicesToDrumRackAsync(); }
            finally { SlicesToRackButton.IsEnabled = true; }
        };

        TempoSyncButton.Click += (_, _) => Box?.ToggleTempoSync();

        TempoWarpButton.Click += (_, _) =>
            Box?.SetParam("warp", Box.IsTempoWarp ? 0d : 1d);
        ZeroSnapButton.Click += (_, _) => Box?.ToggleZeroSnap();

        // one gesture spans the whole drag of the sample tempo box
        IDisposable? tempoGesture = null;
        // The local gesture is captured by both handlers; it stays null when Box is null, and
        // completion then disposes nothing.
        SampleTempoBox.DragStarted += (_, _) => tempoGesture = Box?.BeginGesture("Set Sample Tempo");
        SampleTempoBox.DragCompleted += (_, _) => { tempoGesture?.Dispose(); tempoGesture = null; };
        // Drive the ViewModel from ValueChanging, one direction only
        SampleTempoBox.ValueChanging += (_, e) =>
        {
            // Writes only when the value differs by more than 0.000001, e.g. 120 against
            // 120.0000004 is skipped.
            if (Box is { } box && Math.Abs(box.SampleTempo - e.Value) > 0.000001)
                box.SampleTempo = e.Value;
        };

        SliceDetectButton.Click += async (_, _) =>
        {
            if (Box is not { } box) return;
            SliceDetectButton.IsEnabled = false;
            // SelectedIndex is clamped to 0..2, so an index of -1 (no selection) maps to the Low
            // threshold 0.25.
            try { await box.DetectSlicesAsync(thresholds[Math.Clamp(SliceSensitivityBox.SelectedIndex, 0, 2)]); }
            finally { SliceDetectButton.IsEnabled = true; }
        };
    }
}
