/*
 * Builds in code two templates for a device box: a row for one mapping item and a four-column
 * panel to hold the items. Each builder takes an IServiceProvider, ignores it, and returns a new
 * control tree. The row's bindings name properties such as Label, Depth, Min and Max, which are
 * resolved against whatever item the row is bound to.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Views
{
    public partial class DeviceBox : UserControl
    {
        private partial class XamlClosure_8
        {
            // One mapping row: label, depth (or macro min/max) and a remove button.
            public static object Build_1(IServiceProvider serviceProvider)
            {
                var grid = new Grid();
                // The label takes the leftover width and the three Auto columns size to their
                // content, so long labels shrink while the fields keep their 52-pixel width.
                grid.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto");
                grid.ColumnSpacing = 3;
                grid.Margin = new Thickness(0, 1, 0, 1);

                var label = new TextBlock();
                grid.Children.Add(label);
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                // Font size follows the Nd.Font.Small resource through an observable, so it
                // updates if that resource changes.
                label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("Nd.Font.Small"));
                label.VerticalAlignment = VerticalAlignment.Center;
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                // The tooltip repeats the label so text cut off by the ellipsis can still be read
                // in full.
                label.Bind(ToolTip.TipProperty, new Binding("Label"));

                var depth = new DragNumberBox();
                grid.Children.Add(depth);
                // The depth field and the macro Min field share column 1, so the ShowDepth and
                // IsMacro bindings decide which of them is seen there.
                Grid.SetColumn(depth, 1);
                depth.Classes.Add("field");
                depth.Classes.Add("depth");
                depth.Bind(Visual.IsVisibleProperty, new Binding("ShowDepth"));
                depth.Width = 52;
                depth.Bind(DragNumberBox.ValueProperty, new Binding("Depth"));
                // Depth is fixed at -100 to 100, which the hint describes as a percentage of the
                // parameter's range with negative values inverting it.
                depth.Minimum = -100;
                depth.Maximum = 100;
                depth.Step = 0.5;
                depth.FineStep = 0.1;
                depth.DefaultValue = 50;
                Hint.SetText(depth, "Depth: how far the parameter moves (% of its range, negative — inverted). Drag, double-click, Enter or a digit types, Alt-click or Delete resets.");

                var macroMin = new DragNumberBox();
                grid.Children.Add(macroMin);
                Grid.SetColumn(macroMin, 1);
                macroMin.Classes.Add("field");
                macroMin.Classes.Add("macroMin");
                macroMin.Width = 52;
                macroMin.Bind(Visual.IsVisibleProperty, new Binding("IsMacro"));
                macroMin.Bind(DragNumberBox.ValueProperty, new Binding("Min"));
                // Unlike depth, the Min and Max limits come from the item's GlobalMin and
                // GlobalMax bindings instead of fixed numbers.
                macroMin.Bind(DragNumberBox.MinimumProperty, new Binding("GlobalMin"));
                macroMin.Bind(DragNumberBox.MaximumProperty, new Binding("GlobalMax"));
                macroMin.Step = 0.1;
                macroMin.FineStep = 0.01;
                ToolTip.SetTip(macroMin, "Min: target value at 0%");

                var macroMax = new DragNumberBox();
                grid.Children.Add(macroMax);
                Grid.SetColumn(macroMax, 2);
                macroMax.Classes.Add("field");
                macroMax.Classes.Add("macroMax");
                macroMax.Width = 52;
                macroMax.Bind(Visual.IsVisibleProperty, new Binding("IsMacro"));
                macroMax.Bind(DragNumberBox.ValueProperty, new Binding("Max"));
                macroMax.Bind(DragNumberBox.MinimumProperty, new Binding("GlobalMin"));
                macroMax.Bind(DragNumberBox.MaximumProperty, new Binding("GlobalMax"));
                macroMax.Step = 0.1;
                macroMax.FineStep = 0.01;
                ToolTip.SetTip(macroMax, "Max: target value at 100%");

                var removeButton = new Button();
                grid.Children.Add(removeButton);
                Grid.SetColumn(removeButton, 3);
                removeButton.Classes.Add("liveToggle");
                removeButton.Classes.Add("removeMapping");
                removeButton.Width = 16;
                removeButton.Padding = new Thickness(0, 0, 0, 0);
                Hint.SetText(removeButton, "Remove this mapping.");
                // The remove button shows only a close icon, and its hint text carries its
                // meaning.
                var icon = new Icon();
                removeButton.Content = icon;
                icon.Kind = IconKind.Close;

                return grid;
            }

            // Four-column items panel.
            public static object Build_2(IServiceProvider serviceProvider)
            {
                var panel = new UniformGrid();
                // Template priority lets a local value set later on the panel override the four
                // columns.
                panel.SetValue(UniformGrid.ColumnsProperty, 4, BindingPriority.Template);
                return panel;
            }
        }
    }
}
