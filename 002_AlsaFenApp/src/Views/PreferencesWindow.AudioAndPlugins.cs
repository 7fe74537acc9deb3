/*
 * Keeps the audio, plug-in and general preference controls of the preferences window in step with
 * the view model's settings, the session and the audio engine. Sync methods copy state into the
 * controls while the _syncing flag is raised, so change handlers that check it do not send the
 * values straight back as commands. User actions go out as named commands through the view model,
 * and each is followed by a re-sync of the affected controls. The audio device, sample-rate and
 * output lists are built in a fixed order, because the rate and output lists read the device
 * selection.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Plugins;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
namespace AlsaFen.App.Views;
public partial class PreferencesWindow : Window
{
    /// <summary>
    /// The event may arrive off the UI thread, so the refresh is posted, and _closed is checked
    /// when the post runs because the window can close in between.
    /// </summary>
    private void OnValidationChanged(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() => { if (!_closed) SyncPluginValidation(); });
    private void SyncPreferences()
    {
        // The finally block clears the flag even if a control throws, so handlers are never left
        // silenced.
        _syncing = true;
        try
        {
            var s = _vm.Settings;
            ThemeBox.SelectedIndex = ThemeIndex;
            // An unknown saved language gives IndexOf -1, which Math.Max turns into the first
            // entry.
            LanguageBox.SelectedIndex = Math.Max(0, Array.IndexOf(Localization.Languages, s.Language));
            // The note is shown while the saved language differs from the one Localization is
            // currently using.
            LanguageNote.IsVisible = s.Language != Localization.Language;
            DeviceStyleBox.SelectedIndex = _vm.BoldDevices ? 1 : 0;
            ShowAccent();
            InterfaceScaleBox.Value = _vm.InterfaceScalePercent;
            ScaleDownButton.IsEnabled = _vm.InterfaceScalePercent > ScaleSteps[0];
            ScaleUpButton.IsEnabled = _vm.InterfaceScalePercent < ScaleSteps[^1];
            CvScaleBox.Value = Math.Clamp(_vm.Settings.Audio.CvFullScale, .1f, 100f);
            ShowBrowserBox.IsChecked = _vm.ShowBrowser; ShowMasterBox.IsChecked = _vm.ShowMasterZone; TransportBottomBox.IsChecked = _vm.TransportAtBottom; ProjectTabsBox.IsChecked = _vm.ProjectTabsMode == "auto";
            StartScreenBox.IsChecked = s.ShowStartScreen;
            // Each checkbox's Tag must hold its track-control key as a string, or the cast throws.
            foreach (var check in TrackControlsPanel.Children.OfType<CheckBox>()) check.IsChecked = s.TrackControlVisible((string)check.Tag!);
            SelectedPluginsOnlyBox.IsChecked = s.ShowSelectedPluginsOnly;
            IsolateNewEffectsBox.IsChecked = s.IsolateNewEffects;
            IsolationSafeLatencyBox.IsChecked = s.IsolationSafeLatency;
            ThreadsBox.SelectedIndex = Math.Max(0, Array.IndexOf(ThreadChoices, s.Audio.Threads));
            // The order of this array must match the items in SmartTempoBox; an unknown value
            // selects "off".
            SmartTempoBox.SelectedIndex = Math.Max(0, Array.IndexOf(new[] { "off", "auto", "project", "audio" }, s.SmartTempoOnImport));
            AutoPreviewBox.IsChecked = s.AutoPreview; AutoNameTracksBox.IsChecked = s.AutoNameTracks;
            PreviewVolumeBox.Value = Math.Clamp(s.PreviewVolume, 0, 1) * 100;
            AutosaveSecondsBox.Value = s.Recovery.AutosaveSeconds; PluginStateSecondsBox.Value = s.Recovery.PluginStateSeconds;
            var t = _vm.Session.TransportSettings;
            MetronomeBox.IsChecked = t.Metronome; ClickVolumeBox.Value = t.MetronomeVolume * 100;
            // Unlike the boxes above, a value not in the choices gives -1 here and leaves the box
            // with no selection; the same holds for the two FindIndex lookups below.
            CountInBox.SelectedIndex = TransportSettings.CountInChoices.ToList().IndexOf(t.CountInBars);
            PreRollBox.SelectedIndex = TransportSettings.PreRollChoices.ToList().IndexOf(t.PreRollBars);
            RecordOffsetBox.Value = Math.Clamp(s.Audio.RecordOffsetMs, -200, 200);
            LaunchQuantizationBox.SelectedIndex = Array.FindIndex(Quantizations, q => q.Beats == _vm.Session.Project.LaunchQuantization);
            RecordLengthBox.SelectedIndex = Array.FindIndex(RecordLengths, q => q.Beats == _vm.SessionRecordLength);
            SyncAddedPreferences();
        }
        finally { _syncing = false; }
    }
    private void SetMetronome()
        { if (!_syncing) _vm.Execute("metronome.set", new JsonObject { ["enabled"] = MetronomeBox.IsChecked == true, ["volume"] = ClickVolumeBox.Value / 100.0 }); }
    public void AddPluginFolder(string folder)
    {
        // The path is made absolute with no trailing separator, so "plugins/" and "plugins" give
        // the same stored value; a missing folder throws before any command runs.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (!Directory.Exists(normalized)) throw new ArgumentException("Folder not found: " + folder);
        _vm.Commands.Execute("preferences.addPluginFolder", new JsonObject { ["folder"] = normalized });
        SavePluginFolders();
    }
    public void RemovePluginFolder(string folder)
    {
        // The folder is passed exactly as given, without the normalising done when adding.
        _vm.Execute("preferences.removePluginFolder", new JsonObject { ["folder"] = folder });
        SavePluginFolders();
    }
    private void SavePluginFolders()
    {
        // ExtraFolders gets an array copy of the settings list, and a new catalog needs a separate
        // rescan.
        _vm.Plugins.ExtraFolders = _vm.Settings.PluginFolders.ToArray();
        _vm.SaveSettings();
        SyncFolders();
        SaveStatusText.Text = "Folders saved. Rescan to refresh the plug-in catalog.";
    }
    private void SyncFolders()
    {
        // Each call hands the boxes a new array rather than the settings lists themselves.
        PluginFoldersBox.ItemsSource = _vm.Settings.PluginFolders.ToArray();
        SampleFoldersBox.ItemsSource = _vm.Settings.SamplePlaces.ToArray();
    }
    private void SyncPluginStatus()
    {
        var plugins = _vm.Plugins;
        RescanPluginsButton.IsEnabled = _vm.Browser.CanRescan;
        AddPluginFolderButton.IsEnabled = RemovePluginFolderButton.IsEnabled = !plugins.IsScanning;
        PluginStatusText.Text = plugins.IsScanning ? "Scanning…"
            : $"{plugins.Plugins.Count} plug-ins; {plugins.Failures.Count} scan errors.";
        PluginFailuresText.Text = plugins.Failures.Count == 0 ? "No scan errors."
            : string.Join("\n\n", plugins.Failures.Select(f => f.Path + "\n" + f.Error));
        // The selected plug-in is remembered by TypeId, because the list is rebuilt and re-sorted,
        // and an index would no longer point to the same entry.
        var previous = ValidationPluginBox.SelectedIndex >= 0 && ValidationPluginBox.SelectedIndex < _validationPlugins.Length
            ? _validationPlugins[ValidationPluginBox.SelectedIndex].TypeId : null;
        _validationPlugins = plugins.Plugins.OrderBy(p => p.Vendor).ThenBy(p => p.Name).ToArray();
        ValidationPluginBox.ItemsSource = _validationPlugins.Select(p => $"{p.Vendor} — {p.Name} ({p.Format})").ToArray();
        // If the remembered plug-in is gone, FindIndex gives -1 and the first entry is selected;
        // an empty list clears the selection.
        ValidationPluginBox.SelectedIndex = _validationPlugins.Length == 0 ? -1 : Math.Max(0, Array.FindIndex(_validationPlugins, p => p.TypeId == previous));
        SyncPluginValidation();
    }
    private void SyncPluginValidation()
    {
        var results = _vm.Session.Engine.PluginValidation.Results;
        PluginValidationResultsText.Text = results.Count == 0 ? "No load checks yet."
            : string.Join("\n\n", results.Select(r => $"{(r.Ok ? "OK" : "Blocked")} — {r.TypeId}\n{r.Scope}: {r.Stage}{(r.Error == null ? "" : " — " + r.Error)}"));
        // Validation needs no runtime check or plug-in check in progress, at least one plug-in,
        // and no scan running.
        ValidatePluginButton.IsEnabled = !_vm.Session.IsCheckingFxRuntime && !_checkingPlugin && _validationPlugins.Length != 0 && !_vm.Plugins.IsScanning;
        ClearPluginChecksButton.IsEnabled = !_checkingPlugin;
        RetryMissingPluginsButton.IsEnabled = !_checkingPlugin;
        var runtimeRunning = _vm.Session.IsCheckingFxRuntime;
        // Runtime and proxy checks apply only to a selected effect, so an instrument or an
        // out-of-range selection disables both buttons.
        CheckFxRuntimeButton.IsEnabled = !_checkingPlugin && !runtimeRunning && !_vm.Plugins.IsScanning && ValidationPluginBox.SelectedIndex is >= 0 and var selected && selected < _validationPlugins.Length && !_validationPlugins[selected].Instrument;
        CheckFxProxyButton.IsEnabled = CheckFxRuntimeButton.IsEnabled;
        StopFxRuntimeButton.IsEnabled = runtimeRunning;
        // The progress fraction is shown as a whole percent, so 0.42 appears as about 42%.
        FxRuntimeStatusText.Text = runtimeRunning ? $"Checking FX… {_vm.Session.FxRuntimeProgress:P0}" : "";
        FxRuntimeResultsText.Text = string.Join("\n\n", _vm.Session.FxRuntimeResults.Select(r => $"{(r.Ok ? "OK" : "Failed")} — {r.TypeId}\n{(r.Proxy ? "Native proxy" : "Direct worker")} — {r.Stage}: {r.Blocks} blocks, {r.SampleRate} Hz, latency {r.Latency} samples, underruns {r.Underruns}, dropped {r.Dropped}{(r.Error == null ? "" : " — " + r.Error)}"));
    }
    public async Task CheckSelectedFxRuntimeAsync(bool proxy = false)
    {
        // _ownsRuntimeCheck turns away a second call while this one is still awaiting its command.
        if (_ownsRuntimeCheck || _checkingPlugin || _vm.Session.IsCheckingFxRuntime || ValidationPluginBox.SelectedIndex < 0 || ValidationPluginBox.SelectedIndex >= _validationPlugins.Length) return;
        var info = _validationPlugins[ValidationPluginBox.SelectedIndex];
        if (info.Instrument) return;
        _ownsRuntimeCheck = true;
        try
        {
            await _vm.Commands.ExecuteAsync(proxy ? "plugin.checkFxProxy" : "plugin.checkRuntime", new JsonObject { ["typeId"] = info.TypeId });
        }
        catch (OperationCanceledException) { if (!_closed) SaveStatusText.Text = "FX runtime check cancelled."; }
        catch (CommandException ex) { if (!_closed) SaveStatusText.Text = ex.Message; }
        finally
        {
            _ownsRuntimeCheck = false;
            if (!_closed) SyncPluginValidation();
        }
    }
    private async Task PickFolderAsync(bool plugin)
    {
        try
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = plugin ? "Add plug-in folder" : "Add sample folder", AllowMultiple = true });
            // The picker is awaited, so the window may have closed before it returns.
            if (_closed) return;
            foreach (var f in folders)
            {
                var path = f.TryGetLocalPath();
                // Picked items that have no local file-system path are skipped.
                if (path == null) continue;
                if (plugin) AddPluginFolder(path);
                else _vm.Execute("preferences.addSampleFolder", new JsonObject { ["folder"] = path });
            }
            SyncFolders();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { SaveStatusText.Text = ex.Message; }
    }
    private IReadOnlyList<AudioDeviceInfo> ReadDevices()
    {
        try { return AudioEngine.ListOutputDevices(); }
        catch (EngineException ex) { StatusText.Text = ex.Message; return []; }
    }
    private string SelectedDeviceId
        => DeviceBox.SelectedIndex is > 0 and var i && i <= _devices.Count ? _devices[i - 1].Id
           : DeviceBox.SelectedIndex <= _devices.Count ? "" : _missingDevice ?? "";
    private AudioDeviceInfo? SelectedDevice
        => _devices.FirstOrDefault(d => d.Id == SelectedDeviceId) ?? (SelectedDeviceId.Length == 0 ? _devices.FirstOrDefault(d => d.IsDefault) : null);
    /// <summary>
    /// A selection out of range gives 0, which stands for the device's own rate; outputs work the
    /// same way, with 0 meaning stereo.
    /// </summary>
    private int SelectedRate => RateBox.SelectedIndex is >= 0 and var i && i < _rates.Count ? _rates[i] : 0;
    private int SelectedOutputs => OutputsBox.SelectedIndex is >= 0 and var i && i < _outputs.Count ? _outputs[i] : 0;
    private void FillDevices(IReadOnlyList<AudioDeviceInfo> devices, string keep, int rate, int outputs)
    {
        _syncing = true;
        try
        {
            _devices = devices;
            var names = new System.Collections.Generic.List<string> { "System Default" };
            names.AddRange(devices.Select(d => d.IsDefault ? d.Name + " (default)" : d.Name));
            var kept = devices.ToList().FindIndex(d => d.Id == keep);
            // A saved device that is not connected is kept as a final "Unavailable" entry, so the
            // choice stays visible instead of silently changing.
            _missingDevice = keep.Length > 0 && kept < 0 ? keep : null;
            if (_missingDevice != null) names.Add("Unavailable: " + keep);
            DeviceBox.ItemsSource = names;
            DeviceBox.SelectedIndex = keep.Length == 0 ? 0 : kept >= 0 ? kept + 1 : names.Count - 1;
            // These calls must come after _devices and DeviceBox.SelectedIndex are set, because
            // they read SelectedDevice.
            FillRates(rate);
            FillOutputs(outputs);
            ShowChannels();
        }
        finally { _syncing = false; }
    }
    private void FillRates(int? keep)
    {
        var device = SelectedDevice;
        // Without a device, a fixed list of common rates is offered.
        IReadOnlyList<int> reported = device?.SampleRates ?? [44100, 48000, 96000];
        int[] choices = [0, ..reported];
        _rates = [.. choices];
        // A saved rate the device does not report is appended: rates 44100 and 48000 with keep
        // 88200 give [0, 44100, 48000, 88200], and index 3 is selected.
        if (keep is > 0 && !_rates.Contains(keep.Value)) _rates.Add(keep.Value);
        RateBox.ItemsSource = _rates.Select(r => r == 0 ? $"Device setting ({(device?.CurrentSampleRate / 1000.0 ?? 0):0.#} kHz)" : $"{r} Hz").ToArray();
        RateBox.SelectedIndex = Math.Max(0, _rates.IndexOf(keep ?? 0));
    }
    public static List<int> OutputChoices(int deviceOutputs)
    {
        List<int> choices = [0];
        // Powers of two from 4 upward, below both the device count and 64, then the capped count
        // itself. For 10 outputs this gives [0, 4, 8, 10], for 8 outputs [0, 4, 8], for 3 outputs
        // [0, 3], and for 2 outputs just [0].
        for (int i = 4; i < Math.Min(deviceOutputs, 64); i *= 2) choices.Add(i);
        if (deviceOutputs > 2) choices.Add(Math.Min(deviceOutputs, 64));
        return choices;
    }
    private void FillOutputs(int? keep)
    {
        _outputs = OutputChoices(SelectedDevice?.OutputChannels ?? 2);
        // Only when the device is missing is the saved count appended, so it stays selectable.
        if (SelectedDevice == null && keep is > 0 && !_outputs.Contains(keep.Value)) _outputs.Add(keep.Value);
        OutputsBox.ItemsSource = _outputs.Select(n => n == 0 ? "Stereo (1–2)" : $"1–{n} (CV on 3–{n})").ToArray();
        // This picks the largest choice not above the saved count, so with [0, 4, 8, 10] and keep
        // 6 it selects 4.
        OutputsBox.SelectedIndex = Math.Max(0, keep is int k ? _outputs.FindLastIndex(n => n <= k) : 0);
    }
    private void ShowChannels()
    {
        var device = SelectedDevice;
        AudioChannelsText.Text = device == null ? "Device unavailable. Reconnect it or select another device."
            : $"Available channels: {device.InputChannels} inputs, {device.OutputChannels} outputs.";
        // Inputs are disabled for a missing device too, but the box is unchecked only for a device
        // that has zero inputs.
        InputBox.IsEnabled = device is { InputChannels: > 0 };
        if (device is { InputChannels: 0 }) InputBox.IsChecked = false;
    }
    private void Apply()
    {
        if (SelectedDevice == null)
        {
            StatusText.Text = "Audio device unavailable. Choose an available device before applying.";
            return;
        }
        // The test tone is switched off before the device changes.
        TestToneButton.IsChecked = false;
        // Inputs are either all of the device's input channels or none, and a missing buffer
        // selection uses the first buffer size.
        _vm.Execute("preferences.applyAudio", new JsonObject { ["deviceId"] = SelectedDeviceId, ["sampleRate"] = SelectedRate, ["bufferSize"] = BufferSizes[Math.Max(0, BufferBox.SelectedIndex)], ["inputs"] = InputBox.IsChecked == true ? SelectedDevice.InputChannels : 0, ["outputs"] = SelectedOutputs, ["cvFullScale"] = CvScaleBox.Value });
        ShowStatus();
        FillMidiInputs();
    }
    private void ShowStatus()
    {
        var s = _vm.Session.Engine.GetAudioStatus();
        // Sample counts become milliseconds as samples × 1000 ÷ rate, so a buffer of 256 at 48000
        // Hz shows as 5.3 ms.
        StatusText.Text = s.Running ? $"Running: {s.DeviceName}, {s.SampleRate} Hz, buffer {s.BufferSize} samples ({s.BufferSize * 1000.0 / s.SampleRate:0.0} ms). {s.OutputChannels} outputs, {s.InputChannels} inputs; reported round-trip latency {s.Latency * 1000.0 / s.SampleRate:0.0} ms."
            : string.IsNullOrEmpty(_vm.InfoText) ? "Audio is off." : _vm.InfoText;
    }
}
