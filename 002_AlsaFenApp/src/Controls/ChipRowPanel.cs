using System;
using Avalonia;
using Avalonia.Controls;

namespace AlsaFen.App.Controls;

/// <summary>
/// One line of chips: children are laid left to right with <see cref="Spacing"/> between them,
/// as many as fit. When not all of them fit, <see cref="Reserve"/> is kept free at the end (for
/// a "+N" button) and the rest are not shown. <see cref="ShownCount"/> and
/// <see cref="ShownExtent"/> tell the owner how many fitted and where the last one ends.
/// </summary>
public class ChipRowPanel : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<ChipRowPanel, double>(nameof(Spacing), 3);
    public static readonly StyledProperty<double> ReserveProperty =
        AvaloniaProperty.Register<ChipRowPanel, double>(nameof(Reserve));

    static ChipRowPanel() => AffectsMeasure<ChipRowPanel>(SpacingProperty, ReserveProperty);

    public double Spacing { get => GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public double Reserve { get => GetValue(ReserveProperty); set => SetValue(ReserveProperty, value); }

    /// <summary>How many chips the last measure fitted on the line.</summary>
    public int ShownCount { get; private set; }

    /// <summary>The right edge of the last chip shown.</summary>
    public double ShownExtent { get; private set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        double height = 0, total = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            height = Math.Max(height, child.DesiredSize.Height);
            total += (total > 0 ? Spacing : 0) + child.DesiredSize.Width;
        }
        // Everything fits: no room needs keeping for the overflow button.
        var limit = total <= availableSize.Width ? availableSize.Width : availableSize.Width - Reserve;
        int shown = 0;
        double extent = 0;
        foreach (var child in Children)
        {
            var right = extent + (shown > 0 ? Spacing : 0) + child.DesiredSize.Width;
            if (right > limit) break;
            extent = right;
            shown++;
        }
        ShownCount = shown;
        ShownExtent = extent;
        var width = double.IsInfinity(availableSize.Width) ? total : availableSize.Width;
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            var child = Children[i];
            if (i < ShownCount)
            {
                child.Arrange(new Rect(x, 0, child.DesiredSize.Width, finalSize.Height));
                x += child.DesiredSize.Width + Spacing;
            }
            else child.Arrange(new Rect(0, 0, 0, 0)); // past the line: listed by the "+N" flyout instead
        }
        return finalSize;
    }
}
