/*
 * Builds the preferences window. The constructor sets up a category list whose indexes match the
 * pages, fills the choice boxes from the current settings, and wires each control to a named
 * command on the view model. Most of those handlers skip their command while `_syncing` is set, so
 * values pushed in by the sync methods are not sent back. Choosing a category shows one page and
 * refreshes its values; audio edits wait for Apply, while other settings are sent as soon as they
 * change. Handlers added to the view model, plug-in, validation and session events are removed
 * when the window closes.
 */
using System.Runtime.InteropServices;
using AlsaFen.App.Controls;
using AlsaFen.App.Themes;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.External;
using AlsaFen.Core.Model;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace AlsaFen.App.Views;

public partial class PreferencesWindow : Window
{
    /// <summary>
    /// These arrays and lists start empty, so code that reads them before they are filled sees zero
    /// items instead of null.
    /// </summary>
    string[] _pluginFormats = [];
    IReadOnlyList<AudioDeviceInfo> _devices = [];
    List<int> _rates = [];
    List<int> _outputs = [];
    Control[] _pages = [];
    PluginInfo[] _validationPlugins = [];
    IReadOnlyList<RemoteAddress> _remoteAddresses = [];
    string _remoteDevicesSignature = "";
    readonly Dictionary<Control, bool> _searchHidden = [];

