/*
 * Shows a modal one-line text prompt and returns what was typed. ShowAsync builds the window,
 * awaits ShowDialog on the owner, then reads _result. Only the OK handler sets _result before
 * closing, so Cancel, the window's close button and blank input all return null.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace AlsaFen.App.Views;

/// <summary>A tiny one-field modal — Avalonia has no built-in input dialog. Resolves to null
/// when cancelled, so callers can treat it exactly like a nullable InputBox.</summary>
public sealed class TextPrompt : Window
{
    private string? _result;

    private TextPrompt(string title, string label, string initial)
    {
        Title = title;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // The panel brush is bound as a resource observable, so the background follows later
        // changes to that resource.
        this.Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        var box = new TextBox { Text = initial };
        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true };
        ok.Click += (_, _) => { _result = box.Text; Close(); };
        cancel.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = label },
                box,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { ok, cancel },
                },
            },
        };

        // Focusing waits for Opened, once the box is in a shown window; with everything selected,
        // typing replaces the initial text.
        Opened += (_, _) => { box.Focus(); box.SelectAll(); };
    }

    public static async Task<string?> ShowAsync(Window owner, string title, string label, string initial = "")
    {
        var prompt = new TextPrompt(title, label, initial);
        await prompt.ShowDialog(owner);
        // Whitespace-only text counts as no answer; other text comes back untrimmed, so " a "
        // stays " a ".
        return string.IsNullOrWhiteSpace(prompt._result) ? null : prompt._result;
    }
}
