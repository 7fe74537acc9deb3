/*
 * Connects the preferences window's controls to the view model, and formats the labels its lists
 * and number boxes show. Nearly every handler turns a control change into a named `vm.Execute`
 * command with a `JsonObject` payload. Most handlers first check `_syncing`, so filling the
 * controls from code does not send the values back as commands. Drag-number boxes split the work:
 * `ValueChanging` updates the shown value on each drag step, and a `PropertyChanged` on
 * `ValueProperty` commits it, though some boxes also commit on every step. The static helpers at
 * the end turn raw values, presets and choice tuples into display text.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Themes;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.External;
using AlsaFen.Core.Generators.WandAi;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;

namespace AlsaFen.App.Views;

public partial class PreferencesWindow : Window
{
    /// <summary>
    /// Chaining to `this(vm, null)` runs that constructor's body before any handler below is
    /// attached, so changes it makes to these controls cannot trigger them.
    /// </summary>
    public PreferencesWindow(MainViewModel vm)
        : this(vm, null)
    {
        DeviceBox.SelectionChanged += (_, _) =>
        {
            if (_syncing) return;
            // When the device changes, this refills the rate and output lists and then the channel
            // view, in that order.
            FillRates(null); FillOutputs(null); ShowChannels();
        };

        // ---- Interface scale ----
        void SetScale(double percent)
        {
            // The percentage is rounded and then clamped, so 212.6 becomes 213 and then 200, and
            // 49.4 becomes 50. If that equals the committed scale, no command is sent and the box
            // is reset instead.
            var clamped = Math.Clamp((int)Math.Round(percent), 50, 200);
            if (clamped != vm.InterfaceScalePercent)
                vm.Execute("preferences.setScale", new JsonObject { ["percent"] = clamped });
            else
                InterfaceScaleBox.Value = clamped; // snap the control back to the committed value
        }

        // These handlers are registered for the tunnel phase, so `_scaleDragging` is set and
        // cleared before bubble-phase handlers see the same press or release.
        InterfaceScaleBox.AddHandler(PointerPressedEvent, (_, _) => _scaleDragging = true, RoutingStrategies.Tunnel);
        // Releasing the pointer commits the final value once, so a whole drag produces a single
        // `setScale` command.
        InterfaceScaleBox.AddHandler(PointerReleasedEvent, (_, _) => { _scaleDragging = false; if (!_syncing) SetScale(InterfaceScaleBox.Value); }, RoutingStrategies.Tunnel);
        InterfaceScaleBox.PropertyChanged += (_, e) =>
        {
            // While the pointer is down, changes to `Value` are ignored, and the release handler
            // commits instead.
            if (e.Property != DragNumberBox.ValueProperty || _syncing || _scaleDragging) return;
            if (e.NewValue is double percent)
                SetScale(percent);
        };
        // Setting `Value` here raises `PropertyChanged`, which the guard above ignores while
        // dragging.
        InterfaceScaleBox.ValueChanging += (_, e) => InterfaceScaleBox.Value = e.Value; // just the readout
        // This steps to the nearest listed scale below or above the current one. With ascending
        // steps 75, 100 and 125 and a current value of 110, down gives 100 and up gives 125. At
        // the end of the list it falls back to the end step, which `SetScale` finds equal and just
        // snaps back.
        ScaleDownButton.Click += (_, _) => SetScale(ScaleSteps.LastOrDefault(s => s < vm.InterfaceScalePercent, ScaleSteps[0]));
        ScaleUpButton.Click += (_, _) => SetScale(ScaleSteps.FirstOrDefault(s => s > vm.InterfaceScalePercent, ScaleSteps[^1]));
        ResetInterfaceScale.Click += (_, _) =>
        {
            // The box is reset to 100 even while `_syncing`, but the command is only sent outside
            // syncing.
            InterfaceScaleBox.Value = 100;
            if (!_syncing)
                vm.Execute("preferences.setScale", new JsonObject { ["percent"] = 100 });
        };
        CvScaleBox.ValueChanging += (_, e) => CvScaleBox.Value = e.Value;
        // The checkbox state and the offset are always sent together, so a change to either one
        // resends both.
        void PersistCvTiming()
        {
            if (!_syncing)
                vm.Execute("preferences.setCvTiming", new JsonObject
                {
                    ["compensate"] = CvCompensateBox.IsChecked == true,
                    ["offsetMs"] = CvOffsetBox.Value
                });
        }
        CvCompensateBox.Click += (_, _) => PersistCvTiming();
        ThreadsBox.SelectionChanged += (_, _) =>
        {
            if (!_syncing && ThreadsBox.SelectedIndex >= 0 && ThreadsBox.SelectedIndex < ThreadChoices.Length)
                vm.Execute("preferences.setAudioThreads", new JsonObject { ["threads"] = ThreadChoices[ThreadsBox.SelectedIndex] });
        };
        CvPresetButton.Click += (_, _) =>
        {
            // The index is clamped, so with no selection (index −1) the first preset is applied.
            var preset = CvInterfacePresets.All[Math.Clamp(CvPresetBox.SelectedIndex, 0, CvInterfacePresets.All.Count - 1)];
            vm.Execute("cv.applyInterfacePreset", new JsonObject { ["preset"] = preset.Id });
            // After applying the preset, the scale box shows its full-scale value and the status
            // line lists the CV outputs and the channel counts the user still has to enable.
            CvScaleBox.Value = preset.FullScale;
            StatusText.Text = $"{preset.Name}: CV on outputs {string.Join(", ", preset.CvOutputs)}. Enable {preset.Outputs} output and {preset.Inputs} input channels above, then Apply. {preset.Notes}";
        };
        // Unlike the interface scale, the CV offset is persisted on every drag step.
        CvOffsetBox.ValueChanging += (_, e) => { CvOffsetBox.Value = e.Value; PersistCvTiming(); };

        // ---- Theme & language ----
        ThemeBox.SelectionChanged += (_, _) =>
        {
            // Index −1 is excluded above, and the clamp keeps larger indexes inside
            // `NdThemes.Names`.
            if (!_syncing && ThemeBox.SelectedIndex >= 0)
                vm.Execute("preferences.setTheme", new JsonObject
                {
                    ["theme"] = NdThemes.Names[Math.Clamp(ThemeBox.SelectedIndex, 0, NdThemes.Names.Length - 1)]
                });
        };
        LanguageBox.SelectionChanged += (_, _) =>
        {
            if (_syncing || LanguageBox.SelectedIndex < 0) return;
            vm.Execute("preferences.setLanguage", new JsonObject
            {
                ["language"] = Localization.Languages[Math.Clamp(LanguageBox.SelectedIndex, 0, Localization.Languages.Length - 1)]
            });
            // The note stays visible while the saved language differs from the
            // `Localization.Language` in effect.
            LanguageNote.IsVisible = vm.Settings.Language != Localization.Language;
        };
        DeviceStyleBox.SelectionChanged += (_, _) =>
        {
            if (_syncing || DeviceStyleBox.SelectedIndex < 0) return;
            vm.Execute("preferences.setDeviceStyle", new JsonObject
            {
                ["style"] = DeviceStyleBox.SelectedIndex == 1 ? "bold" : "live"
            });
        };

        // ---- Interface accent ----
        AccentHexBox.LostFocus += (_, _) => { if (!_syncing) SetAccent(AccentHexBox.Text); };
        // Enter commits at once and marks the key handled, so it goes no further.
        AccentHexBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { SetAccent(AccentHexBox.Text); e.Handled = true; } };
        AccentDefaultButton.Click += (_, _) =>
        {
            // After resetting the accent to "default", `ShowAccent` refreshes the accent display.
            vm.Execute("preferences.setAccentColor", new JsonObject { ["color"] = "default" });
            ShowAccent();
        };

        // ---- Tab behavior ----
        ShowBrowserBox.Click += (_, _) => { if (!_syncing) vm.Execute("preferences.setBrowserVisible", new JsonObject { ["enabled"] = ShowBrowserBox.IsChecked == true }); };
        StartScreenBox.Click += (_, _) => { if (!_syncing) vm.Execute("preferences.setStartScreen", new JsonObject { ["enabled"] = StartScreenBox.IsChecked == true }); };
        ShowMasterBox.Click += (_, _) => { if (!_syncing) vm.Execute("preferences.setMasterVisible", new JsonObject { ["enabled"] = ShowMasterBox.IsChecked == true }); };
        TransportBottomBox.Click += (_, _) => { if (!_syncing) vm.Execute("preferences.setTransportAtBottom", new JsonObject { ["enabled"] = TransportBottomBox.IsChecked == true }); };
        // A checked box sends "auto", and an unchecked box sends "always".
        ProjectTabsBox.Click += (_, _) => { if (!_syncing) vm.Execute("preferences.setProjectTabs", new JsonObject { ["mode"] = ProjectTabsBox.IsChecked == true ? "auto" : "always" }); };

        // ---- External / plugins ----
        IsolationSafeLatencyBox.Click += (_, _) =>
            { if (!_syncing) vm.Execute("preferences.setIsolationLatency", new JsonObject { ["mode"] = IsolationSafeLatencyBox.IsChecked == true ? "safe" : "low" }); };
        IsolateNewEffectsBox.Click += (_, _) =>
            { if (!_syncing) vm.Execute("preferences.setIsolateNewEffects", new JsonObject { ["enabled"] = IsolateNewEffectsBox.IsChecked == true }); };
        SelectedPluginsOnlyBox.Click += (_, _) =>
            { if (!_syncing) vm.Execute("preferences.setSelectedPluginsOnly", new JsonObject { ["enabled"] = SelectedPluginsOnlyBox.IsChecked == true }); };
        // Each button opens a separate window owned by this one.
        ChoosePluginsButton.Click += (_, _) => new PluginVisibilityWindow(vm).Show(this);
        ExternalControlButton.Click += (_, _) => new ExternalControlWindow(vm).Show(this);
        KeyCommandsButton.Click += (_, _) => KeyCommandsWindow.ShowFor(this, vm);

        DocsButton.Click += (_, _) => KeyCommandsWindow.ShowFor(this, vm);
        AboutButton.Click += (_, _) => new AboutWindow().Show(this);

        LicenseButton.Click += (_, _) => LicenseWindow.ShowFor(this, vm);
        // The license line follows `LicenseStatusText` for as long as this subscription exists.
        vm.PropertyChanged += (_, e) =>
            { if (e.PropertyName == nameof(MainViewModel.LicenseStatusText)) LicenseText.Text = vm.LicenseStatusText; };

        // ---- Preview & autosave ----
        AutoPreviewBox.Click += (_, _) => { if (!_syncing) vm.Execute("preferences.setAutoPreview", new JsonObject { ["enabled"] = AutoPreviewBox.IsChecked == true }); };
        AutoNameTracksBox.Click += (_, _) => { if (!_syncing) vm.Execute("preferences.setAutoNameTracks", new JsonObject { ["enabled"] = AutoNameTracksBox.IsChecked == true }); };
        PreviewVolumeBox.PropertyChanged += (_, e) =>
        {
            if (e.Property != DragNumberBox.ValueProperty || _syncing) return;
            if (e.NewValue is double volume)
                vm.Execute("preferences.setPreviewVolume", new JsonObject { ["volume"] = volume / 100.0 });
        };
        PreviewVolumeBox.ValueChanging += (_, e) => PreviewVolumeBox.Value = e.Value;
        AutosaveSecondsBox.PropertyChanged += (_, e) =>
        {
            if (e.Property != DragNumberBox.ValueProperty || _syncing) return;
            if (e.NewValue is double seconds)
                vm.Execute("preferences.setAutosaveInterval", new JsonObject { ["seconds"] = (int)Math.Round(seconds) });
        };
        AutosaveSecondsBox.ValueChanging += (_, e) => AutosaveSecondsBox.Value = e.Value;
        PluginStateSecondsBox.PropertyChanged += (_, e) =>
        {
            if (e.Property != DragNumberBox.ValueProperty || _syncing) return;
            if (e.NewValue is double seconds)
                vm.Execute("preferences.setPluginStateInterval", new JsonObject { ["seconds"] = (int)Math.Round(seconds) });
        };
        PluginStateSecondsBox.ValueChanging += (_, e) => PluginStateSecondsBox.Value = e.Value;

        // ---- Record & metronome ----
        MetronomeBox.Click += (_, _) => SetMetronome();
        ClickVolumeBox.PropertyChanged += (_, e) => { if (e.Property == DragNumberBox.ValueProperty && !_syncing) SetMetronome(); };
        // Every drag step of the click volume calls `SetMetronome`, as do the checkbox and the
        // committed value.
        ClickVolumeBox.ValueChanging += (_, e) => { ClickVolumeBox.Value = e.Value; SetMetronome(); };
        PreRollBox.SelectionChanged += (_, _) =>
            { if (!_syncing && PreRollBox.SelectedIndex >= 0) vm.Execute("transport.setPreRoll", new JsonObject { ["bars"] = TransportSettings.PreRollChoices[PreRollBox.SelectedIndex] }); };
        RecordOffsetBox.ValueChanging += (_, e) =>
        {
            RecordOffsetBox.Value = e.Value;
            // The record offset is shown and sent on every drag step, without waiting for a
            // commit.
            if (!_syncing) vm.Execute("preferences.setRecordOffset", new JsonObject { ["offsetMs"] = e.Value });
        };
        CountInBox.SelectionChanged += (_, _) =>
            { if (!_syncing && CountInBox.SelectedIndex >= 0) vm.Execute("metronome.setCountIn", new JsonObject { ["bars"] = TransportSettings.CountInChoices[CountInBox.SelectedIndex] }); };
        LaunchQuantizationBox.SelectionChanged += (_, _) =>
            { if (!_syncing && LaunchQuantizationBox.SelectedIndex >= 0) vm.Execute("session.setQuantization", new JsonObject { ["beats"] = Quantizations[LaunchQuantizationBox.SelectedIndex].Beats }); };
        // A length with no beat value is sent as 0.
        RecordLengthBox.SelectionChanged += (_, _) =>
            { if (!_syncing && RecordLengthBox.SelectedIndex >= 0) vm.Execute("view.setSessionRecordLength", new JsonObject { ["beats"] = RecordLengths[RecordLengthBox.SelectedIndex].Beats.GetValueOrDefault() }); };

        // ---- Plug-in folders ----
        AddPluginFolderButton.Click += async (_, _) =>
        {
            var res = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Choose a folder where GAS should look for plug-ins",
                AllowMultiple = false
            });
            // Only the first picked folder is used, and a cancelled picker returns nothing, so
            // nothing happens.
            if (res.FirstOrDefault()?.Path is { } uri)
            {
                // AddPluginFolder stores it through the command (which refuses duplicates) and
                // pushes the list to the scanner before the rescan, so the rescan sees it.
                AddPluginFolder(uri.LocalPath);
                // A full rescan runs after the folder is added, and then the plug-in status
                // display is refreshed.
                vm.Browser.Rescan(true); SyncPluginStatus();
            }
        };
        RemovePluginFolderButton.Click += (_, _) =>
        {
            // Removal only happens when a folder string is selected.
            if (PluginFoldersBox.SelectedItem is string folder) RemovePluginFolder(folder);
        };

        // ---- Sample folders ----
        AddSampleFolderButton.Click += async (_, _) =>
        {
            var res = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Choose a folder where GAS should look for sample files"
            });
            if (res.FirstOrDefault()?.Path is { } uri)
            {
                vm.Execute("preferences.addSampleFolder", new JsonObject { ["folder"] = uri.LocalPath });
                // After each add or remove, `SyncFolders` redraws the lists from the settings.
                SyncFolders();
            }
        };
        RemoveSampleFolderButton.Click += (_, _) =>
        {
            if (SampleFoldersBox.SelectedItem is string folder)
            {
                vm.Execute("preferences.removeSampleFolder", new JsonObject { ["folder"] = folder });
                SyncFolders();
            }
        };

        RescanPluginsButton.Click += (_, _) =>
        {
            // The saved folder list is copied to the scanner before the full rescan, so the rescan
            // searches the current folders.
            vm.Plugins.ExtraFolders = vm.Settings.PluginFolders.ToArray();
            vm.Browser.Rescan(full: true);
            SyncPluginStatus();
        };
        StopFxRuntimeButton.Click += (_, _) => vm.Execute("plugin.cancelRuntimeCheck", null);
        // After validation results are cleared, the validation display is refreshed to match.
        ClearPluginChecksButton.Click += (_, _) => { vm.Execute("plugin.clearValidation", null); SyncPluginValidation(); };
        RetryMissingPluginsButton.Click += (_, _) => vm.Execute("plugin.retryMissing", null);
    }

    /// <summary>
    /// This builds a navigation row with an icon and a label. A null name, or a name missing from
    /// `CategoryIcons`, gets the dot icon.
    /// </summary>
    static Control NavItem(string? name, INameScope _)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new Icon
        {
            Kind = name == null ? IconKind.Dot : CategoryIcons.GetValueOrDefault(name, IconKind.Dot),
            Width = 12, Height = 12
        });
        row.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// 0 gives "Off", and 4 gives "4 bars".
    /// </summary>
    static string FormatBars(int bars) => bars == 0 ? "Off" : $"{bars} bars";

    /// <summary>
    /// Only the label of the choice tuple is shown, and the beat value is not.
    /// </summary>
    static string QuantizationLabel((string label, double beats) choice) => choice.label;

    static string RecordLengthLabel((string label, double? beats) choice) => choice.label;

    // ---- Record & metronome ----
    static string FormatMetronomeVolume(double v) => $"{Math.Round(v)} %";

    /// <summary>
    /// The three format sections cover positive, negative and zero values, so 2.34 gives "+2.3",
    /// −1.2 gives "−1.2" with a Unicode minus sign, and 0 gives "0". The invariant culture keeps
    /// "." as the decimal mark.
    /// </summary>
    static string FormatRecordOffset(double v) => v.ToString("+0.0;−0.0;0", CultureInfo.InvariantCulture);

    static string FormatLatency(int samples) => $"{samples} samples";

    // ---- Interface ----
    static string FormatProjectTimer(double seconds) => $"{Math.Round(seconds)} s";

    static string FormatRevealSeconds(double seconds) => $"{Math.Round(seconds)} s";

    static string FormatRenderedPane(double percent) => $"{Math.Round(percent)} %";

    static string FormatInterfaceScale(double percent) => $"{Math.Round(percent)} %";

    /// <summary>
    /// 0 shows the automatic choice with the count `AudioWorkerThreads(0)` + 1, 1 shows a single
    /// thread, and any other value shows "N threads".
    /// </summary>
    static string FormatThreads(int threads) => threads switch
    {
        0 => $"Automatic ({MainViewModel.AudioWorkerThreads(0) + 1} threads on this computer)",
        1 => "1 — single thread",
        _ => $"{threads} threads"
    };

    /// <summary>
    /// This shows one or two decimals, so 5 gives "5.0" and 10.123 gives "10.12".
    /// </summary>
    static string FormatCvScale(double v) => v.ToString("0.0#", CultureInfo.InvariantCulture);

    static string FormatCvOffset(double v) => v.ToString("+0.0;−0.0;0", CultureInfo.InvariantCulture);

    static string PresetName(CvInterfacePreset preset) => preset.Name;

    /// <summary>
    /// 0 gives "Off", 1 gives "1 bar", and 8 gives "8 bars".
    /// </summary>
    static string FormatLength(int beats) => beats switch
    {
        0 => "Off",
        1 => "1 bar",
        _ => $"{beats} bars"
    };
}
