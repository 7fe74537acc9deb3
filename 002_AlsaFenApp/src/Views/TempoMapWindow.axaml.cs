/*
 * Edits the project's tempo map, showing one row per tempo point with beat, BPM, shape and Bezier
 * handle fields. Every edit goes out as a named command with JSON arguments through _vm.Execute,
 * and the window never writes to the model itself. Session.Changed calls Refresh, which reuses
 * cached rows keyed by point id, copies model values back into the controls, and rebuilds the
 * visible order only when the id sequence has changed. Drags on number fields open an undo gesture
 * from BeginGesture, which is disposed when the drag ends or the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views;

public sealed class TempoMapWindow : Window
{
    /// <summary>
    /// Holds the controls of one point so that Refresh can update their values in place instead of
    /// building them again on every change.
    /// </summary>
    private sealed record Row(StackPanel Panel, Controls.DragNumberBox Beat, Controls.DragNumberBox Bpm, ComboBox Shape, Grid Curve, Controls.DragNumberBox X1,
        Controls.DragNumberBox Y1, Controls.DragNumberBox X2, Controls.DragNumberBox Y2, Button Reset);
    /// <summary>
    /// Cached rows keyed by point id; entries are dropped only when the visible order is rebuilt.
    /// </summary>
    private readonly Dictionary<ulong, Row> _rows = [];
    /// <summary>
    /// Id sequence currently laid out in _points, compared against the model to decide whether to
    /// rebuild.
    /// </summary>
    private readonly List<ulong> _order = [];
    private readonly MainViewModel _vm;
    private readonly StackPanel _points = new() { Spacing = 4 };
    private readonly CheckBox _enabled = new() { Content = "Tempo automation" };
    /// <summary>
    /// True while Refresh writes model values into controls, so the check box and shape handlers do
    /// not echo those writes back as commands.
    /// </summary>
    private bool _refresh;
    private double _scale;
    /// <summary>
    /// The single open drag gesture, or null when none is in progress.
    /// </summary>
    private IDisposable? _gesture;
    private readonly NumericUpDown _beat = new() { Minimum = 0, Maximum = 1000000000, Increment = 1, Width = 110, Value = 0 };
    private readonly NumericUpDown _bpm = new() { Minimum = 20, Maximum = 999, Increment = 1, Width = 120, Value = 120 };

    public TempoMapWindow(MainViewModel vm)
    {
        _vm = vm;
        // Percent becomes a factor, e.g. 125 gives 1.25 and a minimum width of 512.5; Width and
        // Height are not scaled.
        _scale = vm.InterfaceScalePercent / 100.0;
        Title = "Tempo Map";
        Width = 430; Height = 390;
        MinWidth = 410 * _scale; MinHeight = 240 * _scale;
        var add = new Button { Content = "Add point", Name = "AddTempoPoint" };
        // Value is a nullable decimal, so an empty box falls back to beat 0 or 120 BPM before the
        // cast to double.
        add.Click += (_, _) => _vm.Execute("tempo.addPoint", new JsonObject { ["beat"] = (double)(_beat.Value ?? 0), ["bpm"] = (double)(_bpm.Value ?? 120) });
        var clear = new Button { Content = "Clear" };
        clear.Click += (_, _) => _vm.Execute("tempo.clear", null);
        _enabled.IsCheckedChanged += (_, _) => { if (!_refresh) _vm.Execute("tempo.setEnabled", new JsonObject { ["enabled"] = _enabled.IsChecked == true }); };
        var root = new Grid { Margin = new(12), RowDefinitions = new("Auto,Auto,*,Auto") };
        var top = new StackPanel(); top.Children.Add(_enabled); top.Children.Add(new TextBlock { Text = "Record + Automation Arm writes BPM movements here.", FontSize = 11, Margin = new(0, 4, 0, 0) });
        root.Children.Add(top);
        var header = new TextBlock { Text = "Beat                 BPM                → Next point", Margin = new(0, 8, 0, 5) }; Grid.SetRow(header, 1); root.Children.Add(header);
        var scroller = new ScrollViewer { Content = _points }; Grid.SetRow(scroller, 2); root.Children.Add(scroller);
        var add4 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new(0, 8, 0, 0) };
        add4.Children.Add(_beat); add4.Children.Add(_bpm); add4.Children.Add(add); add4.Children.Add(clear); Grid.SetRow(add4, 3); root.Children.Add(add4);
        Content = root;
        // Handlers are detached on close so the view model stops calling into this window, and any
        // open gesture is ended.
        vm.Session.Changed += Changed; vm.PropertyChanged += ScaleChanged; Closed += (_, _) => { vm.Session.Changed -= Changed; vm.PropertyChanged -= ScaleChanged; _gesture?.Dispose(); }; Refresh();
    }
    private void ScaleChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not nameof(MainViewModel.InterfaceScalePercent)) return;
        double next = _vm.InterfaceScalePercent / 100.0; MinWidth = 410 * next; MinHeight = 240 * next; _scale = next;
    }
    public static void ShowFor(Window owner, MainViewModel vm)
    {
        // Only one tempo window per owner: an existing one is brought forward instead of opening a
        // second.
        if (owner.OwnedWindows.OfType<TempoMapWindow>().FirstOrDefault() is { } existing) existing.Activate();
        else new TempoMapWindow(vm).Show(owner);
    }
    private void Changed(object? s,EventArgs e) => Refresh();
    private void Refresh()
    {
        _refresh = true; _enabled.IsChecked = _vm.TempoMapEnabled;
        var points = _vm.Session.Project.TempoMap.Points;
        foreach (var p in points)
        {
            if (!_rows.TryGetValue(p.Id, out var row))
            {
                // A point at beat 0 gets a disabled beat field and remove button; this is set once
                // when the row is built.
                var beat = new Controls.DragNumberBox { Minimum = 0, Maximum = 1000000000, Step = 0.25, FineStep = 0.01, Width = 92, IsEnabled = p.Beat > 0 };
                var bpm = new Controls.DragNumberBox { Minimum = 20, Maximum = 999, DefaultValue = 120, Step = 1, FineStep = .1, Width = 84 };
                var shape = new ComboBox { ItemsSource = Enum.GetValues<TempoShape>(), Width = 114, Name = "TempoShape" };
                // Guarded by _refresh because Refresh assigns SelectedItem, which raises this
                // event.
                shape.SelectionChanged += (_, _) => { if (!_refresh && shape.SelectedItem is TempoShape value) _vm.Execute("tempo.movePoint", new JsonObject { ["id"] = p.Id, ["shape"] = value.ToString() }); };
                beat.ValueChanging += (_, e) => _vm.Execute("tempo.movePoint", new JsonObject { ["id"] = p.Id, ["beat"] = e.Value });
                bpm.ValueChanging += (_, e) => _vm.Execute("tempo.movePoint", new JsonObject { ["id"] = p.Id, ["bpm"] = e.Value });
                foreach (var field in new Controls.DragNumberBox[] { beat, bpm })
                {
                    // Any leftover gesture is closed first, so at most one gesture is open at a
                    // time.
                    field.DragStarted += (_, _) => { _gesture?.Dispose(); _gesture = _vm.BeginGesture("Edit Tempo Point"); };
                    // Refreshes after the gesture is cleared because reordering is held back while
                    // a gesture is open.
                    field.DragCompleted += (_, _) => { _gesture?.Dispose(); _gesture = null; Refresh(); };
                }
                var remove = new Button { Content = Controls.Icons.Make(Controls.IconKind.Close, 10), IsEnabled = p.Beat > 0 }; remove.Click += (_, _) => _vm.Execute("tempo.removePoint", new JsonObject { ["id"] = p.Id });
                var curve = new Grid { ColumnDefinitions = new("*,*,*,*"), RowDefinitions = new("Auto,Auto"), Name = "TempoBezierFields" };
                var fields = new[] {
                    new Controls.DragNumberBox { Minimum=0,Maximum=100,Step=1,FineStep=.1,Name="TempoCurveX1" },
                    new Controls.DragNumberBox { Minimum=20,Maximum=999,Step=1,FineStep=.1,Name="TempoCurveBpm1" },
                    new Controls.DragNumberBox { Minimum=0,Maximum=100,Step=1,FineStep=.1,Name="TempoCurveX2" },
                    new Controls.DragNumberBox { Minimum=20,Maximum=999,Step=1,FineStep=.1,Name="TempoCurveBpm2" }
                };
                var names = new[] { "1 Time %", "1 BPM", "2 Time %", "2 BPM" };
                var keys = new[] { "control1X", "control1Bpm", "control2X", "control2Bpm" };
                for (int c = 0; c < fields.Length; c++)
                {
                    // Copies the loop index so each closure keeps its own field position.
                    int fieldIndex = c;
                    var field = fields[c];
                    var label = new TextBlock { Text = names[c], FontSize = 10 };
                    Grid.SetColumn(label, c); curve.Children.Add(label);
                    Grid.SetColumn(field, c); Grid.SetRow(field, 1); field.Margin = new(0, 2, 6, 0);
                    curve.Children.Add(field);
                    // Even positions are time handles shown in percent and sent as fractions, e.g.
                    // 40 becomes 0.4; odd positions are BPM values sent unchanged.
                    field.ValueChanging += (_, e) => _vm.Execute("tempo.setCurve", new JsonObject { ["id"] = p.Id, [keys[fieldIndex]] = fieldIndex % 2 == 0 ? e.Value / 100d : e.Value });
                    field.DragStarted += (_, _) => { _gesture?.Dispose(); _gesture = _vm.BeginGesture("Edit Tempo Bezier"); };
                    field.DragCompleted += (_, _) => { _gesture?.Dispose(); _gesture = null; Refresh(); };
                }
                var reset = new Button { Content = Controls.Icons.Make(Controls.IconKind.Curve, 10), Width = 30, Name = "ResetTempoCurve" };
                ToolTip.SetTip(reset, "Bezier / reset curve handles");
                reset.Click += (_, _) => _vm.Execute("tempo.setCurve", new JsonObject { ["id"] = p.Id, ["reset"] = true });
                var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }; line.Children.Add(beat); line.Children.Add(bpm); line.Children.Add(shape); line.Children.Add(reset); line.Children.Add(remove);
                var panel = new StackPanel { Spacing = 4 }; panel.Children.Add(line); panel.Children.Add(curve);
                row = new(panel, beat, bpm, shape, curve, fields[0], fields[1], fields[2], fields[3], reset);
                _rows[p.Id] = row;
            }
            row.Beat.Value = p.Beat;
            row.Bpm.Value = p.Bpm;
            row.Shape.SelectedItem = p.Shape;
            // Handle values depend on the next point's BPM; the last point uses its own BPM since
            // it has no successor.
            int index = points.IndexOf(p);
            var controls = p.Controls(index + 1 < points.Count ? points[index + 1].Bpm : p.Bpm);
            // Bezier fields are shown only when the shape is Bezier and a following point exists
            // to curve toward.
            row.Curve.IsVisible = p.Shape == TempoShape.Bezier && index + 1 < points.Count;
            // Time handles are stored as fractions and shown as percent, e.g. 0.25 displays as 25.
            row.X1.Value = controls.X1 * 100; row.Y1.Value = controls.Bpm1; row.X2.Value = controls.X2 * 100; row.Y2.Value = controls.Bpm2;
            row.Reset.IsEnabled = index + 1 < points.Count;
        }
        var order = points.Select(p => p.Id).ToArray();
        // Row order is rebuilt only between gestures, so a beat drag that reorders points does not
        // move panels under the pointer; the rebuild then runs on DragCompleted.
        if (_gesture is null && !_order.SequenceEqual(order))
        {
            _points.Children.Clear(); _order.Clear(); _order.AddRange(order);
            foreach (var id in order) _points.Children.Add(_rows[id].Panel);
            // Rows whose ids are gone from the model are discarded here, after their panels were
            // left out of the new layout.
            foreach (var id in _rows.Keys.Except(order).ToArray()) _rows.Remove(id);
        }
        // An empty or zero add-beat box is prefilled one bar past the last point, e.g. last point
        // at beat 16 in four beats per bar gives 20.
        if ((_beat.Value ?? 0) == 0 && points.Count > 0) _beat.Value = (decimal)(points[^1].Beat + _vm.Session.Project.TimeSignature.BeatsPerBar);
        _refresh = false;
    }
}
