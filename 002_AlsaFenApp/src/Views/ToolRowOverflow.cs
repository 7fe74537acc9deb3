using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;

namespace AlsaFen.App.Views;

/// <summary>Folds a toolbar's controls into a WrapPanel behind an anchored chevron when they
/// stop fitting — at full size, never squashed; restored (with their bindings) when the window
/// grows again.</summary>
internal sealed partial class ToolRowOverflow
{
    const double MoreWidth = 26;

    readonly StackPanel _row;
    readonly Button _more;
    readonly Control? _yield;
    readonly Control[] _order;
    readonly Func<double> _available;
    readonly Dictionary<Control, (Panel Home, Control[] Siblings)> _homes = new();
    readonly Dictionary<Control, double> _widths = new();
    readonly WrapPanel _menu;

    int _collapsed;
    public int Collapsed => _collapsed;

    public ToolRowOverflow(StackPanel row, Button more, IEnumerable<Control> order,
        Func<double> available, Control? yield = null)
    {
        _row = row;
        _more = more;
        _order = order.ToArray();
        _available = available;
        _yield = yield;
        _menu = new WrapPanel { ItemSpacing = row.Spacing, LineSpacing = 4, MaxWidth = 300 };
        _menu.Margin = new Thickness(2);
        foreach (var control in _order)
        {
            // Every ordered control must already have a Panel parent when this runs, or the cast
            // or null-forgiving access throws.
            var home = (Panel)control.Parent!;
            // The sibling snapshot is kept so a control can later go back to its original position
            // in its home panel.
            _homes[control] = (home, home.Children.ToArray());
        }

        // Keep the popup's DataContext in step with the row (which we borrow controls from).
        _menu.Bind(StyledElement.DataContextProperty, row.GetObservable(StyledElement.DataContextProperty));

        _more.IsVisible = false;
        _more.Flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight, Content = _menu };

        // Fitting runs after every row layout pass, so width changes are handled without separate
        // resize hooks.
        row.LayoutUpdated += (_, _) => Fit();
    }

    /// <summary>The control a flyout should anchor to: the control itself while it's on screen,
    /// the overflow chevron while it's folded away.</summary>
    public Control Anchor(Control control) =>
        TopLevel.GetTopLevel(control) != null ? control : _more;

    /// <summary>Desired width of a control wherever it currently lives, incl. its trailing gap.</summary>
    double Width(Control control)
    {
        // While a control sits in the menu, or is the hidden yield control, its desired size no
        // longer reflects the row, so the remembered row width is used.
        if (_widths.TryGetValue(control, out var memo) &&
            (_menu.Children.Contains(control) || (!control.IsVisible && control == _yield)))
            return memo; // trust the width last measured in the row
        // Each width includes the row spacing, e.g. 40 wide with spacing 6 counts as 46; a hidden
        // control counts as 0.
        return control.IsVisible ? control.DesiredSize.Width + _row.Spacing : 0;
    }
}