    /// <summary>
    /// `devices` may be null; the device list then reads the devices itself. With a null `vm`, only
    /// the categories and the About text are filled in.
    /// </summary>
    public PreferencesWindow(MainViewModel vm, IReadOnlyList<AudioDeviceInfo> devices)
    {
        InitializeComponent();
        _vm = vm;
        // The order here must match the labels below. `SelectPage` picks a page by the selected
        // index and treats index 1 (Audio) specially.
        _pages = [InterfacePage, AudioPage, MidiPage, PluginsPage, FilesPage, RecordingPage, ControlPage, RemotePage, MagicWandPage, AboutPage];
        CategoriesBox.ItemsSource = new[] { "Interface", "Audio", "MIDI", "Plug-ins", "Files & Recovery", "Recording & Launch", "Control", "Remote", "Magic Wand", "About" };
        CategoriesBox.ItemTemplate = new FuncDataTemplate<string>((text, _) => new TextBlock { Text = text });
        CategoriesBox.SelectedIndex = 0;
        CategoriesBox.SelectionChanged += (_, _) => SelectPage();
        VersionText.Text = "GAS Music Studio " + ReleaseInfo.DisplayVersion;
        CopyrightText.Text = ReleaseInfo.Copyright;

        // Without a view model there are no settings to show or commands to send, so nothing after
        // this point is wired up.
        if (vm is null) return;
        ThemeBox.ItemsSource = NdThemes.Labels;
        LanguageBox.ItemsSource = Localization.LanguageLabels;
        DeviceStyleBox.ItemsSource = new[] { "Live", "Bold knobs" };
        InitMagicWand();
        InitPreferences(vm);
        foreach (var option in MainViewModel.TrackControlOptions)
        {
            var box = new CheckBox
            {
                Name = "TrackControl_" + option.Id,
                Content = option.Title,
                Tag = option.Id,
                Width = 170,
                IsChecked = vm.Settings.TrackControlVisible(option.Id),
            };
            // Each checkbox captures its own option and box. The `_syncing` check stops a value
            // set by `SyncPreferences` from being sent straight back as a command.
            box.IsCheckedChanged += (_, _) => { if (!_syncing) vm.Execute("preferences.setTrackControl", new System.Text.Json.Nodes.JsonObject { ["control"] = option.Id, ["visible"] = box.IsChecked == true }); };
            TrackControlsPanel.Children.Add(box);
        }
        CountInBox.ItemsSource = TransportSettings.CountInChoices.Select(FormatBars).ToArray();
        LaunchQuantizationBox.ItemsSource = Quantizations.Select(item => item.Label).ToArray();
        RecordLengthBox.ItemsSource = RecordLengths.Select(item => item.Label).ToArray();
        AudioBackendText.Text = OperatingSystem.IsMacOS() ? "CoreAudio" : OperatingSystem.IsWindows() ? "WASAPI" : "System backend";
        StandardPluginFoldersText.Text = string.Join('\n', PluginCatalog.DefaultFolders()) + (OperatingSystem.IsMacOS() ? "\nAudio Units: system registry" : "");
        StoragePathsText.Text = $"Settings: {vm.SettingsStore.FilePath}\nRecovery: {vm.Session.Autosave.RecoveryRoot}\nClip library: {DawSession.ClipLibraryFolder}";
        InterfaceScaleBox.Formatter = value => value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        CvScaleBox.Formatter = value => value.ToString("0.#") + " V";
        PreviewVolumeBox.Formatter = value => $"{Math.Round(value)}%";
        AutosaveSecondsBox.Formatter = value => $"{Math.Round(value)} s";
        PluginStateSecondsBox.Formatter = value => $"{Math.Round(value)} s";
        ClickVolumeBox.Formatter = value => $"{Math.Round(value)}%";
        SyncPreferences();
        // The saved device, rate and output count are passed in so the device list can select
        // them.
        FillDevices(devices ?? ReadDevices(), vm.Settings.Audio.DeviceId, vm.Settings.Audio.SampleRate, vm.Settings.Audio.OutputChannels);
        BufferBox.ItemsSource = BufferSizes.Select(b => $"{b} samples").ToArray();
        var bufferIndex = Array.IndexOf(BufferSizes, vm.Settings.Audio.BufferSize);
        // If the saved buffer size is not one of `BufferSizes`, `IndexOf` returns -1 and the
        // fourth entry is selected instead.
        BufferBox.SelectedIndex = bufferIndex >= 0 ? bufferIndex : 3;
        InputBox.IsChecked = vm.Settings.Audio.InputChannels > 0;
        // A stored full scale outside 0.1–100 V is pulled into range before display; for example,
        // 0 shows as 0.1 V. The same applies to the CV offset, clamped to ±100 ms.
        CvScaleBox.Value = Math.Clamp(vm.Settings.Audio.CvFullScale, 0.1f, 100f);
        CvCompensateBox.IsChecked = vm.Settings.Audio.CvCompensate;
        CvOffsetBox.Value = Math.Clamp(vm.Settings.Audio.CvOffsetMs, -100f, 100f);
        CvOffsetBox.Formatter = value => $"{value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ms";
        Hint.SetText(CvCompensateBox, "Delay the CV outputs by the plug-in delay compensation so they line up with the tracks' audio.");
        Hint.SetText(CvOffsetBox, "Move the CV outputs later (+) or earlier (−) by up to 100 ms, for a slow external path.");
        // A choice of 0 is labelled "Automatic", 1 becomes "1 thread", and 4 becomes "4 threads".
        ThreadsBox.ItemsSource = ThreadChoices.Select(c => c == 0 ? "Automatic" : $"{c} thread" + (c == 1 ? "" : "s")).ToArray();
        Hint.SetText(ThreadsBox, "Threads that process the tracks of each audio buffer. Tracks that do not depend on each other run in parallel; the sound is identical for any setting. Automatic leaves one core for the rest of the system. Applies at once; audio restarts.");
        CvPresetBox.ItemsSource = CvInterfacePresets.All.Select(PresetName).ToList();
        CvPresetBox.SelectedIndex = 0;
        Hint.SetText(CvPresetButton, "Name the channels of this audio device as the chosen DC-coupled interface (CV outputs as mono channels, audio pairs as stereo) and set CV full scale.");
        foreach (var preset in NdAccent.Presets)
        {
            var (name, hex) = preset;
            var dot = new Button { Width = 20, Height = 20, MinWidth = 20, Padding = new(0), CornerRadius = new(10), Classes = { "swatch" }, Name = "Accent" + name,
                Background = new SolidColorBrush(Color.Parse(hex)), Tag = hex, BorderBrush = Brushes.White, BorderThickness = new(0) };
            ToolTip.SetTip(dot, name);
            Hint.SetText(dot, "Accent color: " + name + ".");
            dot.Click += (_, _) => SetAccent(hex);
            AccentSwatches.Children.Add(dot);
        }
        InitRemote(vm);
        ControlKeysButton.Click += (_, _) => OpenControlKeys();
        LicenseText.Text = vm.LicenseStatusText;
        // Only the storage value "File" gets a readable description. Any other value is shown as
        // it is.
        LicenseDeviceText.Text = "Computer ID " + vm.License.DeviceId + " · sign-in kept in " + (vm.License.TokenStorage == "File" ? "the license file (this user only)" : vm.License.TokenStorage);
        string[] smartModes = ["off", "auto", "project", "audio"];
        SmartTempoBox.ItemsSource = new[] { "Off", "Auto (empty project follows, then audio follows)", "Adapt project tempo", "Adapt audio to project" };
        // The list index maps directly to `smartModes`, so both arrays must keep the same order.
        // An index of -1 (no selection) is skipped, and the clamp keeps the lookup inside the four
        // modes.
        SmartTempoBox.SelectionChanged += (_, _) => { if (!_syncing && SmartTempoBox.SelectedIndex >= 0) vm.Execute("preferences.setSmartTempoOnImport", new System.Text.Json.Nodes.JsonObject { ["mode"] = smartModes[Math.Clamp(SmartTempoBox.SelectedIndex, 0, 3)] }); };
        PreRollBox.ItemsSource = TransportSettings.PreRollChoices.Select(p => p == 0 ? "No pre-roll" : $"{p} beat" + (p == 1 ? "" : "s")).ToArray();
        RecordOffsetBox.Formatter = ms => Math.Round(ms).ToString("0") + " ms";
        ValidatePluginButton.Click += async (_, _) => await CheckSelectedPluginAsync();
        CheckFxRuntimeButton.Click += (_, _) => _ = CheckSelectedFxRuntimeAsync();
        // The proxy check is registered as a named UI operation on the view model, and the button
        // runs it through that operation rather than calling the check directly.
        var proxyOperation = vm.RegisterUiOperation("preferences.checkFxProxy", "Plug-ins", "Check Selected FX Proxy", null, () => _ = CheckSelectedFxRuntimeAsync(proxy: true));
        CheckFxProxyButton.Click += (_, _) => proxyOperation.Run();
        // The current selections are passed back in, so a refresh keeps them where the refreshed
        // device list allows.
        RefreshAudioButton.Click += (_, _) => FillDevices(ReadDevices(), SelectedDeviceId, SelectedRate, SelectedOutputs);
        InputConfigButton.Click += (_, _) => IoConfigWindow.ShowFor(this, vm, true);
        OutputConfigButton.Click += (_, _) => IoConfigWindow.ShowFor(this, vm, false);
        RefreshMidiButton.Click += (_, _) => FillMidiInputs();
        ApplyButton.Click += (_, _) => Apply();
        CloseButton.Click += (_, _) => Close();
        TestToneButton.IsCheckedChanged += (_, _) =>
        {
            // The tone follows the button state; leaving the page unchecks it and silences the tone.
            vm.Execute("audio.setTestTone", new System.Text.Json.Nodes.JsonObject { ["enabled"] = TestToneButton.IsChecked == true });
        };
        ValidationPluginBox.SelectionChanged += (_, _) => { if (!_syncing) SyncPluginValidation(); };
        vm.Plugins.Changed += OnPluginsChanged;
        vm.Session.Engine.PluginValidation.Changed += OnValidationChanged;
        vm.Session.Changed += OnSessionChanged;
        vm.PropertyChanged += OnViewModelChanged;
        // Removing the four handlers on close stops the view model and session from calling into a
        // window that no longer exists.
        Closed += (_, _) => { vm.Plugins.Changed -= OnPluginsChanged; vm.Session.Engine.PluginValidation.Changed -= OnValidationChanged; vm.Session.Changed -= OnSessionChanged; vm.PropertyChanged -= OnViewModelChanged; };
        ShowStatus();
        FillMidiInputs();
        SyncFolders();
        SyncPluginStatus();
        InitSearch();
    }

