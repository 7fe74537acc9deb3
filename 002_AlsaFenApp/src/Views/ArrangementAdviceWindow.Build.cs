using System;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;

namespace AlsaFen.App.Views;

public sealed partial class ArrangementAdviceWindow
{
    /// <summary>
    /// Arrangement Advice: the energy profile to compare the sections with, the advice rows and a
    /// status line; it follows the session as it changes.
    /// </summary>
    private ArrangementAdviceWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = "Arrangement Advice";
        Width = 560;
        Height = 520;
        MinWidth = 420;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        // "Off" first, then every genre.
        _profile = new ComboBox
        {
            Name = "AdviceProfile",
            MinWidth = 160,
            ItemsSource = new[] { new ProfileChoice(null) }
                .Concat(Enum.GetValues<ArrangeGenre>().Select(g => new ProfileChoice(g))).ToList(),
        };
        // Nothing is sent while _refreshing is set, so a selection made during a refresh does not
        // send the command back.
        _profile.SelectionChanged += (_, _) =>
        {
            if (_refreshing || _profile.SelectedItem is not ProfileChoice choice) return;
            // The null genre is the "Off" choice and goes out as "off".
            _vm.Execute("arrangement.setEnergyProfile", new JsonObject
            {
                ["genre"] = choice.Genre is { } g ? EnergyTargets.ProfileName(g) : "off",
            });
            Refresh();
        };
        _rows = new StackPanel { Name = "AdviceRows", Spacing = 3 };
        _status = new TextBlock { Name = "AdviceStatus", TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };

        var top = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { new TextBlock { Text = "Energy profile", VerticalAlignment = VerticalAlignment.Center }, _profile },
        };
        // Only top and status are docked. The ScrollViewer is the last child, so DockPanel's
        // last-child fill gives it the remaining space.
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        Content = new DockPanel
        {
            Margin = new Thickness(12),
            Children = { top, _status, new ScrollViewer { Content = _rows, Margin = new Thickness(0, 8) } },
        };

        vm.Session.Changed += Changed;
        // The handler is unsubscribed on close so the session stops holding and refreshing a
        // closed window.
        Closed += (_, _) => vm.Session.Changed -= Changed;
        Refresh();
    }
}
