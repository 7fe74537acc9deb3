/*
 * Builds in code the controls that serve as item templates for the device box: a pad cell showing
 * name, note, status and solo/mute markers, uniform grids for pads and for a one-row parameter
 * strip, compact knobs, and a wrapping knob panel. Each builder returns a new control whose
 * bindings name no source, so they resolve against whatever DataContext the hosting items control
 * gives each item. Font sizes and brushes come from theme resources through observables, so they
 * follow resource changes after creation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Views;

public partial class DeviceBox : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Binding to the resource observable, rather than reading the resource once, makes the
    /// property update whenever the resource for this key changes or resolves differently in the
    /// target's tree.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static Control BuildPadCell()
    {
        var border = new Border
        {
            Height = 36,
            Margin = new Thickness(1, 1, 1, 1)
        };
        border.Classes.Add("pad");
        // Each bound flag adds or removes a style class on the border, so pad styles can target
        // states such as pad.selected or pad.muted without code here.
        border.BindClass("selected", new Binding("IsSelected"), null);
        border.BindClass("loaded", new Binding("IsLoaded"), null);
        border.BindClass("muted", new Binding("IsMuted"), null);
        Hint.SetText(border, "Pad: click to play and select, drop an audio file or a Drum Synth preset to load, drag onto another pad to swap, right-click to add a synthesized drum and for other options.");

        // The star row gives the name all height left after the footer, and the Auto row sizes the
        // footer to its caption text.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = new Thickness(3, 2, 3, 2)
        };
        border.Child = grid;

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(name, TextBlock.FontSizeProperty, "Nd.Font.Small");
        name.Classes.Add("padName");
        grid.Children.Add(name);

        // The star column lets the note name take the free width while the flags panel sits at the
        // right edge at its natural size.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        Grid.SetRow(footer, 1);
        grid.Children.Add(footer);

        var note = new TextBlock();
        note.Bind(TextBlock.TextProperty, new Binding("NoteName"));
        BindResource(note, TextBlock.FontSizeProperty, "Nd.Font.Caption");
        note.Classes.Add("padNote");
        footer.Children.Add(note);

        var flags = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        };
        Grid.SetColumn(flags, 1);
        footer.Children.Add(flags);

        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        BindResource(status, TextBlock.FontSizeProperty, "Nd.Font.Caption");
        status.Classes.Add("padNote");
        flags.Children.Add(status);

        // These markers are fixed letters, and only their visibility is bound, so the footer shows
        // nothing for a pad that is neither soloed nor muted.
        var solo = new TextBlock { Text = "S" };
        BindResource(solo, TextBlock.FontSizeProperty, "Nd.Font.Caption");
        solo.Bind(Visual.IsVisibleProperty, new Binding("IsSoloed"));
        BindResource(solo, TextBlock.ForegroundProperty, "Nd.Brush.Range");
        flags.Children.Add(solo);

        var mute = new TextBlock { Text = "M" };
        BindResource(mute, TextBlock.FontSizeProperty, "Nd.Font.Caption");
        mute.Bind(Visual.IsVisibleProperty, new Binding("IsMuted"));
        BindResource(mute, TextBlock.ForegroundProperty, "Nd.Brush.ControlOn");
        flags.Children.Add(mute);

        return border;
    }

    private static Control BuildPadGrid()
    {
        var grid = new UniformGrid();
        // Only the column count is bound, and the grid derives rows from the item count; for
        // example, 16 pads with PadColumns 4 give 4 rows.
        grid.Bind(UniformGrid.ColumnsProperty, new Binding("PadColumns"));
        return grid;
    }

    private static Control BuildCompactKnob()
    {
        var cell = new ParamCell();
        cell.Classes.Add("compact");
        cell.Variant = ParamVariant.SmallKnob;
        return cell;
    }

    private static Control BuildParamStrip()
    {
        var grid = new UniformGrid();
        // Fixing one row at Template priority keeps the strip horizontal while a local value can
        // still override it.
        grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        grid.Bind(UniformGrid.ColumnsProperty, new Binding("ParameterColumns"));
        return grid;
    }

    private static Control BuildLabeledKnob()
    {
        var cell = new ParamCell();
        cell.Classes.Add("compact");
        cell.Variant = ParamVariant.SmallKnob;
        // The fixed width of 48 gives labeled knobs equal slots, so they line up when the wrap
        // panel breaks them into rows.
        cell.Width = 48;
        cell.Bind(ParamCell.LabelProperty, new Binding("Label"));
        return cell;
    }

    private static Control BuildKnobWrapPanel()
    {
        var panel = new WrapPanel();
        // Horizontal orientation places knobs left to right and starts a new row when the
        // available width runs out.
        panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }
}
