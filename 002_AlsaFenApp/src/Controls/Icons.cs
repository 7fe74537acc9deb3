using Avalonia.Controls;
using Avalonia.Media;

namespace AlsaFen.App.Controls;

/// <summary>Factory helpers for <see cref="Icon"/> glyphs and icon+text content.</summary>
public static class Icons
{
    /// <summary>
    /// Size sets both width and height, so the glyph is always square; a null foreground leaves the
    /// icon's own brush in place.
    /// </summary>
    public static Icon Make(IconKind kind, double size = 10, IBrush? foreground = null)
    {
        var icon = new Icon { Kind = kind, Width = size, Height = size };
        if (foreground != null) icon.Foreground = foreground;
        return icon;
    }

    /// <summary>Checkmark icon at the default size.</summary>
    public static Icon Check() => Make(IconKind.Check);

    /// <summary>
    /// The text column is star-sized so it takes the leftover width and trims with an ellipsis,
    /// while the icon column keeps its natural width.
    /// </summary>
    public static Grid WithText(IconKind kind, string text, bool iconAfter = false, double size = 10)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(iconAfter ? "*,Auto" : "Auto,*"), ColumnSpacing = 4, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var label = new TextBlock { Text = text, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var icon = Make(kind, size);
        Grid.SetColumn(label, iconAfter ? 0 : 1);
        Grid.SetColumn(icon, iconAfter ? 1 : 0);
        grid.Children.Add(label);
        grid.Children.Add(icon);
        return grid;
    }

    /// <summary>Set a button's content to text + icon; if already built with the same icon, only update the label.</summary>
    public static void SetText(ContentControl control, IconKind kind, string text, bool iconAfter = false, double size = 10)
    {
        // Reuse needs both an Icon of the same kind and a TextBlock; any other content, including
        // a plain string, gets replaced by a fresh grid.
        if (control.Content is Grid grid
            && grid.Children.OfType<Icon>().FirstOrDefault() is { } existing && existing.Kind == kind
            && grid.Children.OfType<TextBlock>().FirstOrDefault() is { } label)
            label.Text = text;
        else control.Content = WithText(kind, text, iconAfter, size);
    }

    /// <summary>The text of a string or icon+text content.</summary>
    public static string? TextOf(object? content) => content switch
    {
        string s => s,
        TextBlock t => t.Text,
        Panel p => p.Children.OfType<TextBlock>().FirstOrDefault()?.Text,
        _ => null,
    };
}
