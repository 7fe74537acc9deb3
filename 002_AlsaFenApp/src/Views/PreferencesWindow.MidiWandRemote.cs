/*
 * Builds and refreshes the MIDI, theme, accent, Magic Wand AI and remote-control parts of the
 * preferences window. Controls never edit settings directly: each change goes through _vm.Execute
 * or ExecuteAsync as a named command with JSON arguments, and Sync methods then read the resulting
 * state back into the controls. While code writes into controls it raises _syncing, so their
 * change handlers do not send those values back as commands. Subscriptions to long-lived sources
 * (the static WandAiModels.Changed event, External.PropertyChanged, the remote timer) are removed
 * on Closed, and _closed stops callbacks that arrive after the window has closed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.Themes;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Generators.WandAi;
using AlsaFen.Core.External;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public partial class PreferencesWindow
{
    // --- MIDI page ---
    void FillMidiInputs()
    {
        // The outputs list is rebuilt from scratch on each call. An EngineException shows its
        // message in this panel, and the inputs are still listed afterwards.
        MidiOutputsPanel.Children.Clear();
        try
        {
            var outs = _vm.Session.Engine.ListMidiOutputs();
            // With an empty list the note is added and the loop below adds nothing.
            if (outs.Count == 0)
            {
                MidiOutputsPanel.Children.Add(new TextBlock { Text = "No MIDI output devices found.", Classes = { "settingsNote" } });
            }
            foreach (var o in outs)
            {
                // Each output row holds the alias and channel-names editor plus the port id in a
                // read-only box.
                MidiOutputsPanel.Children.Add(new SettingRow
                {
                    Label = o.Midi2 ? o.Name + " · MIDI2 / SysEx8" : o.Name,
                    Keywords = "midi output port alias channel names sysex",
                    Content = new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            PortNames(o.Id, o.Name),
                            new TextBox { Text = o.Id, IsReadOnly = true },
                        },
                    }
                });
            }
        }
        catch (EngineException ex)
        {
            MidiOutputsPanel.Children.Add(new TextBlock { Text = ex.Message, Classes = { "settingsNote" } });
        }

        // Unlike the outputs, an input listing error or an empty list returns early; nothing
        // follows in the method, so nothing else is skipped.
        MidiInputsPanel.Children.Clear();
        IReadOnlyList<MidiInputInfo> inputs;
        try { inputs = _vm.Session.Engine.ListMidiInputs(); }
        catch (EngineException ex) { MidiInputsPanel.Children.Add(new TextBlock { Text = ex.Message, Classes = { "settingsNote" } }); return; }
        if (inputs.Count == 0)
        {
            MidiInputsPanel.Children.Add(new TextBlock { Text = "No MIDI input devices found.", Classes = { "settingsNote" } });
            return;
        }
        foreach (var input in inputs)
        {
            var enabled = new CheckBox { IsChecked = input.Enabled, Margin = new Thickness(0, 0, 8, 0) };
            Hint.SetText(enabled, "Use this input for playing, recording and MIDI Learn.");
            // The handler captures this row's input and checkbox, so each toggle sends that port's
            // new state immediately.
            enabled.IsCheckedChanged += (_, _) => _vm.Execute("preferences.setMidiInput", new JsonObject
            {
                ["id"] = input.Id, ["enabled"] = enabled.IsChecked == true,
            });
            MidiInputsPanel.Children.Add(new SettingRow
            {
                Label = input.Midi2 ? input.Name + " · MIDI2" : input.Name,
                Keywords = "midi input port enable alias channel names",
                Content = new DockPanel
                {
                    Children =
                    {
                        enabled,
                        PortNames(input.Id, input.Name),
                    },
                },
            });
        }
    }

    /// <summary>
    /// Shared by input and output rows. The alias starts from _vm.MidiNames keyed by port id, and
    /// is empty when no names are stored for the port.
    /// </summary>
    Control PortNames(string portId, string deviceName)
    {
        var alias = new TextBox
        {
            Text = _vm.MidiNames.GetValueOrDefault(portId)?.Alias ?? "",
            PlaceholderText = "Alias",
            Width = 150, MaxLength = 40, Name = "MidiAlias",
        };
        Hint.SetText(alias, $"A short name for {deviceName} in the track MIDI menus.");
        // The alias is sent only when the box loses focus, not on each keystroke; null text is
        // sent as an empty string.
        alias.LostFocus += (_, _) => _vm.Execute("io.setMidiNames", new JsonObject
        {
            ["portId"] = portId, ["alias"] = alias.Text ?? "" });
        var channels = new Button { Content = "Channel names…" };
        Hint.SetText(channels, "Name the 16 channels of this port.");
        // The label passed to the dialog is computed at click time, so an alias saved since the
        // page was built is used.
        channels.Click += (_, _) => MidiChannelNamesWindow.ShowFor(this, _vm, portId, IoNames.PortLabel(_vm.MidiNames, portId, deviceName));
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                alias,
                channels,
            },
        };
    }

    // --- theme ---
    int ThemeIndex => Math.Max(0, Array.IndexOf(NdThemes.Names, _vm.Settings.Theme));

    /// <summary>
    /// Raises _syncing so the theme box's selection handler sends no command, and restores the
    /// previous value instead of clearing it, so this can run inside another sync.
    /// </summary>
    void SyncThemeBox()
    {
        var saved = _syncing; _syncing = true;
        try { ThemeBox.SelectedIndex = ThemeIndex; }
        finally { _syncing = saved; }
    }

    // --- accent ---
    void SetAccent(string? hex)
    {
        // No command is sent when the text does not parse or its normalized form already equals
        // the current accent; ShowAccent then puts the current value back in the box. The
        // comparison only runs after parsing succeeded.
        if (!NdAccent.TryParse(hex?.Trim(), out _) || NdAccent.Normalize(hex!.Trim()) == _vm.AccentColor)
        {
            ShowAccent(); // invalid field text reverts; the preset already matches
            return;
        }
        // The trimmed text is sent, not its normalized form.
        _vm.Execute("preferences.setAccentColor", new JsonObject { ["color"] = hex.Trim() });
        ShowAccent();
    }

    /// <summary>
    /// The swatch whose Tag equals the accent, ignoring case, gets a 2-pixel border and all others
    /// none.
    /// </summary>
    void ShowAccent()
    {
        var accent = _vm.AccentColor;
        AccentHexBox.Text = accent;
        foreach (var swatch in AccentSwatches.Children.OfType<Button>())
        {
            swatch.BorderThickness =
                new Thickness(string.Equals((string?)swatch.Tag, accent, StringComparison.OrdinalIgnoreCase) ? 2 : 0);
        }
    }

    // --- Magic Wand AI ---
    void InitMagicWand()
    {
        // The order of these three entries must match WandModes: the handler below indexes
        // WandModes by the selected index, and SyncMagicWand maps back with Array.IndexOf.
        WandModeBox.ItemsSource = new[]
        {
            "Algorithm",
            "AI (when the models are loaded)",
            "Auto: AI for psy drums, bass and lead",
        };
        WandModeBox.SelectionChanged += (_, _) =>
        {
            // The index is -1 when SyncMagicWand sets a mode that is not in WandModes.
            if (!_syncing && WandModeBox.SelectedIndex >= 0)
            {
                _vm.Execute("wand.setMode", new JsonObject { ["mode"] = Core.Generators.WandAi.WandAiModels.ModeName(WandModes[WandModeBox.SelectedIndex]) });
            }
        };
        WandBoldnessSlider.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty && !_syncing && e.NewValue is double v)
            {
                // The value is clamped to 0..1 and rounded to three decimals, e.g. 0.41237 is sent
                // as 0.412.
                _vm.Execute("wand.setBoldness", new JsonObject { ["value"] = Math.Round(Math.Clamp(v, 0, 1), 3) });
            }
        };
        WandQuantizeBox.IsCheckedChanged += (_, _) =>
        {
            if (!_syncing)
            {
                _vm.Execute("wand.setQuantizeToKey", new JsonObject { ["enabled"] = WandQuantizeBox.IsChecked == true });
            }
        };
        WandFolderButton.Click += async (_, _) => await PickWandFolderAsync();
        // Unloading sends an empty folder through the same path as picking one.
        WandUnloadButton.Click += (_, _) => SetWandFolder("");
        // load/unload finishes off the UI thread; the Changed event can fire there
        var onChanged = new EventHandler((_, _) => Dispatcher.UIThread.Post(() =>
        {
            // Refreshes only while the window is open and the Magic Wand page is showing.
            if (!_closed && MagicWandPage.IsVisible) SyncMagicWand();
        }));
        Core.Generators.WandAi.WandAiModels.Changed += onChanged;
        // The event is static, so it would keep a reference to this window's handler after closing
        // without this removal.
        Closed += (_, _) => Core.Generators.WandAi.WandAiModels.Changed -= onChanged;
    }

    public void SetWandFolder(string folder)
    {
        // A CommandException message goes to SaveStatusText; SyncMagicWand runs either way, so the
        // controls show the state that actually resulted.
        try { _vm.Execute("wand.setModelFolder", new JsonObject { ["folder"] = folder }); }
        catch (CommandException ex) { SaveStatusText.Text = ex.Message; }
        SyncMagicWand();
    }

    async System.Threading.Tasks.Task PickWandFolderAsync()
    {
        try
        {
            var picked = await StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = "Folder of Magic Wand AI models", AllowMultiple = false });
            // Nothing happens when the picker is cancelled or the window closed while it was open.
            if (_closed || picked.Count == 0) return;
            var path = picked[0].TryGetLocalPath();
            if (path is null) return; // not a local folder
            SetWandFolder(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            SaveStatusText.Text = ex.Message;
        }
    }

    void SyncMagicWand()
    {
        // Handlers set up in InitMagicWand ignore the control writes below while this is true; the
        // finally clears it even if a read throws.
        _syncing = true;
        try
        {
            // A mode missing from WandModes gives -1, leaving no entry selected.
            WandModeBox.SelectedIndex = Array.IndexOf(WandModes, Core.Generators.WandAi.WandAiModels.Mode);
            WandBoldnessSlider.Value = _vm.WandBoldness;
            WandQuantizeBox.IsChecked = Core.Generators.WandAi.WandAiModels.QuantizeToKey;
            // the loaded models' folder wins over the saved setting
            WandFolderText.Text = Core.Generators.WandAi.WandAiModels.Folder.Length > 0
                ? Core.Generators.WandAi.WandAiModels.Folder : _vm.Settings.MagicWand.ModelFolder;
            // Unload is enabled whenever a folder is shown, whether it comes from the loaded
            // models or from the saved setting.
            WandUnloadButton.IsEnabled = WandFolderText.Text.Length > 0;
            WandStatusText.Text = WandStatus();
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// With no folder the result is one line. With a folder but no status entries yet it reports
    /// loading. Otherwise there is one line per model file, loaded or failed, followed by a line
    /// for each kind that has no loaded model.
    /// </summary>
    internal static string WandStatus()
    {
        var status = Core.Generators.WandAi.WandAiModels.Status;
        if (Core.Generators.WandAi.WandAiModels.Folder.Length == 0)
        {
            return "No AI models loaded: Magic Wand uses the algorithm.";
        }
        if (status.Count == 0) return "Loading…";
        // A loaded model shows its kind, version, the first ten characters of TrainedAt (a dash
        // when shorter), its parameter count and the parent folder name plus file name; a failed
        // one shows its file name and error.
        var lines = status.Select(m => m.Loaded
            ? $"{(m.Kind == "groove" ? "Groove (drums + bass)" : "Lead")}: {m.Version}, trained {(m.TrainedAt.Length >= 10 ? m.TrainedAt[..10] : "—")}, {ParameterCount(m.Params)} — {Path.GetFileName(Path.GetDirectoryName(m.File))}/{Path.GetFileName(m.File)}"
            : $"Not loaded: {Path.GetFileName(m.File)} — {m.Error}");
        // name each kind of model that did not load
        var missing = new[] { ("groove", "No groove model: drums and bass use the algorithm."), ("lead", "No lead model: melodies use the algorithm.") }
            .Where(k => !status.Any(m => m.Loaded && m.Kind == k.Item1))
            .Select(k => k.Item2);
        // Example: a groove file that failed plus a loaded lead model gives a "Not loaded" line,
        // the lead line, then the no-groove line.
        return string.Join("\n", lines.Concat(missing));
    }

    // --- Remote control ---
    void InitRemote(MainViewModel vm)
    {
        var external = vm.External;
        RemoteEnabledBox.IsCheckedChanged += async (_, _) =>
        {
            // Ignores programmatic changes and clicks that already match the current state. The
            // box is disabled during the async command so toggles cannot overlap, and the finally
            // re-enables it even if the command throws.
            if (_syncing || RemoteEnabledBox.IsChecked == external.RemoteEnabled) return;
            RemoteEnabledBox.IsEnabled = false;
            try { await vm.ExecuteAsync("remote.setEnabled", new JsonObject { ["enabled"] = RemoteEnabledBox.IsChecked == true }); }
            finally { RemoteEnabledBox.IsEnabled = true; }
            // A successful toggle always requests a fresh pairing code.
            if (!_closed) SyncRemote(newCode: true);
        };
        RemoteNewCodeButton.Click += (_, _) => SyncRemote(newCode: true);
        RemoteAddressBox.SelectionChanged += (_, _) =>
        {
            // The bounds check is needed because SyncRemote replaces both the item list and
            // _remoteAddresses.
            if (_syncing || RemoteAddressBox.SelectedIndex < 0 || RemoteAddressBox.SelectedIndex >= _remoteAddresses.Count) return;
            vm.Execute("remote.setAddress", new JsonObject { ["address"] = _remoteAddresses[RemoteAddressBox.SelectedIndex].Address });
            // Keeps the current code; only the shown address and URLs change.
            SyncRemote(newCode: false);
        };
        var changed = new System.ComponentModel.PropertyChangedEventHandler((_, e) =>
        {
            // Only these two properties trigger a refresh.
            if ((e.PropertyName == nameof(ExternalControlViewModel.RemoteRevision)
                || e.PropertyName == nameof(ExternalControlViewModel.RemoteStatus)) && !_closed)
            {
                SyncRemote(newCode: false);
            }
        });
        external.PropertyChanged += changed;
        // A one-second background timer drives the countdown text; it is stored in _remoteTimer
        // and stopped on Closed.
        var timer = _remoteTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => RemoteTick());
        timer.Start();
        Closed += (_, _) => { external.PropertyChanged -= changed; timer.Stop(); };
        SyncRemote(newCode: false);
    }

    void RemoteTick()
    {
        // Does nothing while the page is hidden or there is no code; an expired code is replaced
        // through SyncRemote.
        if (_vm is null || !RemotePage.IsVisible || _remoteCode is null) return;
        var left = _remoteCodeExpires - DateTime.UtcNow;
        if (left <= TimeSpan.Zero) { SyncRemote(newCode: true); return; }
        // E.g. 125 seconds left shows as 2:05.
        RemoteExpiryText.Text = $"One-time code, valid {(int)left.TotalMinutes}:{left.Seconds:00}";
    }

    internal void SyncRemote(bool newCode)
    {
        var vm = _vm; if (vm is null) return;
        var external = vm.External;
        _syncing = true;
        try
        {
            RemoteEnabledBox.IsChecked = external.RemoteEnabled;
            RemoteStatusText.Text = external.RemoteStatus + (external.RemoteRunning && external.PhoneCount > 0
                ? $" Connected phones: {external.PhoneCount}." : "");

            // The address list is rebuilt on every sync, following the UseIpv6 setting.
            _remoteAddresses = RemoteAddresses.List(vm.Settings.ExternalControl.UseIpv6);
            var shown = external.PairingAddress();
            RemoteAddressBox.ItemsSource = _remoteAddresses.Select(a => a.ToString()).ToArray();
            // The selection follows the pairing address; FindIndex gives -1 when it is not listed,
            // leaving nothing selected.
            RemoteAddressBox.SelectedIndex = shown is null ? -1
                : _remoteAddresses.ToList().FindIndex(a => a.Address == shown.Address);

            var paired = external.RemoteRunning;
            RemotePairingGrid.IsVisible = paired;
            // While the remote is not running, the pairing grid is hidden and the code is dropped,
            // so the timer stops counting.
            if (!paired)
            {
                _remoteCode = null;
            }
            else if (newCode || _remoteCode is null || _remoteCodeExpires <= DateTime.UtcNow)
            {
                // A code is requested only when one is asked for, none exists, or it has expired;
                // the reply must carry both code and expiresInSeconds.
                if (vm.Execute("remote.newPairingCode") is JsonObject pairing)
                {
                    _remoteCode = pairing["code"]!.GetValue<string>();
                    _remoteCodeExpires = DateTime.UtcNow.AddSeconds(pairing["expiresInSeconds"]!.GetValue<int>());
                }
            }
            if (_remoteCode is not null)
            {
                // Eight-character codes are split into two groups of four, e.g. ABCD1234 shows as
                // ABCD-1234.
                RemoteCodeText.Text = _remoteCode.Length == 8 ? _remoteCode[..4] + "-" + _remoteCode[4..] : _remoteCode;
                // The QR code carries the pairing URL including the code, while the text shows the
                // page URL without it; with no address the QR text is null.
                var url = shown is null ? null : RemoteAddresses.PairingUrl(shown, external.RemotePort, external.RemoteTls, _remoteCode);
                RemoteQr.Text = url;
                RemoteUrlText.Text = shown is null
                    ? "No network address: join Wi-Fi or the phone's hotspot."
                    : RemoteAddresses.PageUrl(shown, external.RemotePort, external.RemoteTls);
                var left = _remoteCodeExpires - DateTime.UtcNow;
                // Max(0, …) makes a just-expired code show 0:00 instead of negative numbers.
                RemoteExpiryText.Text = $"One-time code, valid {(int)Math.Max(0, left.TotalMinutes)}:{Math.Max(0, left.Seconds):00}";
            }
            // The device list is refreshed too, still under _syncing.
            SyncRemoteDevices(external);
        }
        finally { _syncing = false; }
    }
}
