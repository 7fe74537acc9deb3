using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace AlsaFen.App.Views;

/// <summary>
/// A modal message with a row of answer buttons. <see cref="ShowAsync"/> returns the label
/// of the button pressed, or null when the window was closed otherwise (Escape, close box).
/// </summary>
public sealed class MessageDialog : Window
{
    private string? _answer;

    private MessageDialog(string title, string message, string[] buttons)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 320;
        MaxWidth = 560;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        for (int i = 0; i < buttons.Length; i++)
        {
            var label = buttons[i];
            var button = new Button { Content = label, MinWidth = 80, IsDefault = i == 0 };
            button.Click += (_, _) => { _answer = label; Close(); };
            row.Children.Add(button);
        }
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 16,
            Children = { new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, row },
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    /// <summary>Shows the message over <paramref name="owner"/> (or alone) and waits for an answer.</summary>
    public static async Task<string?> ShowAsync(Window? owner, string title, string message, params string[] buttons)
    {
        var dialog = new MessageDialog(title, message, buttons.Length > 0 ? buttons : ["OK"]);
        if (owner is not null) await dialog.ShowDialog(owner);
        else
        {
            var closed = new TaskCompletionSource();
            dialog.Closed += (_, _) => closed.TrySetResult();
            dialog.Show();
            await closed.Task;
        }
        return dialog._answer;
    }
}
