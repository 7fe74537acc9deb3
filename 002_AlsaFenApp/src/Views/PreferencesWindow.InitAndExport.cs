/*
 * Binds the preference controls to view-model commands and keeps them showing the current
 * settings. InitPreferences fills the choice lists, hooks each control to a handler, builds one
 * clickable color chip per waveform preset, and subscribes to the view model's PropertyChanged,
 * unsubscribing when the window closes. SyncAddedPreferences copies the stored settings back into
 * every control, and ShowWaveformColor does the same for the hex box and swatch rings. Export and
 * import open a file picker, bail out if the window closed meanwhile, then run a command and
 * report the outcome in a status line.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.Themes;
using AlsaFen.App.ViewModels;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public partial class PreferencesWindow : Window
{
    /// <summary>
    /// Avalonia's XAML tooling expects a public parameterless constructor; this one passes null for
    /// both arguments.
    /// </summary>
    public PreferencesWindow()
        : this(null!, null)
    {
    }

    private void InitPreferences(MainViewModel vm)
    {
        // The item order has to match FollowModes, because SyncAddedPreferences turns the stored
        // mode into a SelectedIndex through that array.
        PlayheadFollowBox.ItemsSource = new[]
        {
            "Page: jump at the edge of the view",
            "Scroll: keep the playhead in the middle",
            "Off: the view stays"
        };
        var h = new PreferenceHandlers { window = this, vm = vm };
        Select(PlayheadFollowBox, h.SetPlayheadFollow);
        Wire(TrackCpuBox, h.SetTrackCpu);
        Wire(ShowDisabledTracksBox, h.SetShowDisabledTracks);
        Wire(AutomationFollowsBox, h.SetAutomationFollowsTouched);
        Wire(ParameterUsageBox, h.SetParameterUsage);
        // Each preset becomes a round 20×20 chip whose Tag keeps its hex string, so
        // ShowWaveformColor can later find and ring the chip for the current color.
        foreach (var (name, hex) in WaveformPresets)
        {
            var chip = new Button
            {
                Width = 20, Height = 20, MinWidth = 20, Padding = new Avalonia.Thickness(0),
                CornerRadius = new Avalonia.CornerRadius(10),
                Name = "Waveform" + name,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(hex)),
                Tag = hex,
                BorderBrush = Avalonia.Media.Brushes.White,
                BorderThickness = new Avalonia.Thickness(0)
            };
            chip.Classes.Add("swatch");
            ToolTip.SetTip(chip, name);
            Hint.SetText(chip, $"Waveform color: {name}.");
            chip.Click += (_, _) => SetWaveformColor(hex);
            WaveformSwatches.Children.Add(chip);
        }
        // Both losing focus and pressing Enter commit the typed text; invalid text is not applied,
        // and the box is reset to the current color.
        WaveformHexBox.LostFocus += (_, _) => SetWaveformColor(WaveformHexBox.Text);
        WaveformHexBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
                SetWaveformColor(WaveformHexBox.Text);
        };
        // Audio Unit is offered only on macOS. The labels below and the handler both index this
        // same array, so on Windows choosing index 2 sends "vst3".
        _pluginFormats = OperatingSystem.IsMacOS()
            ? ["all", "clap", "vst3", "au"]
            : ["all", "clap", "vst3"];
        // The default arm labels "all".
        PreferredFormatBox.ItemsSource = _pluginFormats.Select(f => f switch
        {
            "clap" => "Prefer CLAP",
            "vst3" => "Prefer VST3",
            "au" => "Prefer Audio Unit",
            _ => "Show all formats"
        }).ToArray();
        Select(PreferredFormatBox, i => vm.Execute("preferences.setPreferredPluginFormat",
            new System.Text.Json.Nodes.JsonObject { ["format"] = _pluginFormats[i] }));
        Wire(AutoOpenEditorsBox, h.SetAutoOpenPluginEditors);
        Wire(OpenLastProjectBox, h.SetOpenLastProject);
        // The formatter shows whole numbers, so 4.6 is displayed as "5".
        Number(BackupsBox, v => $"{Math.Round(v):0}", h.SetProjectBackups);
        Number(UndoStepsBox, v => $"{Math.Round(v):0}", h.SetUndoSteps);
        ExportSettingsButton.Click += async (_, _) => await PickExportAsync();
        ImportSettingsButton.Click += async (_, _) => await PickImportAsync();
        // After cancelling, the button stays visible only while an import is still pending.
        CancelImportButton.Click += (_, _) =>
        {
            vm.Execute("preferences.cancelSettingsImport", null);
            CancelImportButton.IsVisible = vm.SettingsImportPending;
        };
        Wire(ExclusiveSoloBox, h.SetExclusiveSolo);
        Wire(ExclusiveArmBox, h.SetExclusiveArm);
        // Values within 0.05 of zero read "0 dB"; others get an explicit sign and one decimal in
        // invariant culture, so 6 shows "+6.0 dB" and -3.2 shows "−3.2 dB" with a true minus sign.
        Number(NewTrackVolumeBox,
            v => Math.Abs(v) < 0.05 ? "0 dB" : v.ToString("+0.0;−0.0",
                System.Globalization.CultureInfo.InvariantCulture) + " dB",
            h.SetNewTrackVolume);
        Wire(DjAutoGainBox, h.SetDjAutoGain);
        Wire(DjStackedWavesBox, h.SetDjStackedWaves);
        TakeoverBox.ItemsSource = new[]
        {
            "Pick up: wait until the fader reaches the value",
            "Jump: apply at once"
        };
        // The item order has to match TakeoverModes, because the selected index picks the mode
        // string sent here.
        Select(TakeoverBox, i => vm.Execute("preferences.setControllerTakeover",
            new System.Text.Json.Nodes.JsonObject { ["mode"] = TakeoverModes[i] }));
        Wire(AutoUpdateBox, h.SetAutoUpdateCheck);
        CheckUpdatesButton.Click += (_, _) => _ = UpdateWindow.CheckAndShowAsync(this, vm, automatic: false);
        // A ShowTrackCpu change updates only its checkbox; any other property change resyncs every
        // control. Removing the handler on Closed keeps the view model from holding and updating a
        // closed window.
        PropertyChangedEventHandler changed = (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ShowTrackCpu))
                TrackCpuBox.IsChecked = vm.ShowTrackCpu;
            else
                SyncAddedPreferences();
        };
        vm.PropertyChanged += changed;
        Closed += (_, _) => vm.PropertyChanged -= changed;
    }

    /// <summary>Show the preferences added with their panels.</summary>
    private void SyncAddedPreferences()
    {
        var settings = _vm.Settings;
        // Math.Max turns IndexOf's -1 for an unknown stored value into the first item.
        PlayheadFollowBox.SelectedIndex = Math.Max(0,
            Array.IndexOf(FollowModes, settings.PlayheadFollow));
        TrackCpuBox.IsChecked = _vm.ShowTrackCpu;
        ShowDisabledTracksBox.IsChecked = _vm.ShowDisabledTracks;
        AutomationFollowsBox.IsChecked = _vm.AutomationFollowsTouched;
        ParameterUsageBox.IsChecked = settings.ParameterUsageEnabled;
        ShowWaveformColor();
        PreferredFormatBox.SelectedIndex = Math.Max(0,
            Array.IndexOf(_pluginFormats, settings.PreferredPluginFormat));
        AutoOpenEditorsBox.IsChecked = settings.AutoOpenPluginEditors;
        OpenLastProjectBox.IsChecked = settings.OpenLastProjectAtStart;
        BackupsBox.Value = settings.Recovery.BackupsKept;
        UndoStepsBox.Value = settings.UndoSteps;
        ExclusiveSoloBox.IsChecked = settings.ExclusiveSolo;
        ExclusiveArmBox.IsChecked = settings.ExclusiveArm;
        NewTrackVolumeBox.Value = settings.NewTrackVolumeDb;
        DjAutoGainBox.IsChecked = settings.DjAutoGain;
        DjStackedWavesBox.IsChecked = _vm.DjStackedWaves;
        TakeoverBox.SelectedIndex = Math.Max(0,
            Array.IndexOf(TakeoverModes, settings.ControllerTakeover));
        AutoUpdateBox.IsChecked = settings.Updates.AutoCheck;
        CancelImportButton.IsVisible = _vm.SettingsImportPending;
    }

    /// <summary>Use a color if it's a valid #RRGGBB, and show it.</summary>
    private void SetWaveformColor(string? hex)
    {
        // Surrounding spaces are trimmed before checking, so " #ff8800 " is accepted. If the check
        // fails, no command runs, but the display below still refreshes to the color in effect.
        if (NdAccent.TryParse(hex?.Trim(), out _))
            _vm.Execute("preferences.setWaveformColor",
                new System.Text.Json.Nodes.JsonObject { ["color"] = NdAccent.Normalize(hex!.Trim()) });
        ShowWaveformColor();
    }

    /// <summary>Show the color in hex and ring the matching swatch.</summary>
    private void ShowWaveformColor()
    {
        var hex = _vm.WaveformColor;
        WaveformHexBox.Text = hex;
        // Exactly the chips whose Tag equals the current color, compared case-insensitively, get a
        // 2-pixel ring; "#FF8800" matches a "#ff8800" chip.
        foreach (var swatch in WaveformSwatches.Children.OfType<Button>())
            swatch.BorderThickness = new Avalonia.Thickness(string.Equals(
                (string?)swatch.Tag, hex, System.StringComparison.OrdinalIgnoreCase) ? 2 : 0);
    }

    /// <summary>Save every setting to a file, for use on another computer.</summary>
    public void ExportSettings(string path)
    {
        try
        {
            // A CommandException's message is shown in the status line, while any other exception
            // propagates to the caller.
            _vm.Commands.Execute("preferences.exportSettings",
                new System.Text.Json.Nodes.JsonObject { ["path"] = path });
            ShowSettingsFileStatus($"Saved to {path}.");
        }
        catch (AlsaFen.Core.Commands.CommandException ex)
        {
            ShowSettingsFileStatus(ex.Message);
        }
    }

    /// <summary>Load settings from a file, held until the next start.</summary>
    public void ImportSettings(string path)
    {
        try
        {
            _vm.Commands.Execute("preferences.importSettings",
                new System.Text.Json.Nodes.JsonObject { ["path"] = path });
            // The imported settings are only held here, so the message points to the next start.
            ShowSettingsFileStatus("These settings apply at the next start.");
        }
        catch (AlsaFen.Core.Commands.CommandException ex)
        {
            ShowSettingsFileStatus(ex.Message);
        }
    }

    /// <summary>Say what an export or import did, and offer to undo it.</summary>
    private void ShowSettingsFileStatus(string text)
    {
        SettingsFileStatus.Text = text;
        // Refreshing visibility here makes the cancel button appear right after a successful
        // import.
        CancelImportButton.IsVisible = _vm.SettingsImportPending;
    }

    private async System.Threading.Tasks.Task PickExportAsync()
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export settings",
            SuggestedFileName = "GAS Music Studio settings.json",
            DefaultExtension = "json"
        });
        // The picker awaits user input, so the window may have closed in the meantime; in that
        // case nothing is done.
        if (_closed) return;
        // A cancelled picker gives null, and a file without a local path also yields null, so
        // neither leads to an export.
        var path = file?.TryGetLocalPath();
        if (path != null)
            ExportSettings(path);
    }

    private async System.Threading.Tasks.Task PickImportAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import settings",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Settings")
            {
                Patterns = ["*.json"]
            }]
        });
        if (_closed) return;
        // A cancelled picker returns an empty list, which leaves path null.
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path != null)
            ImportSettings(path);
    }
}
