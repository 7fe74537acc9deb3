/*
 * Shows a modal dialog that collects a template name and options and returns them as a Choice
 * record. ShowAsync builds the window, awaits ShowDialog on the owner, then reads _result, which
 * only the Save handler sets. Cancel, Escape or closing the window leaves it null. The project
 * flag changes the checkbox and hint wording and shows the make-default checkbox.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace AlsaFen.App.Views;

/// <summary>Dedicated Save-as dialog: a name field plus an Include-clips toggle (project
/// templates add a Make-default toggle). <see cref="ShowAsync"/> returns null on cancel.</summary>
public sealed class TemplateSaveDialog : Window
{
    public sealed record Choice(string Name, bool IncludeClips, bool MakeDefault);

    /// <summary>
    /// Stays null until Save passes validation; ShowAsync reads it after the dialog closes.
    /// </summary>
    Choice? _result;

    TemplateSaveDialog(string title, string initial, bool project)
    {
        Title = title;
        Width = 380;
        // Width is fixed at 380 while the height fits the stacked controls.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        this.Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));
        var name = new TextBox { Text = initial };
        var clips = new CheckBox
        {
            Content = project ? "Include clips, chords and automation" : "Include clips and automation",
        };
        // Hidden when project is false, so MakeDefault comes back false for track templates
        // because the box starts unchecked.
        var makeDefault = new CheckBox
        {
            Content = "Start new projects from this template",
            IsVisible = project,
        };
        // IsDefault lets Enter trigger Save, and IsCancel on Cancel lets Escape close with no
        // result.
        var save = new Button
        {
            Content = "Save", MinWidth = 80, IsDefault = true,
        };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true };
        save.Click += (_, _) =>
        {
            // A blank or whitespace-only name keeps the dialog open; " Drums " is saved as
            // "Drums".
            if (string.IsNullOrWhiteSpace(name.Text)) return;
            _result = new Choice(
                name.Text.Trim(), clips.IsChecked == true, makeDefault.IsChecked == true);
            Close();
        };
        cancel.Click += (_, _) => Close();
        var hint = new TextBlock
        {
            Text = project
                ? "Tempo, time signature, tracks, returns, Master chain, markers and " +
                  "scale are saved to your library."
                : "Devices, presets, routing, sends, colors and names are saved to " +
                  "your library.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        hint.Bind(TextBlock.ForegroundProperty, hint.GetResourceObservable("Nd.Brush.TextDim"));
        hint.Bind(TextBlock.FontSizeProperty, hint.GetResourceObservable("Nd.Font.Small"));
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Name:" },
                name,
                hint,
                clips,
                makeDefault,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { save, cancel },
                },
            },
        };
        // Selecting the suggested name on open means typing replaces it at once.
        Opened += (_, _) =>
        {
            name.Focus();
            name.SelectAll();
        };
    }

    /// <summary>Modal pick; null when cancelled or dismissed.</summary>
    public static async Task<Choice?> ShowAsync(
        Window owner, string title, string initial, bool project)
    {
        TemplateSaveDialog dialog = new(title, initial, project);
        await dialog.ShowDialog(owner);
        // Null here means the window closed without a successful Save.
        return dialog._result;
    }
}
