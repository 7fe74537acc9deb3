/*
 * Manages the transport bar's overflow and forwards timer, activity and scroll-bar events to the
 * view model. WireTransportFit collects the secondary transport controls and records each one's
 * parent panel and that panel's child order. It binds the overflow panel to the window's
 * DataContext, shows that panel in a flyout under the More button, and refits whenever a transport
 * container resizes. The script tick stops after the project is disposed.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public partial class MainWindow
{
    private static readonly TimeSpan AutosaveInterval = TimeSpan.FromSeconds(1);

    private void WireTransportFit()
    {
        // Wiring runs once: after the first call the array is non-empty, so later calls do
        // nothing.
        if (_transportSecondary.Length > 0) { return; }
        _transportSecondary =
        [
            ReEnableAutomationButton,
            TrackZoomButton,
            ZeroCrossingButton,
            PunchInButton,
            PunchOutButton,
            MidiMapButton,
            KeysButton,
            AllAutomationButton,
            AutomationArmButton,
            TimeReadout,
            TrackColorButton,
            LoopStartBox,
            LoopLengthBox,
            DjButton,
            HybridButton
        ];
        foreach (var control in _transportSecondary)
        {
            var home = (Panel)control.Parent!;
            // Records each control's parent panel and that panel's child order as they are at
            // wiring time.
            _transportHomes[control] = (home, home.Children.ToArray());
        }
        // Bound after the window's parts resolve, since they were not
        // attached when InitializeComponent assigned the VM.
        _transportOverflow.Bind(DataContextProperty, this.GetObservable(DataContextProperty));
        TransportMoreButton.Flyout = new Flyout
        {
            Placement = PlacementMode.Bottom,
            Content = _transportOverflow
        };
        // A resize of the outer container or any transport section triggers a refit.
        foreach (var source in new Control[] { (Control)TransportGrid.Parent!, TransportLeft, TransportCenter, TransportRight, TransportEdge })
        {
            source.SizeChanged += (_, _) => FitTransport();
        }
    }

    /// <summary>
    /// A control with no top level (not in a shown visual tree) falls back to the More button as
    /// its anchor.
    /// </summary>
    private Control TransportAnchor(Control control) =>
        TopLevel.GetTopLevel(control) is null ? TransportMoreButton : control;

    private void OnSessionAreaSizeChanged(object? _, SizeChangedEventArgs __)
    {
        FitSessionArea();
    }

    private void OnUiTimerTick(object? _, EventArgs __)
    {
        OnUiTick();
    }

    private void OnAutosaveTick(object? _, EventArgs __)
    {
        Autosave();
    }

    private void ScriptTick(object? _, EventArgs __)
    {
        // Ticks that arrive after the project is disposed are ignored rather than sent to the
        // script host.
        if (_projectDisposed) { return; }
        ViewModel?.Scripts.Host.Tick();
    }

    private void OnInterfaceActivity(object? _, RoutedEventArgs __)
    {
        ViewModel?.Session.WorkTime.NoteActivity();
    }

    private void OnScrollBarChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // While the flag is set the change came from code, so the timeline offset is not written
        // back.
        if (!_updatingScrollBar)
        {
            ViewModel?.Timeline.OffsetBeats = e.NewValue;
        }
    }

    // --- Shared pieces of the main menu -------------------------------------

    internal static MenuItem Checkable(string title, KeyGesture? gesture, bool isChecked, Action action)
    {
        var item = new MenuItem { Header = title, InputGesture = gesture, ToggleType = MenuItemToggleType.CheckBox, IsChecked = isChecked };
        item.Click += (_, _) => action();
        return item;
    }
}
