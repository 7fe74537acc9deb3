/*
 * Builds the header control for an automation lane row: a top-bordered container holding a
 * left-aligned button whose label, enabled state, "on" style class and Tag all come from bindings
 * on the lane's data context.
 */
using Avalonia.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public partial class TrackHeaderView : UserControl
{
    /// <summary>
    /// Header row of an automation lane: a button showing the lane's label that selects its target.
    /// </summary>
    private static Control BuildAutomationLaneHeader()
    {
        // Only the top edge is drawn, 1 unit thick, so stacked lane headers show a single dividing
        // line between them.
        var border = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        // The height is bound to the data context's Height value instead of being sized to the
        // button.
        border.Bind(Layoutable.HeightProperty, new Binding("Height"));
        // The brush comes from the "Nd.Brush.Border" resource as an observable, so it follows
        // resource changes.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Nd.Brush.Border"));

        var button = new Button();
        border.Child = button;
        button.Classes.Add("tb");
        // The "on" class follows IsTargetSelected so styles can mark the selected target, and Tag
        // carries the bound Target object.
        button.BindClass("on", new Binding("IsTargetSelected"), null!);
        button.Bind(Control.TagProperty, new Binding("Target"));
        button.Bind(InputElement.IsEnabledProperty, new Binding("CanSelectTarget"));
        button.Margin = new Thickness(10, 3, 8, 3);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        Hint.SetText(button, "Automation lane. Click to select its target; edit its points on the matching row to the right.");

        var label = new TextBlock();
        button.Content = label;
        Localization.SetRaw(label, true);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("Nd.Font.Small"));
        // Long labels are trimmed with an ellipsis instead of widening the header.
        label.TextTrimming = TextTrimming.CharacterEllipsis;

        return border;
    }
}
