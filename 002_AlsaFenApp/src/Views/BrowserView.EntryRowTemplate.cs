/*
 * Builds the visual tree for one browser entry row in code: a five-column grid holding an expander
 * glyph, a format badge, the name and path, a BPM badge and a trailing strip with detail text, a
 * similarity button and a status icon. Every per-entry value comes from a binding by property name
 * against the row's DataContext, so one tree serves any entry. Most parts also bind their
 * visibility to boolean flags. Fonts and brushes come from resource observables, so they follow
 * theme resource changes. Only the expander glyph is registered in the given name scope.
 */
using Avalonia.Controls.Primitives;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;

namespace AlsaFen.App.Views;

public partial class BrowserView : UserControl
{
    // ── Browser UI ───────────────────────────────────────────────────────────
    private static Control BuildEntryRow(INameScope scope)
    {
        // Only the name column is star-sized, so it takes whatever width the four Auto columns
        // leave, and its text trims instead of pushing the badges out of the row.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto") };
        row.Bind(ToolTip.TipProperty, new Binding("FullPath"));
        // Nesting depth is shown through the bound IndentMargin, so each item sets its own indent
        // and the template stays the same.
        row.Bind(Layoutable.MarginProperty, new Binding("IndentMargin"));

        // A transparent background makes the whole 14-pixel strip hit-testable, and stretching it
        // vertically makes it clickable over the full row height, not just over the small icon.
        var expanderGlyph = new Border
        {
            Name = "ExpanderGlyph",
            Width = 14,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        row.Children.Add(expanderGlyph);
        // Registering the glyph makes it findable by this name through the scope passed in; it is
        // the only element registered here.
        scope.Register("ExpanderGlyph", expanderGlyph);
        Grid.SetColumn(expanderGlyph, 0);
        expanderGlyph.Classes.Add("browserExpander");
        // When HasChildren is false the glyph is hidden and its Auto column shrinks to zero width.
        expanderGlyph.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));

        var expanderIcon = new Icon { Width = 10, Height = 10 };
        expanderGlyph.Child = expanderIcon;
        expanderIcon.Bind(Icon.KindProperty, new Binding("ExpanderIcon"));
        // The resource key is resolved from the icon's place in the tree, and the brush updates if
        // that resource changes.
        expanderIcon.Bind(Icon.ForegroundProperty, expanderIcon.GetResourceObservable("Nd.Brush.TextDim"));

        var formatBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        };
        row.Children.Add(formatBadge);
        Grid.SetColumn(formatBadge, 1);
        formatBadge.Classes.Add("browserFormat");
        formatBadge.Bind(Visual.IsVisibleProperty, new Binding("HasFormat"));

        var formatText = new TextBlock();
        formatBadge.Child = formatText;
        formatText.Bind(TextBlock.TextProperty, new Binding("FormatLabel"));

        var namePanel = new StackPanel
        {
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(namePanel);
        Grid.SetColumn(namePanel, 2);

        // Ellipsis trimming only takes effect because the star column bounds this text's width.
        var nameText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        namePanel.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.FontSizeProperty, nameText.GetResourceObservable("Nd.Font.Header"));

        var pathText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        namePanel.Children.Add(pathText);
        pathText.Bind(TextBlock.TextProperty, new Binding("FullPath"));
        pathText.Bind(TextBlock.FontSizeProperty, pathText.GetResourceObservable("Nd.Font.Small"));
        pathText.Bind(TextBlock.ForegroundProperty, pathText.GetResourceObservable("Nd.Brush.TextDim"));
        // The path line under the name appears only when ShowPath is true; the full path is always
        // available in the row tooltip.
        pathText.Bind(Visual.IsVisibleProperty, new Binding("ShowPath"));

        var bpmBadge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(bpmBadge);
        Grid.SetColumn(bpmBadge, 3);
        bpmBadge.Bind(Border.BackgroundProperty, bpmBadge.GetResourceObservable("Nd.Brush.ActiveTrack"));
        bpmBadge.Bind(Visual.IsVisibleProperty, new Binding("HasBpm"));

        var bpmText = new TextBlock { FontWeight = FontWeight.SemiBold };
        bpmBadge.Child = bpmText;
        bpmText.Bind(TextBlock.TextProperty, new Binding("BpmLabel"));
        bpmText.Bind(TextBlock.FontSizeProperty, bpmText.GetResourceObservable("Nd.Font.Small"));
        bpmText.Bind(TextBlock.ForegroundProperty, bpmText.GetResourceObservable("Nd.Brush.Accent"));

        var trailingPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(trailingPanel);
        Grid.SetColumn(trailingPanel, 4);

        // MaxWidth of 90 caps the detail text, so the Auto trailing column cannot grow without
        // limit and squeeze the name column.
        var detailText = new TextBlock
        {
            MaxWidth = 90,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        trailingPanel.Children.Add(detailText);
        detailText.Bind(TextBlock.TextProperty, new Binding("DetailText"));
        detailText.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        detailText.Bind(TextBlock.FontSizeProperty, detailText.GetResourceObservable("Nd.Font.Small"));
        detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("Nd.Brush.TextDim"));

        var similarButton = new Button
        {
            Padding = new Thickness(3, 0, 3, 0),
            Margin = new Thickness(2, 0, 0, 0),
            Content = "≈",
        };
        trailingPanel.Children.Add(similarButton);
        // These style classes let the application styles target this button.
        similarButton.Classes.Add("tb");
        similarButton.Classes.Add("browserSimilarity");
        similarButton.Bind(TemplatedControl.FontSizeProperty, similarButton.GetResourceObservable("Nd.Font.Body"));
        // The tooltip is a fixed string set directly, unlike the row tooltip, which is bound to
        // FullPath.
        ToolTip.SetTip(similarButton, "Find similar samples (AI acoustic analysis)");
        similarButton.Bind(Visual.IsVisibleProperty, new Binding("CanFindSimilar"));

        var statusIcon = new Icon { Margin = new Thickness(2, 0, 0, 0) };
        trailingPanel.Children.Add(statusIcon);
        statusIcon.Bind(Icon.KindProperty, new Binding("StatusIcon"));
        statusIcon.Bind(Visual.IsVisibleProperty, new Binding("HasStatusIcon"));
        statusIcon.Bind(Icon.ForegroundProperty, statusIcon.GetResourceObservable("Nd.Brush.TextDim"));

        // Until the row receives a DataContext, its bindings have no source and supply no values.
        return row;
    }
}
