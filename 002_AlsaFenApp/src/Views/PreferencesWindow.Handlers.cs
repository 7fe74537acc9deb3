/*
 * Handles events for the preferences window through small handler objects, each holding the
 * window, the view model or a parent handler, plus any per-control data such as a key, colour or
 * device. Most handlers turn a control change into a named command, sent through the view model's
 * Execute with a JSON argument. The window's _syncing flag stops these commands while the window
 * is writing controls from state, so a programmatic update does not echo back as a user change.
 * The _closed flag stops late or resumed callbacks from touching controls. Closing unsubscribes
 * handlers, cancels a runtime check the window owns and turns the test tone off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Commands;
using AlsaFen.Core.External;
using AlsaFen.Core.Plugins;

namespace AlsaFen.App.Views;

public partial class PreferencesWindow : Window
{
    private sealed partial class WindowHandlers
    {
        /// <summary>
        /// Reads the device list again and passes it to FillDevices together with the currently
        /// selected device, rate and outputs.
        /// </summary>
        internal void OnRefreshDevices(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            window.FillDevices(
                window.ReadDevices(),
                window.SelectedDeviceId,
                window.SelectedRate,
                window.SelectedOutputs
            );
        }

        /// <summary>
        /// OnOpenInputConfig passes true and OnOpenOutputConfig passes false; that flag is the only
        /// difference between the two handlers.
        /// </summary>
        internal void OnOpenInputConfig(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            IoConfigWindow.ShowFor(window, window._vm, true);
        }

        internal void OnOpenOutputConfig(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            IoConfigWindow.ShowFor(window, window._vm, false);
        }

        internal void OnRefreshMidi(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            window.FillMidiInputs();
        }

        internal void OnApply(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            window.Apply();
        }

        internal void OnCloseClick(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            window.Close();
        }

        /// <summary>
        /// IsChecked is a nullable bool, so an indeterminate toggle state counts as disabled, the
        /// same as unchecked.
        /// </summary>
        internal void OnTestToneClick(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            vm.Execute(
                "audio.setTestTone",
                new JsonObject
                {
                    ["enabled"] = window.TestToneButton.IsChecked == true,
                }
            );
        }

        /// <summary>
        /// Skipped while _syncing is set, because the window changes this selection itself during a
        /// sync and would otherwise start a second validation refresh.
        /// </summary>
        internal void OnValidationPluginChanged(
            object a,
            SelectionChangedEventArgs b
        )
        {
            if (!window._syncing)
            {
                window.SyncPluginValidation();
            }
        }

        /// <summary>
        /// _closed is set first so that a posted scaling callback or a plugin check resuming after
        /// an await sees the window as gone. The runtime check is cancelled only when
        /// _ownsRuntimeCheck is set, which leaves checks started elsewhere running. Each event
        /// removal uses the same method group that was subscribed, so the session and view model
        /// stop calling into the closed window. The final command switches the test tone off even
        /// if the toggle was on.
        /// </summary>
        internal void OnWindowClosed(
            object a,
            EventArgs b
        )
        {
            window._closed = true;
            vm.KeyCommands.Remove("preferences.checkFxProxy");
            if (window._ownsRuntimeCheck)
            {
                vm.Session.CancelFxRuntimeCheck();
            }
            vm.Plugins.Changed -= window.OnPluginsChanged;
            vm.Session.Engine.PluginValidation.Changed -= window.OnValidationChanged;
            vm.Session.Changed -= window.OnSessionChanged;
            vm.PropertyChanged -= window.OnViewModelChanged;
            vm.Execute(
                "audio.setTestTone",
                new JsonObject { ["enabled"] = false }
            );
        }

        internal void OnScalingChanged(
            object a,
            EventArgs b
        )
        {
            // The callback is cached in refreshLimits, so every scaling change posts the same delegate
            // instead of building a new closure each time. Posting defers the limit and scaling
            // refresh until the dispatcher next runs, which may be after the window has closed.
            // The _closed check covers that case.
            Dispatcher.UIThread.Post(
                refreshLimits
                    ??= () =>
                    {
                        if (window._closed)
                        {
                            return;
                        }
                        window.UpdateWindowLimits();
                        InterfaceScaling.Refresh(vm);
                    }
            );
        }

        /// <summary>
        /// The true argument picks the projects folder and false picks the other folder. As async
        /// void handlers, exceptions from these awaits are not returned to the caller but surface
        /// on the UI synchronization context.
        /// </summary>
        internal async void OnPickProjectsFolder(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            await window.PickFolderAsync(true);
        }

        internal async void OnPickOtherFolder(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            await window.PickFolderAsync(false);
        }

        internal async void OnCheckPlugin(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            await window.CheckSelectedPluginAsync();
        }

        internal async void OnCheckFxRuntime(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            await window.CheckSelectedFxRuntimeAsync(false);
        }
    }

    /// <summary>
    /// Holds state for general-tab controls; owner gives access to the window and view model.
    /// licenseChanged is kept so the same delegate instance can be removed on close, since removing
    /// a different instance would leave the subscription in place.
    /// </summary>
    private sealed class GeneralHandlers
    {
        public PropertyChangedEventHandler licenseChanged;
        public string[] smartModes;
        public KeyCommand proxyOperation;
        public WindowHandlers owner;

        internal void OnClosedUnsubscribe(
            object a,
            EventArgs b
        )
        {
            owner.vm.PropertyChanged -= licenseChanged;
        }

        internal void OnSmartTempoChanged(
            object a,
            SelectionChangedEventArgs b
        )
        {
            // SelectedIndex is -1 when nothing is selected, which would index outside smartModes.
            // smartModes must list modes in the same order as the combo items, since the index is
            // used directly.
            if (!owner.window._syncing && owner.window.SmartTempoBox.SelectedIndex >= 0)
            {
                owner.vm.Execute(
                    "preferences.setSmartTempoOnImport",
                    new JsonObject
                    {
                        ["mode"] =
                            smartModes[
                                owner.window.SmartTempoBox.SelectedIndex
                            ],
                    }
                );
            }
        }

        internal void OnProxyClick(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            proxyOperation.Run();
        }
    }

    /// <summary>
    /// One instance per track-control checkbox. Checking a box whose option key is "k" sends
    /// control "k" with visible true; unchecking sends visible false.
    /// </summary>
    private sealed class TrackControlOption
    {
        public (string Key, string Label) option;
        public CheckBox box;
        public GeneralHandlers parent;

        internal void OnToggled(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            if (!parent.owner.window._syncing)
            {
                parent.owner.vm.Execute(
                    "preferences.setTrackControl",
                    new JsonObject
                    {
                        ["control"] = option.Key,
                        ["visible"] = box.IsChecked == true,
                    }
                );
            }
        }
    }

    private sealed class AccentSwatch
    {
        public string hex;
        public GeneralHandlers parent;

        internal void OnClick(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            parent.owner.window.SetAccent(hex);
        }
    }

    /// <summary>
    /// Holds the handlers for the remaining preference controls. changed is the view-model
    /// subscription kept for removal on close.
    /// </summary>
    private sealed class PreferenceHandlers
    {
        public PreferencesWindow window;
        public MainViewModel vm;
        public PropertyChangedEventHandler changed;

        /// <summary>
        /// The lambda captures box so it reads the checkbox's own state. run is not called while
        /// the window is syncing.
        /// </summary>
        internal void BindCheck(
            CheckBox box,
            Action<bool> run
        )
        {
            box.IsCheckedChanged += (
                _,
                _
            ) =>
            {
                if (!window._syncing)
                {
                    run(box.IsChecked == true);
                }
            };
        }

        /// <summary>
        /// Ignores the -1 index a combo box reports when its selection is cleared, so run always
        /// receives an index of 0 or more.
        /// </summary>
        internal void BindCombo(
            ComboBox box,
            Action<int> run
        )
        {
            box.SelectionChanged += (
                _,
                _
            ) =>
            {
                if (!window._syncing && box.SelectedIndex >= 0)
                {
                    run(box.SelectedIndex);
                }
            };
        }

        /// <summary>
        /// Only changes to ValueProperty whose new value is a double reach run. ValueChanging
        /// writes each intermediate value straight into Value. When that value differs,
        /// ValueProperty changes, so run is called on every step of a drag, not only when it ends.
        /// </summary>
        internal void BindNumber(
            DragNumberBox box,
            Func<
                double,
                string
            > format,
            Action<double> run
        )
        {
            box.Formatter = format;
            box.PropertyChanged += (
                _,
                e
            ) =>
            {
                if (
                    e.Property
                        == DragNumberBox.ValueProperty
                    && !window._syncing
                    && e.NewValue is double v
                )
                {
                    run(v);
                }
            };
            box.ValueChanging += (
                _,
                e
            ) =>
            {
                box.Value = e.Value;
            };
        }

        /// <summary>
        /// The combo index selects an entry of FollowModes, so those entries must stay in the same
        /// order as the combo items.
        /// </summary>
        internal void SetPlayheadFollow(int i)
        {
            vm.Execute(
                "preferences.setPlayheadFollow",
                new JsonObject
                {
                    ["mode"] = FollowModes[i],
                }
            );
        }

        internal void SetTrackCpu(bool on)
        {
            vm.Execute(
                "view.setTrackCpu",
                new JsonObject { ["enabled"] = on }
            );
        }

        internal void SetShowDisabledTracks(bool on)
        {
            vm.Execute(
                "preferences.setShowDisabledTracks",
                new JsonObject { ["enabled"] = on }
            );
        }

        internal void SetAutomationFollowsTouched(bool on)
        {
            vm.Execute(
                "preferences.setAutomationFollowsTouched",
                new JsonObject { ["enabled"] = on }
            );
        }

        internal void SetParameterUsage(bool on)
        {
            vm.Execute(
                "preferences.setParameterUsage",
                new JsonObject { ["enabled"] = on }
            );
        }

        /// <summary>
        /// Losing focus commits the typed hex text unless the window is filling the box itself.
        /// </summary>
        internal void OnWaveformHexLostFocus(
            object a,
            Avalonia.Input.FocusChangedEventArgs b
        )
        {
            if (!window._syncing)
            {
                window.SetWaveformColor(
                    window.WaveformHexBox.Text
                );
            }
        }

        /// <summary>
        /// Enter commits without checking _syncing, since a key press comes from the user. Marking
        /// the event handled stops the key from routing further.
        /// </summary>
        internal void OnWaveformHexKeyDown(
            object a,
            Avalonia.Input.KeyEventArgs e
        )
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                window.SetWaveformColor(
                    window.WaveformHexBox.Text
                );
                e.Handled = true;
            }
        }

        /// <summary>
        /// The index selects from _pluginFormats, so that array must match the combo's item order.
        /// </summary>
        internal void SetPreferredPluginFormat(int i)
        {
            vm.Execute(
                "preferences.setPreferredPluginFormat",
                new JsonObject
                {
                    ["format"] = window._pluginFormats[i],
                }
            );
        }

        internal void SetAutoOpenPluginEditors(bool on)
        {
            vm.Execute(
                "preferences.setAutoOpenPluginEditors",
                new JsonObject { ["enabled"] = on }
            );
        }

        internal void SetOpenLastProject(bool on)
        {
            vm.Execute(
                "preferences.setOpenLastProject",
                new JsonObject { ["enabled"] = on }
            );
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4 before
        /// the cast to int. SetUndoSteps below rounds the same way.
        /// </summary>
        internal void SetProjectBackups(double v)
        {
            vm.Execute(
                "preferences.setProjectBackups",
                new JsonObject { ["count"] = (int)Math.Round(v) }
            );
        }

        internal void SetUndoSteps(double v)
        {
            vm.Execute(
                "preferences.setUndoSteps",
                new JsonObject { ["steps"] = (int)Math.Round(v) }
            );
        }

        internal async void OnExportClick(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            await window.PickExportAsync();
        }

        internal async void OnImportClick(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            await window.PickImportAsync();
        }

        /// <summary>
        /// Sends the cancel command with no argument, then tells the user the existing settings are
        /// kept.
        /// </summary>
        internal void OnCancelImportClick(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            vm.Execute("preferences.cancelSettingsImport", null);
            window.ShowSettingsFileStatus(
                "The current settings stay."
            );
        }

        internal void SetExclusiveSolo(bool on)
        {
            vm.Execute(
                "preferences.setExclusiveSolo",
                new JsonObject { ["enabled"] = on }
            );
        }

        internal void SetExclusiveArm(bool on)
        {
            vm.Execute(
                "preferences.setExclusiveArm",
                new JsonObject { ["enabled"] = on }
            );
        }

        /// <summary>
        /// Rounds to one decimal place with banker's rounding, so -6.25 dB is sent as -6.2 and
        /// -6.35 as -6.4.
        /// </summary>
        internal void SetNewTrackVolume(double v)
        {
            vm.Execute(
                "preferences.setNewTrackVolume",
                new JsonObject
                {
                    ["db"] = Math.Round(
                        v,
                        1
                    ),
                }
            );
        }

        internal void SetDjAutoGain(bool on)
        {
            vm.Execute(
                "preferences.setDjAutoGain",
                new JsonObject { ["enabled"] = on }
            );
        }

        /// <summary>
        /// The checkbox is a bool, but the command takes a layout name: checked sends "stacked" and
        /// unchecked sends "split".
        /// </summary>
        internal void SetDjStackedWaves(bool on)
        {
            vm.Execute(
                "preferences.setDjWaveLayout",
                new JsonObject
                {
                    ["layout"] = on
                        ? "stacked"
                        : "split",
                }
            );
        }

        /// <summary>
        /// The index selects from TakeoverModes, which must follow the combo item order.
        /// </summary>
        internal void SetControllerTakeover(int i)
        {
            vm.Execute(
                "preferences.setControllerTakeover",
                new JsonObject
                {
                    ["mode"] = TakeoverModes[i],
                }
            );
        }

        internal void SetAutoUpdateCheck(bool on)
        {
            vm.Execute(
                "update.setAutoCheck",
                new JsonObject { ["enabled"] = on }
            );
        }

        /// <summary>
        /// The call is not awaited, so the handler returns before the update check finishes.
        /// </summary>
        internal void OnCheckUpdatesClick(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            UpdateWindow.CheckAndShowAsync(
                window,
                vm,
                false
            );
        }

        /// <summary>
        /// _closed is checked so events raised after close do nothing. Only the listed property
        /// names trigger a full SyncPreferences, and other names are ignored.
        /// </summary>
        internal void OnViewModelPropertyChanged(
            object a,
            PropertyChangedEventArgs e
        )
        {
            if (window._closed || window._syncing)
            {
                return;
            }
            string name = e.PropertyName;
            if (
                name
                        is "Settings"
                            or "ShowTrackCpu"
                            or "ShowDisabledTracks"
                            or "AutomationFollowsTouched"
                            or "ParameterUsageEnabled"
                            or "SettingsImportPending"
                            or "DjStackedWaves"
                            or "DjAutoGain"
                            or "WaveformColor"
            )
            {
                window.SyncPreferences();
            }
        }

        internal void OnClosedUnsubscribe(
            object a,
            EventArgs b
        )
        {
            vm.PropertyChanged -= changed;
        }
    }

    private sealed class WaveformSwatch
    {
        public string hex;
        public PreferenceHandlers parent;

        internal void OnClick(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            parent.window.SetWaveformColor(hex);
        }
    }

    /// <summary>
    /// Each row keeps its own device, so Revoke sends that device's Id regardless of later list
    /// changes.
    /// </summary>
    private sealed class RemoteDeviceRow
    {
        public RemoteDevice device;
        public PreferencesWindow window;

        internal void OnRevokeClick(
            object a,
            Avalonia.Interactivity.RoutedEventArgs b
        )
        {
            window._vm.Execute(
                "remote.revokeDevice",
                new JsonObject { ["deviceId"] = device.Id }
            );
        }
    }

    private sealed class RemoteDeviceName
    {
        public TextBox name;
        public RemoteDeviceRow row;

        /// <summary>
        /// Null text counts as empty. Text is trimmed, so "  Phone " and "Phone" compare equal. An
        /// empty or unchanged name sends no command and puts the stored name back into the box.
        /// </summary>
        internal void CommitName()
        {
            string value = name.Text?.Trim()
                ?? "";
            if (value.Length > 0
                && value != row.device.Name
            )
            {
                row.window._vm.Execute(
                    "remote.renameDevice",
                    new JsonObject
                    {
                        ["deviceId"] = row.device.Id,
                        ["name"] = value,
                    }
                );
            }
            else
            {
                name.Text = row.device.Name;
            }
        }

        internal void OnLostFocus(
            object a,
            Avalonia.Input.FocusChangedEventArgs b
        )
        {
            CommitName();
        }

        /// <summary>
        /// Enter commits and is marked handled. When focus later leaves the box, OnLostFocus calls
        /// CommitName again.
        /// </summary>
        internal void OnKeyDown(
            object a,
            Avalonia.Input.KeyEventArgs e
        )
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                CommitName();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Returns without work while a runtime check is running, while a load check is already in
    /// progress, or when the selection is -1 or beyond _validationPlugins, for example after the
    /// list was replaced with a shorter one.
    /// </summary>
    private async global::System.Threading.Tasks.Task CheckSelectedPluginAsync()
    {
        if (
            _vm.Session.IsCheckingFxRuntime
            || _checkingPlugin
            || ValidationPluginBox.SelectedIndex < 0
            || ValidationPluginBox.SelectedIndex >= _validationPlugins.Length
        )
        {
            return;
        }
        PluginInfo plugin = _validationPlugins[ValidationPluginBox.SelectedIndex];
        // Set before the first await, so a second click during the command hits the guard above
        // and returns.
        _checkingPlugin = true;
        PluginValidationStatusText.Text = "Checking " + plugin.Name + "…";
        SyncPluginValidation();
        try
        {
            try
            {
                JsonNode result = await _vm.Commands.ExecuteAsync(
                    "plugin.validate",
                    new JsonObject
                    {
                        ["typeId"] = plugin.TypeId,
                        ["fresh"] = true,
                    }
                );
                // The await can resume after the window closed, so controls are only written while
                // _closed is false. A result without "ok" set to true shows its "error" string, or
                // a generic failure text if there is none.
                if (!_closed)
                {
                    PluginValidationStatusText.Text =
                        result?["ok"]?.GetValue<bool>() == true
                            ? plugin.Name + ": load check passed."
                            : result?["error"]?.GetValue<string>()
                                ?? "Load check failed.";
                }
            }
            catch (CommandException ex)
            {
                if (!_closed)
                {
                    PluginValidationStatusText.Text = ex.Message;
                }
            }
        }
        finally
        {
            // Cleared in finally so a failed or thrown check does not leave the button blocked.
            _checkingPlugin = false;
            if (!_closed)
            {
                SyncPluginValidation();
            }
        }
    }
}
