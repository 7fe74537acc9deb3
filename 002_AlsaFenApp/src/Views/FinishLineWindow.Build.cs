/*
 * Builds the Finish Line window and ties it to the view model. The constructor creates the
 * headline, summary, stage bars, rows and deadline inputs, wires the Only open box to Refresh and
 * both the Set button and Enter in the deadline box to SetDeadline, then docks the header at the
 * top, the status line at the bottom and the scrolling rows in between. It listens to the
 * session's Changed event until the window closes, and ends with one Refresh so the window opens
 * already filled.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public sealed partial class FinishLineWindow
{
    /// <summary>
    /// The Finish Line: overall readiness and the stage bars on top, the deadline and the
    /// "only open" switch, then the playbook rows per stage; it follows the session as it changes.
    /// </summary>
    private FinishLineWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = "Finish Line";
        Width = 620;
        Height = 640;
        MinWidth = 460;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Bound to the resource observable, so the background follows a change of the
        // Nd.Brush.Panel resource.
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        _overall = new TextBlock { Name = "FinishOverall", FontSize = 18, FontWeight = FontWeight.SemiBold };
        _summary = new TextBlock { Name = "FinishSummary", TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
        _stages = new WrapPanel { Name = "FinishStages", ItemSpacing = 4, LineSpacing = 4 };
        _rows = new StackPanel { Name = "FinishRows", Spacing = 2 };
        _onlyOpen = new CheckBox { Name = "FinishOnlyOpen", Content = "Only open", IsChecked = true };
        _deadline = new TextBox { Name = "FinishDeadline", Width = 110, PlaceholderText = "yyyy-MM-dd" };
        // Target is a whole percentage from 0 to 100 in steps of 5.
        _target = new NumericUpDown { Name = "FinishTarget", Width = 110, Minimum = 0, Maximum = 100, Increment = 5, FormatString = "0", Watermark = "Target %" };
        _status = new TextBlock { Name = "FinishStatus", TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };

        _onlyOpen.IsCheckedChanged += (_, _) => Refresh();
        var setDeadline = new Button { Name = "FinishSetDeadline", Content = "Set" };
        setDeadline.Click += (_, _) => SetDeadline();
        // Enter in the deadline box acts the same as pressing Set.
        _deadline.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) SetDeadline(); };

        var deadlineRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { new TextBlock { Text = "Deadline", VerticalAlignment = VerticalAlignment.Center }, _deadline, _target, setDeadline, _onlyOpen },
        };
        var top = new StackPanel { Spacing = 6, Children = { _overall, _summary, _stages, deadlineRow } };
        // The header and status line dock first; the scroll viewer, added last, fills the space
        // left between them.
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        Content = new DockPanel
        {
            Margin = new Thickness(12),
            Children = { top, _status, new ScrollViewer { Content = _rows, Margin = new Thickness(0, 8) } },
        };

        vm.Session.Changed += Changed;
        // Unsubscribing on close drops the session's hold on this window's handler, so a closed
        // window stops refreshing.
        Closed += (_, _) => vm.Session.Changed -= Changed;
        // Changed fires only on later edits, so this first call fills the window.
        Refresh();
    }
}
