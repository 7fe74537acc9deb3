using System;
using Avalonia.Controls;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public partial class PreferencesWindow
{
    // The binders InitPreferences calls; they share PreferenceHandlers' rules (nothing is sent
    // while the window fills its own controls).
    private void Wire(CheckBox box, Action<bool> run) => new PreferenceHandlers { window = this, vm = _vm }.BindCheck(box, run);

    private void Select(ComboBox box, Action<int> run) => new PreferenceHandlers { window = this, vm = _vm }.BindCombo(box, run);

    private void Number(DragNumberBox box, Func<double, string> format, Action<double> run) =>
        new PreferenceHandlers { window = this, vm = _vm }.BindNumber(box, format, run);

    // The Control page's key assignments: the key commands window, where every command's key
    // (controls and transport included) is set.
    private void OpenControlKeys()
    {
        if (_vm is { } vm) KeyCommandsWindow.ShowFor(this, vm);
    }

    /// <summary>The state the window's event handlers share: the window and its view model.</summary>
    private sealed partial class WindowHandlers
    {
        public PreferencesWindow window;
        public MainViewModel vm;
        public Action? refreshLimits;
    }
}
