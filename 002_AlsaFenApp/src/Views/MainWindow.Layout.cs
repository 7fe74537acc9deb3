/*
 * Refits the transport on resize and measures each transport item for fitting.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace AlsaFen.App.Views;

public partial class MainWindow
{
    private void OnTransportSizeChanged(object? _, SizeChangedEventArgs __)
    {
        FitTransport();
    }

    /// <summary>
    /// Overflowed items use their recorded width (0 if none); items in the bar use their desired
    /// width plus 4.
    /// </summary>
    private double TransportItemWidth(Control control) =>
        _transportOverflow.Children.Contains(control)
            ? _transportWidths.GetValueOrDefault(control)
            : control.DesiredSize.Width + 4;
}
