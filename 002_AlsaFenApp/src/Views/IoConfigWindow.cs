/*
 * Builds a non-modal window with one row per channel pair of the current audio device's inputs or
 * outputs, using the channel count the engine reports when the window opens. Each row starts from
 * the stored pair settings that IoNames.Pair reads from the view model's current audio I/O. Every
 * change goes out at once as an io.setAudioPair command that carries only the changed setting, so
 * Close has nothing left to apply.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>
/// The input or output configuration of the current audio device: each channel pair can be used
/// as a stereo pair and/or as two mono channels, and each gets a name for the track I/O menus.
/// Every edit is sent at once through io.setAudioPair.
/// </summary>
public sealed class IoConfigWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// True for inputs, false for outputs; it picks the title, the channel count, the stored
    /// settings and the direction sent with every command.
    /// </summary>
    private readonly bool _input;

    private IoConfigWindow(MainViewModel vm, bool input)
    {
        _vm = vm;
        _input = input;
        Title = input ? "Input Configuration" : "Output Configuration";
        Width = 620;
        MinWidth = 480;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        // The channel count is read once here and the rows are built once, so this window's rows
        // stay as they were built even if the device changes while it is open.
        var status = vm.Session.Engine.GetAudioStatus();
        var channels = input ? status.InputChannels : status.OutputChannels;
        var rows = new StackPanel { Spacing = 4 };
        if (channels <= 0)
            rows.Children.Add(new TextBlock { Text = input ? "The audio device has no inputs open. Enable inputs and apply first." : "The audio device has no outputs open.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        // One row per started pair: with 5 channels the pair index takes 0, 1 and 2 (2 × 2 < 5).
        // Pair 2 gets hasSecond false because index 5 is not below 5, so that row offers only mono
        // channel 5.
        for (var pair = 0; pair * 2 < channels; pair++)
            rows.Children.Add(PairRow(pair, pair * 2 + 1 < channels));

        var close = new Button { Content = "Close", IsCancel = true, IsDefault = true };
        close.Click += (_, _) => Close();
        var panel = new DockPanel { Margin = new Thickness(14) };
        var buttons = DialogLayout.ButtonRow(close);
        buttons.Margin = new Thickness(0, 10, 0, 0);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        panel.Children.Add(new ScrollViewer { Content = rows });
        Content = panel;
    }

    /// <summary>One channel pair: stereo on/name, then each channel's mono on/name.</summary>
    private Control PairRow(int pair, bool hasSecond)
    {
        var current = IoNames.Pair(_vm.CurrentAudioIo, _input, pair);
        // The 1-based number of the pair's first channel: pair 0 is labelled 1/2, 1 and 2, and
        // pair 3 is labelled 7/8, 7 and 8.
        var first = pair * 2 + 1;
        var stereo = new CheckBox { Content = $"{first}/{first + 1}", IsChecked = current.Stereo, IsEnabled = hasSecond, MinWidth = 70 };
        var stereoName = new TextBox { Text = current.StereoName, PlaceholderText = "Stereo name", Width = 150, MaxLength = 40, IsEnabled = hasSecond };
        var monoA = new CheckBox { Content = $"{first}", IsChecked = current.MonoA, MinWidth = 44 };
        var nameA = new TextBox { Text = current.NameA, PlaceholderText = "Name", Width = 110, MaxLength = 40 };
        var monoB = new CheckBox { Content = $"{first + 1}", IsChecked = current.MonoB, IsEnabled = hasSecond, MinWidth = 44 };
        var nameB = new TextBox { Text = current.NameB, PlaceholderText = "Name", Width = 110, MaxLength = 40, IsEnabled = hasSecond };

        // Each command names the direction and the pair and carries a single key, so a toggle or
        // rename changes only that field of the pair.
        void Send(string key, JsonNode value) => _vm.Execute("io.setAudioPair", new JsonObject
        {
            ["direction"] = _input ? "input" : "output",
            ["pair"] = pair,
            [key] = value,
        });
        // Check boxes send on every change, and only IsChecked == true counts as on, so a null
        // state is sent as false.
        stereo.IsCheckedChanged += (_, _) => Send("stereo", stereo.IsChecked == true);
        monoA.IsCheckedChanged += (_, _) => Send("monoA", monoA.IsChecked == true);
        monoB.IsCheckedChanged += (_, _) => Send("monoB", monoB.IsChecked == true);
        // Names are sent when the box loses focus, not on each keystroke; a cleared box sends an
        // empty string, never null.
        stereoName.LostFocus += (_, _) => Send("stereoName", stereoName.Text ?? "");
        nameA.LostFocus += (_, _) => Send("nameA", nameA.Text ?? "");
        nameB.LostFocus += (_, _) => Send("nameB", nameB.Text ?? "");

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { stereo, stereoName, monoA, nameA, monoB, nameB },
        };
    }

    /// <summary>Opens the configuration of the inputs (<paramref name="input"/>) or outputs over <paramref name="owner"/>.</summary>
    public static IoConfigWindow ShowFor(Window owner, MainViewModel vm, bool input)
    {
        var window = new IoConfigWindow(vm, input);
        window.Show(owner);
        return window;
    }
}
