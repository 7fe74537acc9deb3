using System;
using System.Linq;
using Avalonia.Controls;

namespace AlsaFen.App.Views;

public partial class MainWindow
{
    private bool _fittingTransport;

    /// <summary>
    /// Moves the transport bar's secondary controls into the More flyout when the bar is too narrow
    /// for them, and back to their own places when room returns. The first control of
    /// <see cref="_transportSecondary"/> is the first to leave and the last to come back.
    /// </summary>
    private void FitTransport()
    {
        if (_fittingTransport || _transportSecondary.Length == 0) return;
        var available = TransportGrid.Bounds.Width;
        if (available <= 0) return;
        _fittingTransport = true;
        try
        {
            double Needed()
            {
                var total = 0.0;
                foreach (var panel in new Panel[] { TransportLeft, TransportCenter, TransportRight, TransportEdge })
                    foreach (var child in panel.Children)
                        if (child.IsVisible && !ReferenceEquals(child, TransportMoreButton))
                            total += TransportItemWidth(child);
                return total + (_transportCollapsed > 0 ? TransportMoreWidth : 0);
            }

            // Overflowing: move controls out in list order until the rest fits.
            while (_transportCollapsed < _transportSecondary.Length && Needed() > available)
            {
                var control = _transportSecondary[_transportCollapsed];
                _transportWidths[control] = control.DesiredSize.Width + TransportSpacing;
                if (control.Parent is Panel home) home.Children.Remove(control);
                _transportOverflow.Children.Add(control);
                _transportCollapsed++;
            }

            // Room to spare: bring controls back, the last moved out first, while the next one fits.
            while (_transportCollapsed > 0)
            {
                var control = _transportSecondary[_transportCollapsed - 1];
                var width = _transportWidths.GetValueOrDefault(control);
                var after = Needed() - (_transportCollapsed == 1 ? TransportMoreWidth : 0);
                if (after + width > available) break;
                _transportOverflow.Children.Remove(control);
                Restore(control);
                _transportCollapsed--;
            }
            TransportMoreButton.IsVisible = _transportCollapsed > 0;
        }
        finally
        {
            _fittingTransport = false;
        }
    }

    /// <summary>Puts a control back into its home panel, before the first of its original later
    /// siblings that is still there.</summary>
    private void Restore(Control control)
    {
        if (!_transportHomes.TryGetValue(control, out var home)) return;
        var order = Array.IndexOf(home.Siblings, control);
        var index = home.Home.Children.Count;
        for (var i = order + 1; i < home.Siblings.Length; i++)
        {
            var at = home.Home.Children.IndexOf(home.Siblings[i]);
            if (at >= 0) { index = at; break; }
        }
        home.Home.Children.Insert(index, control);
    }

    /// <summary>Adds a plain entry that runs <paramref name="action"/> to a submenu.</summary>
    private static void AddItem(MenuItem parent, string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        parent.Items.Add(item);
    }
}