    void SelectPage()
    {
        // Only the page at the selected index stays visible. With no selection (-1), every page is
        // hidden.
        for (var i = 0; i < _pages.Length; i++) _pages[i].IsVisible = i == CategoriesBox.SelectedIndex;
        ApplyButton.IsVisible = CategoriesBox.SelectedIndex == 1;
        // Only the Audio page holds pending edits, so the Apply button and the warning about
        // discarding edits appear only there.
        SaveStatusText.Text = CategoriesBox.SelectedIndex == 1 ? "Apply Audio saves and restarts audio. Close discards pending audio edits." : "Application changes save immediately.";
        if (_vm is null) return;
        // The tone is an audio test; it plays only while its page is shown.
        if (CategoriesBox.SelectedIndex != 1) TestToneButton.IsChecked = false;
        // Values are resynced each time the page changes, so a page shows changes made elsewhere
        // while it was hidden.
        SyncPreferences();
        SyncFolders();
        SyncPluginStatus();
        if (CategoriesBox.SelectedIndex == 1) ShowStatus();
        // The `>= 0` check comes first because `_pages[-1]` would throw when nothing is selected.
        if (CategoriesBox.SelectedIndex >= 0 && _pages[CategoriesBox.SelectedIndex] == RemotePage) SyncRemote(true);
        if (CategoriesBox.SelectedIndex >= 0 && _pages[CategoriesBox.SelectedIndex] == MagicWandPage) SyncMagicWand();
    }

    void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A change to the interface scale changes the window's size limits. A change to the accent
        // color updates the swatches and the theme box. The listed layout properties trigger a
        // full resync of the shown preferences.
        if (e.PropertyName == "InterfaceScalePercent") UpdateWindowLimits();
        if (e.PropertyName == "AccentColor") { ShowAccent(); SyncThemeBox(); }
        if (e.PropertyName is "InterfaceScalePercent" or "ShowBrowser" or "ShowMasterZone" or "TransportAtBottom" or "ProjectTabsMode" or "SessionRecordLength" or "TrackControlOptions")
            SyncPreferences();
    }

    void UpdateWindowLimits()
    {
        // At 150%, for example, the minimum becomes 1080 × 630, but it never exceeds `MaxWidth` or
        // `MaxHeight`.
        var scale = _vm!.InterfaceScalePercent / 100d;
        // The minimum grows with the interface but the maximum keeps its 100%
        // value, so the window can be shrunk back down (the 25% step and its
        // minus key stay usable); it only ever clips temporarily while the scale
        // is raised past what the window is open at.
        MinWidth = Math.Min(MaxWidth, 720 * scale);
        MinHeight = Math.Min(MaxHeight, 420 * scale);
    }

    void OnSessionChanged(object? sender, EventArgs e)
    {
        // After the window has closed, a session change is ignored, so no controls are updated.
        if (_closed) return;
        SyncPreferences();
        SyncPluginValidation();
    }

    /// <summary>
    /// The refresh is posted to the UI thread, and `_closed` is checked again when it runs, because
    /// the window can close between posting and running.
    /// </summary>
    void OnPluginsChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() => { if (!_closed) SyncPluginStatus(); });
}
