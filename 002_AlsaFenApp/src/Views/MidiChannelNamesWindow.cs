/*
 * Builds a window of 16 text boxes, one for each channel of the given MIDI port, filled from the
 * view model's MidiNames entry for that port when the window opens. Each box sends its own
 * io.setMidiNames command with the port id, its 1-based channel and its text when it loses focus,
 * and the Close button only closes the window.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>
/// Names the 16 channels of one MIDI port (shown in the track MIDI menus). A name is sent through
/// io.setMidiNames when its box loses focus.
/// </summary>
public sealed class MidiChannelNamesWindow : Window
{
    private MidiChannelNamesWindow(MainViewModel vm, string portId, string portLabel)
    {
        Title = "Channel Names — " + portLabel;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        // The names may be null, when the port has no entry, or shorter than 16; missing entries
        // show as empty boxes with a Channel n placeholder. For example, a list of 4 names fills
        // channels 1 to 4 only.
        var names = vm.MidiNames.GetValueOrDefault(portId)?.Channels;
        var rows = new StackPanel { Spacing = 3 };
        for (var channel = 1; channel <= 16; channel++)
        {
            // A per-iteration copy, so each box's handler sends its own channel rather than the
            // loop variable's final value; channels run 1 to 16, and the list is read at number −
            // 1.
            var number = channel;
            var box = new TextBox
            {
                Name = "MidiChannelName" + number,
                Text = names is not null && names.Count >= number ? names[number - 1] : "",
                PlaceholderText = $"Channel {number}",
                MaxLength = 40,
                Width = 220,
            };
            // A box sends on every focus loss, even when its text did not change.
            box.LostFocus += (_, _) => vm.Execute("io.setMidiNames", new JsonObject
            {
                ["portId"] = portId, ["channel"] = number, ["name"] = box.Text ?? "",
            });
            rows.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { new TextBlock { Text = number.ToString(), Width = 24, VerticalAlignment = VerticalAlignment.Center }, box },
            });
        }

        var close = new Button { Content = "Close", IsCancel = true, IsDefault = true };
        close.Click += (_, _) => Close();
        var buttons = DialogLayout.ButtonRow(close);
        buttons.Margin = new Thickness(0, 10, 0, 0);
        Content = new StackPanel { Margin = new Thickness(14), Children = { rows, buttons } };
    }

    /// <summary>Opens the channel names of <paramref name="portId"/> over <paramref name="owner"/>.</summary>
    public static MidiChannelNamesWindow ShowFor(Window owner, MainViewModel vm, string portId, string portLabel)
    {
        var window = new MidiChannelNamesWindow(vm, portId, portLabel);
        window.Show(owner);
        return window;
    }
}
