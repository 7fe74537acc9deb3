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
    string[] _pluginFormats = [];
    IReadOnlyList<AudioDeviceInfo> _devices = [];
    List<int> _rates = [];
    List<int> _outputs = [];
    Control[] _pages = [];
    PluginInfo[] _validationPlugins = [];
    IReadOnlyList<RemoteAddress> _remoteAddresses = [];
    string _remoteDevicesSignature = "";
    readonly Dictionary<Control, bool> _searchHidden = [];

    public PreferencesWindow(MainViewModel vm, IReadOnlyList<AudioDeviceInfo> devices)
    {
        InitializeComponent();
        _vm = vm;
        // This order must match the CategoriesBox labels one for one. SelectPage shows _pages[i]
        // for list index i, and it treats index 1 as Audio.
        _pages = [InterfacePage, AudioPage, MidiPage, PluginsPage, FilesPage, RecordingPage, ControlPage, RemotePage, MagicWandPage, AboutPage];
        CategoriesBox.ItemsSource = new[] { "Interface", "Audio", "MIDI", "Plug-ins", "Files & Recovery", "Recording & Launch", "Control", "Remote", "Magic Wand", "About" };
        CategoriesBox.ItemTemplate = new FuncDataTemplate<string>((text, _) => new TextBlock { Text = text });
        CategoriesBox.SelectedIndex = 0;
        CategoriesBox.SelectionChanged += (_, _) => SelectPage();
        VersionText.Text = "GAS Music Studio " + ReleaseInfo.DisplayVersion;
        CopyrightText.Text = ReleaseInfo.Copyright;

        // Without a view model only the page list and the version text are set up. SelectPage also
        // stops early when _vm is null.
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
                Content = option.Label,
                Tag = option.Id,
                Width = 170,
                IsChecked = vm.Settings.TrackControlVisible(option.Id),
            };
            box.IsCheckedChanged += (_, _) => vm.Settings.SetTrackControlVisible(option.Id, box.IsChecked is true);
            TrackControlsPanel.Children.Add(box);
        }
        CountInBox.ItemsSource = TransportSettings.CountInChoices.Select(FormatBars).ToArray();
        LaunchQuantizationBox.ItemsSource = Quantizations.Select(item => item.Label).ToArray();
        RecordLengthBox.ItemsSource = RecordLengths.Select(item => item.Label).ToArray();
        AudioBackendText.Text = OperatingSystem.IsMacOS() ? "CoreAudio" : OperatingSystem.IsWindows() ? "WASAPI" : "System backend";
        StandardPluginFoldersText.Text = string.Join('\n', PluginCatalog.DefaultFolders()) + (OperatingSystem.IsMacOS() ? "\nAudio Units: system registry" : "");
        StoragePathsText.Text = $"Settings: {vm.SettingsStore.FilePath}\nRecovery: {vm.Session.Autosave.RecoveryRoot}\nClip library: {DawSession.ClipLibraryFolder}";
        // Invariant culture keeps the percent text the same in every locale.
        InterfaceScaleBox.Formatter = value => value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        CvScaleBox.Formatter = value => value.ToString("0.#") + " V";
        PreviewVolumeBox.Formatter = value => $"{Math.Round(value)}%";
        AutosaveSecondsBox.Formatter = value => $"{Math.Round(value)} s";
        PluginStateSecondsBox.Formatter = value => $"{Math.Round(value)} s";
        ClickVolumeBox.Formatter = value => $"{Math.Round(value)}%";
        SyncPreferences();
        // When the caller passes no device list, the devices are read here. The saved device, rate
        // and channels are selected where they still exist.
        FillDevices(devices ?? ReadDevices(), vm.Settings.Audio.DeviceId, vm.Settings.Audio.SampleRate, vm.Settings.Audio.OutputChannels);
        BufferBox.ItemsSource = BufferSizes.Select(b => $"{b} samples").ToArray();
        // Array.IndexOf returns -1 when the size is missing, which selects the fallback below.
        var bufferIndex = Array.IndexOf(BufferSizes, vm.Settings.Audio.BufferSize);
        // If the stored buffer size is not one of BufferSizes, index 3 is selected instead of
        // leaving the box empty.
        BufferBox.SelectedIndex = bufferIndex >= 0 ? bufferIndex : 3;
        InputBox.IsChecked = vm.Settings.Audio.InputChannels > 0;
        // Stored values outside the ranges the boxes accept are clamped when the page is filled.
        CvScaleBox.Value = Math.Clamp(vm.Settings.Audio.CvFullScale, 0.1f, 100f);
        CvCompensateBox.IsChecked = vm.Settings.Audio.CvCompensate;
        CvOffsetBox.Value = Math.Clamp(vm.Settings.Audio.CvOffsetMs, -100f, 100f);
        DeviceBox.SelectionChanged += (_, _) => RefreshRatesAndInputs();
        // The scale slider previews live while dragging; the application waits for
        // the drop, like every other slider (plug-in space, metronome volume).
        InterfaceScaleBox.DragStarted += (_, _) => SetPreview(null);
        // Dropping the thumb applies the final value. DragStarted clears the preview first.
        InterfaceScaleBox.DragCompleted += (_, _) => SetPreview(InterfaceScaleBox.Value);
        // Only changes made while the slider has focus count as user edits. Values set in code by
        // SyncPreferences do not feed back into the preview.
        InterfaceScaleBox.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty && InterfaceScaleBox.IsFocused) SetPreview(InterfaceScaleBox.Value); };
        // While typing in the box, the value reaches the window once the user
        // pauses, like every other value box; clearing the box keeps the last size.
        InterfaceScaleBox.ValueChanging += (_, e) => { if (e.Value >= 70) SetPreview(e.Value); };
        ScaleDownButton.Click += (_, _) => ScaleStep(-25);
        ScaleUpButton.Click += (_, _) => ScaleStep(25);
        ResetInterfaceScale.Click += (_, _) => vm.InterfaceScalePercent = 100d;
        // A zero or cleared box is ignored, so the stored full scale keeps its last value.
        // Anything else is clamped to 0.1–100 V.
        CvScaleBox.ValueChanging += (_, e) => { if (e.Value > 0) vm.Settings.Audio.CvFullScale = (float)Math.Clamp(e.Value, 0.1, 100); };
        CvOffsetBox.Formatter = value => $"{value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ms";
        Hint.SetText(CvCompensateBox, "Delay the CV outputs by the plug-in delay compensation so they line up with the tracks' audio.");
        Hint.SetText(CvOffsetBox, "Move the CV outputs later (+) or earlier (−) by up to 100 ms, for a slow external path.");
        CvCompensateBox.IsCheckedChanged += (_, _) => vm.Settings.Audio.CvCompensate = CvCompensateBox.IsChecked is true;
        ThreadsBox.ItemsSource = ThreadChoices.Select(c => c == 0 ? "Automatic" : $"{c} thread" + (c == 1 ? "" : "s")).ToArray();
        Hint.SetText(ThreadsBox, "Threads that process the tracks of each audio buffer. Tracks that do not depend on each other run in parallel; the sound is identical for any setting. Automatic leaves one core for the rest of the system. Applies at once; audio restarts.");
        // The index is clamped so a cleared selection (-1) maps to the first choice, Automatic,
        // rather than throwing.
        ThreadsBox.SelectionChanged += (_, _) => vm.SetAudioThreads(ThreadChoices[Math.Clamp(ThreadsBox.SelectedIndex, 0, ThreadChoices.Length - 1)]);
        CvPresetBox.ItemsSource = CvInterfacePresets.All.Select(p => p.Label).ToList();
        CvPresetBox.SelectedIndex = 0;
        Hint.SetText(CvPresetButton, "Name the channels of this audio device as the chosen DC-coupled interface (CV outputs as mono channels, audio pairs as stereo) and set CV full scale.");
        CvPresetButton.Click += (_, _) =>
        {
            // The index is clamped because the selection can be -1. SyncPreferences afterwards
            // shows the channel count and full scale the preset wrote.
            var index = Math.Clamp(CvPresetBox.SelectedIndex, 0, CvInterfacePresets.All.Length - 1);
            vm.ApplyCvPreset(CvInterfacePresets.All[index]);
            SyncPreferences();
            vm.SetStatus($"CV interface preset \"{CvInterfacePresets.All[index].Label}\" applied to the {vm.Settings.Audio.OutputChannels} output channels.", Localization.Text("Engine"));
        };
        // Unlike the scale box, every value is taken here, clamped to ±100 ms.
        CvOffsetBox.ValueChanging += (_, e) => { vm.Settings.Audio.CvOffsetMs = (float)Math.Clamp(e.Value, -100, 100); };
        ThemeBox.SelectionChanged += (_, _) => { if (ThemeBox.SelectedIndex >= 0) vm.Theme = NdThemes.Definitions[ThemeBox.SelectedIndex].Theme; };
        LanguageBox.SelectionChanged += (_, _) => { if (LanguageBox.SelectedIndex >= 0) vm.Language = AvailableLanguages[LanguageBox.SelectedIndex]; };
        DeviceStyleBox.SelectionChanged += (_, _) => vm.DeviceLook = DeviceStyleBox.SelectedIndex == 1 ? "Bold" : "Live";
        foreach (var preset in NdAccent.Presets)
        {
            var (name, hex) = preset;
            var dot = new Button { Width = 20, Height = 20, MinWidth = 20, Padding = new(0), CornerRadius = new(10), Classes = { "swatch" }, Name = "Accent" + name,
                Background = new SolidColorBrush(Color.Parse(hex)), Tag = hex, BorderBrush = Brushes.White, BorderThickness = new(0) };
            ToolTip.SetTip(dot, name);
            Hint.SetText(dot, "Accent color: " + name + ".");
            dot.Click += (_, _) => vm.AccentColor = hex;
            AccentSwatches.Children.Add(dot);
        }
        // Invalid text is replaced by the current accent color, so the box never keeps a value
        // that was not applied.
        AccentHexBox.LostFocus += (_, _) => { if (NdAccent.IsValidHex(AccentHexBox.Text ?? "")) vm.AccentColor = AccentHexBox.Text!;
            else AccentHexBox.Text = vm.AccentColor; };
        AccentDefaultButton.Click += (_, _) => vm.AccentColor = NdAccent.FactoryDefault;
        // Enter applies the same rule as leaving the box.
        AccentHexBox.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { if (NdAccent.IsValidHex(AccentHexBox.Text ?? "")) vm.AccentColor = AccentHexBox.Text!; else AccentHexBox.Text = vm.AccentColor; } };
        ShowBrowserBox.IsCheckedChanged += (_, _) => vm.ShowBrowser = ShowBrowserBox.IsChecked is true;
        StartScreenBox.IsCheckedChanged += (_, _) => vm.StartScreenEnabled = StartScreenBox.IsChecked is true;
        ShowMasterBox.IsCheckedChanged += (_, _) => vm.ShowMasterZone = ShowMasterBox.IsChecked is true;
        TransportBottomBox.IsCheckedChanged += (_, _) => vm.TransportAtBottom = TransportBottomBox.IsChecked is true;
        ProjectTabsBox.IsCheckedChanged += (_, _) => vm.ProjectTabsMode = ProjectTabsBox.IsChecked is true ? ProjectTabsMode.Auto : ProjectTabsMode.Off;
        IsolationSafeLatencyBox.IsCheckedChanged += (_, _) => vm.SessionIsolationSafeLatency = IsolationSafeLatencyBox.IsChecked is true;
        IsolateNewEffectsBox.IsCheckedChanged += (_, _) => vm.SessionIsolateNewEffects = IsolateNewEffectsBox.IsChecked is true;
        SelectedPluginsOnlyBox.IsCheckedChanged += (_, _) => vm.Settings.ShowOnlySelectedEffectPlugins = SelectedPluginsOnlyBox.IsChecked is true;
        ChoosePluginsButton.Click += (_, _) => vm.ChooseKeptPluginsCommand.Execute(null);
        ExternalControlButton.Click += (_, _) => ToggleExternalControl((Button)ExternalControlButton);
        InitRemote(vm);
        KeyCommandsButton.Click += (_, _) => OpenKeyCommands();
        ControlKeysButton.Click += (_, _) => OpenControlKeys();
        AboutButton.Click += (_, _) => OpenAbout();
        LicenseButton.Click += (_, _) => OpenLicense();
        LicenseText.Text = vm.LicenseStatusText;
        LicenseDeviceText.Text = "Computer ID " + vm.License.DeviceId + " · sign-in kept in " + (vm.License.TokenStorage == "File" ? "the license file (this user only)" : vm.License.TokenStorage);
        // The handler is kept in a local so that Closed can remove the same delegate. It refreshes
        // the licence text and the isolation default together.
        System.ComponentModel.PropertyChangedEventHandler licenseChanged = (_, e) => { if (e.PropertyName == nsl(187, 15, 253, 246, 173, 128, -183)) { LicenseText.Text = vm.LicenseStatusText; SyncIsolationDefault(); } };
        vm.PropertyChanged += licenseChanged;
        Closed += (_, _) => vm.PropertyChanged -= licenseChanged;
        AutoPreviewBox.IsCheckedChanged += (_, _) => vm.Settings.AutoPreviewAudio = AutoPreviewBox.IsChecked is true;
        AutoNameTracksBox.IsCheckedChanged += (_, _) => vm.Settings.AutoNameImportedTracks = AutoNameTracksBox.IsChecked is true;
        // These keys are in the same order as the SmartTempoBox labels. The index is clamped to
        // 0–3, so -1 (no selection) maps to "off".
        string[] smartModes = ["off", "auto", "project", "audio"];
        SmartTempoBox.ItemsSource = new[] { "Off", "Auto (empty project follows, then audio follows)", "Adapt project tempo", "Adapt audio to project" };
        SmartTempoBox.SelectionChanged += (_, _) => vm.Settings.SmartTempo = smartModes[Math.Clamp(SmartTempoBox.SelectedIndex, 0, 3)];
        // The focus check keeps SyncPreferences from triggering a preview sound when it sets the
        // value.
        PreviewVolumeBox.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty && PreviewVolumeBox.IsFocused) SetPreview(PreviewVolumeBox.Value / 100d); };
        // The box shows 0–100%, but the setting is stored as a 0–1 fraction.
        PreviewVolumeBox.ValueChanging += (_, e) => { SetPreview(e.Value / 100d); vm.Settings.PreviewVolume = (float)(e.Value / 100d); };
        AutosaveSecondsBox.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty && AutosaveSecondsBox.IsFocused) vm.Session.Autosave.Interval = TimeSpan.FromSeconds(AutosaveSecondsBox.Value); };
        // A zero interval disables the plug-in state interval box, since that setting then has no
        // effect.
        AutosaveSecondsBox.ValueChanging += (_, e) => { vm.Session.Autosave.Interval = TimeSpan.FromSeconds(e.Value); PluginStateSecondsBox.IsEnabled = e.Value > 0; };
        PluginStateSecondsBox.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty && PluginStateSecondsBox.IsFocused) vm.Session.Autosave.PluginStateInterval = TimeSpan.FromSeconds(PluginStateSecondsBox.Value); };
        PluginStateSecondsBox.ValueChanging += (_, e) => vm.Session.Autosave.PluginStateInterval = TimeSpan.FromSeconds(e.Value);
        MetronomeBox.IsCheckedChanged += (_, _) => vm.Settings.Metronome = MetronomeBox.IsChecked is true;
        ClickVolumeBox.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty && ClickVolumeBox.IsFocused) SetClickPreview(ClickVolumeBox.Value / 100d); };
        ClickVolumeBox.ValueChanging += (_, e) => { SetClickPreview(e.Value / 100d); vm.Settings.ClickVolume = (float)(e.Value / 100d); };
        PreRollBox.ItemsSource = TransportSettings.PreRollChoices.Select(p => p == 0 ? "No pre-roll" : $"{p} beat" + (p == 1 ? "" : "s")).ToArray();
        // The clamp keeps -1 or a stale index inside PreRollChoices. The same pattern is used for
        // the other choice boxes below.
        PreRollBox.SelectionChanged += (_, _) => vm.Transport.PreRollBars = TransportSettings.PreRollChoices[Math.Clamp(PreRollBox.SelectedIndex, 0, TransportSettings.PreRollChoices.Length - 1)];
        RecordOffsetBox.Formatter = ms => Math.Round(ms).ToString("0") + " ms";
        RecordOffsetBox.ValueChanging += (_, e) => vm.Transport.RecordOffsetMs = (float)Math.Clamp(e.Value, -2000, 2000);
        CountInBox.SelectionChanged += (_, _) => vm.Transport.CountInBars = TransportSettings.CountInChoices[Math.Clamp(CountInBox.SelectedIndex, 0, TransportSettings.CountInChoices.Length - 1)];
        LaunchQuantizationBox.SelectionChanged += (_, _) =>
        {
            var index = Math.Clamp(LaunchQuantizationBox.SelectedIndex, 0, Quantizations.Length - 1);
            vm.Lane.Value = Quantizations[index].Lane;
            // Setting lane.value alone would not persist it, so the preference is saved
            // explicitly.
            vm.SetPreference("lane.value", vm.Lane.Value);
        };
        RecordLengthBox.SelectionChanged += (_, _) => vm.Transport.SessionLength = RecordLengths[Math.Clamp(RecordLengthBox.SelectedIndex, 0, RecordLengths.Length - 1)].Value;
        AddPluginFolderButton.Click += async (_, _) => { if (await StorageProvider.OpenFolderPickerAsync(new()) is [{ } folder]) { vm.AddPluginFolder(folder.Path.LocalPath); SyncFolders(); } };
        AddSampleFolderButton.Click += async (_, _) => { if (await StorageProvider.OpenFolderPickerAsync(new()) is [{ } folder]) { vm.Settings.AddSampleFolder(folder.Path.LocalPath); SyncFolders(); } };
        RemovePluginFolderButton.Click += (_, _) => { if (PluginFoldersBox.SelectedItem is string path) { vm.Settings.RemovePluginFolder(path); SyncFolders(); } };
        RemoveSampleFolderButton.Click += (_, _) => { if (SampleFoldersBox.SelectedItem is string path) { vm.Settings.RemoveSampleFolder(path); SyncFolders(); } };
        RescanPluginsButton.Click += (_, _) => _ = vm.Plugins.RescanAllAsync();
        // The spread copies the list, so refilling _validationPlugins later does not change a
        // validation that has already started.
        ValidatePluginButton.Click += (_, _) => vm.Session.Engine.PluginValidation.Validate([.. _validationPlugins]);
        CheckFxRuntimeButton.Click += (_, _) => _ = CheckFxRuntimeAsync();
        // Registering the check as a UI operation lets it run from other places as well as from
        // this button.
        var proxyOperation = vm.RegisterUiOperation("preferences.checkFxProxy", "Plug-ins", "Check Selected FX Proxy", null, () => _ = CheckSelectedFxProxyAsync());
        CheckFxProxyButton.Click += (_, _) => proxyOperation.Run();
        StopFxRuntimeButton.Click += (_, _) => vm.Session.Engine.StopFxRuntime();
        ClearPluginChecksButton.Click += (_, _) => vm.Plugins.ClearCrashRecords();
        RetryMissingPluginsButton.Click += (_, _) => vm.RetryMissingPlugins();
        RefreshAudioButton.Click += (_, _) => FillDevices(ReadDevices());
        InputConfigButton.Click += (_, _) => OpenInputChannels();
        OutputConfigButton.Click += (_, _) => OpenOutputConfigurations();
        RefreshMidiButton.Click += (_, _) => FillMidiInputs();
        // Only here do the pending device, rate, channels, buffer and inputs reach the engine.
        // Everything else on the Audio page is written at once.
        ApplyButton.Click += (_, _) => { vm.RestartAudio(AudioDeviceId, SelectedRate, OutputChannels, SelectedBufferSize, SelectedInputChannels); ShowStatus(); };
        CloseButton.Click += (_, _) => Close();
        TestToneButton.IsCheckedChanged += (_, _) =>
        {
            // Checked or unchecked (paging away), the engine runs exactly what
            // the page currently selects; leaving the page silences the tone.
            if (TestToneButton.IsChecked is true)
                vm.Session.Engine.SetTestTone(_CoreState.PreferenceTestTone(AudioDeviceId, SelectedRate, OutputChannels));
            else vm.Session.Engine.SetTestTone(false);
        };
        ValidationPluginBox.SelectionChanged += (_, _) =>
        {
            // The bounds check covers -1 (no selection) and a list refilled after the selection
            // was made.
            if (ValidationPluginBox.SelectedIndex >= 0 && ValidationPluginBox.SelectedIndex < _validationPlugins.Length)
            {
                var plugin = _validationPlugins[ValidationPluginBox.SelectedIndex];
                var record = vm.Session.Engine.PluginValidation.Record(plugin);
                var badge = record is null ? "UNCHECKED" : record.IsBlocked ? "BLOCKED" : "ALLOWED";
                ValidationResultText.Text = record is null
                    ? plugin.Format + " · " + badge + " · run the check to prepare this plug‑in."
                    : plugin.Format + " · " + badge + " · " + record.Name + " · " + record.ManufacturerName + " · " + record.Version;
            }
        };
        vm.Plugins.Changed += OnPluginsChanged;
        vm.Session.Engine.PluginValidation.Changed += OnValidationChanged;
        vm.Session.Changed += OnSessionChanged;
        vm.PropertyChanged += OnViewModelChanged;
        // Every subscription made above is removed on close. Otherwise the view model and the
        // engine would keep calling into this closed window and hold it alive.
        Closed += (_, _) => { vm.Plugins.Changed -= OnPluginsChanged; vm.Session.Engine.PluginValidation.Changed -= OnValidationChanged; vm.Session.Changed -= OnSessionChanged; vm.PropertyChanged -= OnViewModelChanged; };
        ShowStatus();
        FillMidiInputs();
        SyncFolders();
        SyncPluginStatus();
        InitSearch();
        // The crash guard is confirmed only after the window has actually opened.
        Opened += (_, _) => StartupCrashGuard.Confirm(vm.Session.Engine, vm.Session.SettingsStore, vm.Settings);
    }

    void SelectPage()
    {
        for (var i = 0; i < _pages.Length; i++) _pages[i].IsVisible = i == CategoriesBox.SelectedIndex;
        // Index 1 is the Audio page. The order of _pages must match the labels in CategoriesBox,
        // or these checks hit the wrong page.
        ApplyButton.IsVisible = CategoriesBox.SelectedIndex == 1;
        SaveStatusText.Text = CategoriesBox.SelectedIndex == 1 ? "Apply Audio saves and restarts audio. Close discards pending audio edits." : "Application changes save immediately.";
        if (_vm is null) return;
        // The tone is an audio test; it plays only while its page is shown.
        if (CategoriesBox.SelectedIndex != 1) TestToneButton.IsChecked = false;
        SyncPreferences();
        SyncFolders();
        SyncPluginStatus();
        if (CategoriesBox.SelectedIndex == 1) ShowStatus();
        // The Remote and Magic Wand pages refresh only when shown, not on every page change.
        if (CategoriesBox.SelectedIndex >= 0 && _pages[CategoriesBox.SelectedIndex] == RemotePage) SyncRemote(true);
        if (CategoriesBox.SelectedIndex >= 0 && _pages[CategoriesBox.SelectedIndex] == MagicWandPage) SyncMagicWand();
    }

    void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A scale change moves the window limits and also resyncs the page controls.
        if (e.PropertyName == "InterfaceScalePercent") UpdateWindowLimits();
        if (e.PropertyName == "AccentColor") { ShowAccent(); SyncThemeBox(); }
        if (e.PropertyName is "InterfaceScalePercent" or "ShowBrowser" or "ShowMasterZone" or "TransportAtBottom" or "ProjectTabsMode" or "SessionRecordLength" or "TrackControlOptions")
            SyncPreferences();
    }

    void UpdateWindowLimits()
    {
        // Example: at 150% the minimum becomes 1080 × 630, each capped by the maximum. The maximum
        // is left untouched here.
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
        // Session changes can still arrive after the window has closed, so they are ignored then.
        if (_closed) return;
        SyncPreferences();
        SyncPluginValidation();
    }

    /// <summary>
    /// The work is posted to the UI thread, so Changed may be raised from any thread. _closed is
    /// checked when the posted work runs, because the window may have closed in the meantime.
    /// </summary>
    void OnPluginsChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() => { if (!_closed) SyncPluginStatus(); });
}
