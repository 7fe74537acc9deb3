/*
 * Builds in code the visual for one browser item: a two-column grid holding an icon in a fixed
 * column and the item's name in the rest. Every displayed value comes from a binding on the
 * DataContext, so one tree fits whichever item it is attached to.
 */
using AlsaFen.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Timer = System.Threading.Timer;
using CheckBox = Avalonia.Controls.CheckBox;
using TextBox = Avalonia.Controls.TextBox;
using Point = Avalonia.Point;
using Size = Avalonia.Size;
using Icon = AlsaFen.App.Controls.Icon;

namespace AlsaFen.App.Views;

public partial class BrowserView : UserControl
{
    private static Control BuildBrowserItem()
    {
        // The 17-pixel column gives the 13-pixel icon 4 pixels of slack; the star column takes all
        // remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(17, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            Margin = new Thickness(2, 2, 2, 2)
        };

        var icon = new Icon
        {
            [!Icon.KindProperty] = new Binding("IconKind"),
            Width = 13,
            Height = 13,
            [!Icon.ForegroundProperty] = new Binding("IconBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        // Font size tracks the "Nd.Font.Header" resource at runtime, and names wider than their
        // column end in an ellipsis.
        var name = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DisplayName"),
            Margin = new Thickness(5, 0, 0, 0),
            [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("Nd.Font.Header"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        return grid;
    }
}
