/*
 * Builds the browser's tile grid and tag chip controls in code rather than markup, as four static
 * factories that each return a new control. The tile and chip bind by property name (Title,
 * Format, IsOn and so on) against whatever data context they receive. Themed sizes and brushes
 * come from resource observables, so they update when the resources change. The panels' fixed
 * values are set at template priority, so a local value set later still wins.
 */
using Avalonia.Controls.Primitives;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;

namespace AlsaFen.App.Views;

public partial class BrowserView : UserControl
{
    // Items panel for the tile grid: fixed-size cells that wrap.
    private static Control BuildTilePanel()
    {
        var panel = new WrapPanel();
        // WrapPanel gives every child this 160 by 140 cell whatever the child's own desired size,
        // so tiles line up in even columns.
        panel.SetValue(WrapPanel.ItemWidthProperty, 160d, BindingPriority.Template);
        panel.SetValue(WrapPanel.ItemHeightProperty, 140d, BindingPriority.Template);
        return panel;
    }

    // One library tile: picture with a format badge, title row with a
    // keyswitch marker, and a dimmed subtitle line.
    private static Control BuildTile()
    {
        // The picture row is star-sized, so it gets what is left of the 140 height after the two
        // auto-sized text rows are measured.
        var tile = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto,Auto"),
            Margin = new Thickness(1, 2, 1, 2),
        };
        tile.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

        var picture = new PluginTilePicture();
        picture.Bind(PluginTilePicture.TypeIdProperty, new Binding("TypeId"));
        picture.Bind(PluginTilePicture.InitialsProperty, new Binding("Initials"));

        var formatText = new TextBlock();
        formatText.Bind(TextBlock.TextProperty, new Binding("Format"));
        var format = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(3),
            Child = formatText,
        };
        format.Classes.Add("browserFormat");

        // A plain Panel stacks its children in one cell; the badge is added after the picture, so
        // it draws on top, pinned to the top-right corner.
        var pictureHost = new Panel();
        pictureHost.Children.Add(picture);
        pictureHost.Children.Add(format);

        var pictureBorder = new Border { Child = pictureHost };
        Grid.SetRow(pictureBorder, 0);
        pictureBorder.Classes.Add("browserPicture");
        tile.Children.Add(pictureBorder);

        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 3, 0, 0),
        };
        Grid.SetRow(titleRow, 1);

        // Ellipsis trimming keeps a long title inside the fixed tile width instead of widening or
        // wrapping.
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.FontSizeProperty, title.GetResourceObservable("Nd.Font.Title"));
        titleRow.Children.Add(title);

        var keys = new Icon
        {
            Kind = IconKind.Keys,
            Margin = new Thickness(2, 0, 0, 0),
        };
        // The Auto column shrinks to nothing while the icon is hidden, leaving the whole row to
        // the title.
        Grid.SetColumn(keys, 1);
        keys.Bind(Visual.IsVisibleProperty, new Binding("HasKeys"));
        keys.Bind(Icon.ForegroundProperty, keys.GetResourceObservable("Nd.Brush.TextDim"));
        titleRow.Children.Add(keys);

        tile.Children.Add(titleRow);

        var subtitle = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetRow(subtitle, 2);
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(TextBlock.FontSizeProperty, subtitle.GetResourceObservable("Nd.Font.Small"));
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("Nd.Brush.TextDim"));
        tile.Children.Add(subtitle);

        return tile;
    }

    // Items panel for the tag chips.
    private static Control BuildChipRowPanel()
    {
        var panel = new ChipRowPanel();
        panel.SetValue(ChipRowPanel.SpacingProperty, 3d, BindingPriority.Template);
        panel.SetValue(ChipRowPanel.ReserveProperty, 34d, BindingPriority.Template);
        return panel;
    }

    // One toggleable tag chip.
    private static Control BuildTagChip()
    {
        var chip = new Button
        {
            Padding = new Thickness(5, 0, 5, 0),
            MinHeight = 18,
        };
        chip.Classes.Add("tb");
        chip.Classes.Add("tagChip");
        // Adds the "on" class while IsOn is true and removes it when false, so styles can restyle
        // the chip without any code.
        chip.BindClass("on", new Binding("IsOn"), null);
        chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
        chip.Bind(TemplatedControl.FontSizeProperty, chip.GetResourceObservable("Nd.Font.Small"));
        return chip;
    }
}
