/*
 * Lists the project's grooves and edits the selected one by sending named commands through the
 * view model's Execute ("groove.add", "groove.update", "groove.extract" and others) rather than
 * changing the model directly. Each session change runs Refresh, which rebuilds the list text and
 * restores a selection, then ShowSelected copies the chosen groove into the editor controls and
 * the graph. A shared _refreshing flag is raised during those copies so the controls' change
 * handlers don't send the values back as commands. GrooveGraph only draws whichever groove the
 * window hands it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using OwnerWindow = Avalonia.Controls.Window;
using AlsaFen.Core.Model;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views;

/// <summary>
/// Stage 17: The project's groove pool — the named timing/velocity templates MIDI
/// clips point at, each a step grid of timing offsets and accents, plus three
/// amounts: how strongly to quantize to the groove first, how much of its
/// timing/accent to apply, and a humanising random wobble on top. One pool per
/// session. Notes play the groove when a clip references one (rebuilt on the
/// engine side); edits here — or extracting a groove from any clip — are one
/// undo step.
/// </summary>
public sealed class GroovePoolWindow : OwnerWindow
{
    /// <summary>The step intervals a groove cycles through, in beats.</summary>
    private static readonly double[] BaseValues =
        { 0.125, 0.25, 0.5, 1.0, 1.0 / 6.0, 1.0 / 3.0 };

    private readonly MainViewModel _vm;
    private readonly ListBox _list;
    private readonly ComboBox _factory;
    private readonly TextBox _name;
    private readonly ComboBox _base;
    private readonly DragNumberBox _quantize;
    private readonly DragNumberBox _timing;
    private readonly DragNumberBox _random;
    private readonly DragNumberBox _velocity;
    private readonly DragNumberBox _amount;
    private readonly GrooveGraph _graph;
    private readonly StackPanel _editor;
    /// <summary>
    /// Shared by all five number boxes: set when a drag starts, disposed and cleared when it
    /// completes or when the window closes.
    /// </summary>
    private IDisposable? _gesture;
    /// <summary>
    /// True while Refresh or ShowSelected write model values into controls; every change handler
    /// checks it so those writes are not echoed back as commands.
    /// </summary>
    private bool _refreshing;

    private GroovePoolWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = "Groove Pool";
        Width = 760;
        Height = 420;
        MinWidth = 640;
        MinHeight = 340;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Bound to a resource observable rather than read once, so the background follows theme
        // changes.
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        _list = new ListBox { Name = "GrooveList", MinWidth = 200 };

        _factory = new ComboBox
        {
            Name = "FactoryGrooveBox",
            MinWidth = 180,
            ItemsSource = AlsaFen.Core.Model.FactoryGrooves.All.Select(g => g.Name).ToList(),
        };
        // Preselects the first factory groove for Add; if the factory list were empty,
        // SelectedItem is null and Add does nothing.
        _factory.SelectedIndex = 0;
        var add = Button("AddGrooveButton", "Add", () =>
        {
            if (_factory.SelectedItem is string factory)
            {
                // Execute's JSON result carries the new groove's id, which Select uses to move the
                // list onto it.
                Select(_vm.Execute("groove.add", new JsonObject { ["name"] = factory }));
            }
        }, "Add the chosen factory groove to the pool.");
        var extract = Button("ExtractGrooveButton", "Extract from Clip", Extract,
            "Take the groove of the selected clip: the notes of a MIDI clip or the hits of an audio clip (one bar of 16ths).");
        var remove = Button("RemoveGrooveButton", "Remove", () =>
        {
            if (Selected is { } g)
            {
                _vm.Execute("groove.remove", new JsonObject { ["id"] = g.Id });
            }
        }, "Remove the groove from the pool and from the clips that use it.");
        var toolbar = Row(_factory, add, extract, remove);

        // Boxes show percentages; Step moves whole units and FineStep tenths, with fallback passed
        // through as DefaultValue.
        static DragNumberBox Number(string name, double min, double max, double fallback) => new()
        {
            Name = name,
            Classes = { "field" },
            Width = 70,
            Minimum = min,
            Maximum = max,
            Step = 1,
            FineStep = 0.1,
            DefaultValue = fallback,
        };

        _name = new TextBox { Name = "GrooveNameBox", Width = 180 };
        // Rename runs on both focus loss and Enter; it skips unchanged names, so pressing Enter
        // then leaving the box sends one command.
        _name.LostFocus += (_, _) => Rename();
        _name.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Rename();
            }
        };
        // Labels must stay in the same order as BaseValues, since the handler below and
        // ShowSelected map between them by index; index 4, "1/16T", is 1/6 of a beat.
        _base = new ComboBox
        {
            Name = "GrooveBaseBox",
            Width = 90,
            ItemsSource = new[] { "1/32", "1/16", "1/8", "1/4", "1/16T", "1/8T" },
        };
        _base.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when ShowSelected found no matching base; the check keeps
            // BaseValues from being indexed with -1.
            if (!_refreshing && Selected is { } g && _base.SelectedIndex >= 0)
            {
                Update(g, "base", BaseValues[_base.SelectedIndex]);
            }
        };

        _quantize = Number("GrooveQuantize", 0, 100, 0);
        _timing = Number("GrooveTiming", 0, 150, 100);
        _random = Number("GrooveRandom", 0, 100, 0);
        _velocity = Number("GrooveVelocity", 0, 100, 0);
        _amount = Number("GrooveAmount", 0, 130, 100);
        // Scale 100 turns the displayed percent into the model's fraction: 75 becomes 0.75.
        Hook(_quantize, "quantize", 100);
        Hook(_timing, "timing", 100);
        Hook(_random, "random", 100);
        Hook(_velocity, "velocity", 100);
        // The global amount belongs to the project, not the selected groove, so it goes through
        // its own command and is not inside _editor; it stays editable when the pool is empty.
        _amount.ValueChanging += (_, e) =>
        {
            if (!_refreshing)
            {
                _vm.Execute("groove.setAmount", new JsonObject { ["amount"] = e.Value / 100 });
            }
        };
        _amount.DragStarted += (_, _) => _gesture = _vm.BeginGesture("Groove Amount");
        _amount.DragCompleted += (_, _) => { _gesture?.Dispose(); _gesture = null; };

        ToolTip.SetTip(_quantize, "Pull notes to the groove's grid first, 0..100 %.");
        ToolTip.SetTip(_timing, "How much of the groove's timing is applied, 0..150 %.");
        ToolTip.SetTip(_random, "Humanised timing, up to a quarter of a step, 0..100 %.");
        ToolTip.SetTip(_velocity, "How much the groove's accents change velocities, 0..100 %.");
        ToolTip.SetTip(_amount, "Global amount: scales every groove, 0..130 %.");

        _graph = new GrooveGraph { Name = "GrooveGraph", Height = 90 };
        // Four columns of label-over-control pairs: labels in row 0, controls in row 1.
        var grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("Auto,Auto,Auto,Auto"),
            RowDefinitions = RowDefinitions.Parse("Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 2,
        };
        void Field(string label, Control control, int column)
        {
            var l = new TextBlock { Text = label, FontSize = 10 };
            Grid.SetColumn(l, column);
            grid.Children.Add(l);
            Grid.SetColumn(control, column);
            Grid.SetRow(control, 1);
            grid.Children.Add(control);
        }
        Field("Quantize %", _quantize, 0);
        Field("Timing %", _timing, 1);
        Field("Random %", _random, 2);
        Field("Velocity %", _velocity, 3);

        _editor = new StackPanel { Spacing = 8 };
        _editor.Children.Add(Row(
            new TextBlock { Text = "Name", VerticalAlignment = VerticalAlignment.Center }, _name,
            new TextBlock { Text = "Base", VerticalAlignment = VerticalAlignment.Center }, _base));
        _editor.Children.Add(_graph);
        _editor.Children.Add(grid);

        var intro = new TextBlock
        {
            Text = "Choose a groove for a MIDI clip in the Clip panel (Groove). Notes play moved "
                + "and accented; Commit writes the groove into them.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 10,
        };
        intro.Bind(TextBlock.ForegroundProperty, intro.GetResourceObservable("Nd.Brush.TextDim"));
        var side = new StackPanel { Spacing = 10, Margin = new Thickness(12, 0, 0, 0) };
        side.Children.Add(_editor);
        side.Children.Add(Row(
            new TextBlock { Text = "Global Amount %", VerticalAlignment = VerticalAlignment.Center }, _amount));
        side.Children.Add(intro);

        // The list takes a fixed 220 px column and the editor side the remaining width.
        var split = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("220,*"), Margin = new Thickness(12, 0, 12, 12) };
        split.Children.Add(_list);
        Grid.SetColumn(side, 1);
        split.Children.Add(side);

        var dock = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        dock.Children.Add(toolbar);
        dock.Children.Add(split);
        Content = dock;

        // Only user selection changes show a groove here; Refresh suppresses this and calls
        // ShowSelected itself afterwards.
        _list.SelectionChanged += (_, _) =>
        {
            if (!_refreshing)
            {
                ShowSelected();
            }
        };
        vm.Session.Changed += Changed;
        // Unsubscribing stops the session from calling Refresh on a closed window; disposing
        // closes a gesture left open by a drag interrupted by closing.
        Closed += (_, _) =>
        {
            vm.Session.Changed -= Changed;
            _gesture?.Dispose();
        };
        Refresh();
    }

    /// <summary>
    /// Maps the list index straight into Grooves, relying on the list being built from Grooves in
    /// the same order; an index out of range gives null.
    /// </summary>
    private GrooveModel? Selected =>
        _list.SelectedIndex >= 0 && _list.SelectedIndex < _vm.Session.Project.Grooves.Count
            ? _vm.Session.Project.Grooves[_list.SelectedIndex]
            : null;

    private void Changed(object? sender, EventArgs e) => Refresh();

    private void Refresh()
    {
        _refreshing = true;
        try
        {
            int index = _list.SelectedIndex;
            var grooves = _vm.Session.Project.Grooves;
            _list.ItemsSource = grooves
                .Select(g => $"{g.Name}  ·  {g.Steps} × {BaseLabel(g.Base)}").ToList();
            // Keeps the previous position where possible: index 3 with two grooves left becomes 1,
            // no prior selection (-1) becomes 0, and an empty pool gives -1.
            _list.SelectedIndex = grooves.Count == 0 ? -1 : Math.Clamp(index < 0 ? 0 : index, 0, grooves.Count - 1);
            _amount.Value = _vm.Session.Project.GrooveAmount * 100;
        }
        finally
        {
            _refreshing = false;
        }
        // Runs after the flag is lowered because ShowSelected manages the flag itself; it also
        // runs for an empty pool so the editor gets disabled.
        ShowSelected();
    }

    private void ShowSelected()
    {
        _refreshing = true;
        try
        {
            var g = Selected;
            _editor.IsEnabled = g is not null;
            _graph.Groove = g;
            if (g is null)
            {
                return;
            }
            // Leaves the text alone while the user is typing in the name box, so a refresh
            // mid-edit doesn't overwrite it.
            if (!_name.IsFocused)
            {
                _name.Text = g.Name;
            }
            // Compares with a tolerance because the triplet bases are inexact fractions; with no
            // match, -1 clears the combo box.
            _base.SelectedIndex = Array.FindIndex(BaseValues, b => Math.Abs(b - g.Base) < 1e-9);
            _quantize.Value = g.Quantize * 100;
            _timing.Value = g.TimingAmount * 100;
            _random.Value = g.RandomAmount * 100;
            _velocity.Value = g.VelocityAmount * 100;
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>A per-groove field: only the selected entry is edited.</summary>
    private void Hook(DragNumberBox box, string field, double scale)
    {
        box.ValueChanging += (_, e) =>
        {
            if (!_refreshing && Selected is { } g)
            {
                Update(g, field, e.Value / scale);
            }
        };
        box.DragStarted += (_, _) => _gesture = _vm.BeginGesture("Edit Groove");
        box.DragCompleted += (_, _) => { _gesture?.Dispose(); _gesture = null; };
    }

    /// <summary>
    /// The field name becomes the JSON key, e.g. {"id": 7, "timing": 1.2} for a timing box at 120.
    /// </summary>
    private void Update(GrooveModel g, string field, double value) =>
        _vm.Execute("groove.update", new JsonObject { ["id"] = g.Id, [field] = value });

    private void Rename()
    {
        if (Selected is not { } g)
        {
            return;
        }
        // A null text counts as empty; empty or unchanged names send nothing, and the box keeps
        // its text until the next ShowSelected.
        string name = _name.Text?.Trim() ?? "";
        if (name.Length > 0 && name != g.Name)
        {
            _vm.Execute("groove.update", new JsonObject { ["id"] = g.Id, ["name"] = name });
        }
    }

    private void Extract()
    {
        // Prefer the selected session slot when a filled slot is picked.
        (ulong Track, ulong Clip)? clip = null;
        // A session slot is used only when it holds a clip; an empty slot falls through to the
        // arrangement's selected clip.
        if (_vm.SelectedSessionSlot is { } slot
            && _vm.Session.SessionClip(slot.Item1, slot.Item2) is { } sc)
        {
            clip = (slot.Item1, sc.Clip.Id);
        }
        else if (_vm.Session.SelectedClip is { } c)
        {
            clip = (c.Track, c.Clip);
        }
        if (clip is not { } selection)
        {
            _vm.InfoText = "Select a MIDI or audio clip to take its groove.";
            return;
        }
        Select(_vm.Execute("groove.extract", new JsonObject
        {
            ["trackId"] = selection.Track,
            ["clipId"] = selection.Clip,
        }));
    }

    private void Select(JsonNode? result)
    {
        // No result or no id in it leaves the current selection as it is.
        if (result?["id"]?.GetValue<ulong>() is not { } id)
        {
            return;
        }
        // The position in Grooves is the list position, since the list is built in the same order.
        int index = _vm.Session.Project.Grooves.FindIndex(g => g.Id == id);
        if (index >= 0)
        {
            _list.SelectedIndex = index;
        }
    }

    /// <summary>
    /// The exact comparisons suit values that doubles hold exactly; 1/6 needs a tolerance, and any
    /// other base, including unknown ones, is labelled 1/8T.
    /// </summary>
    private static string BaseLabel(double b) =>
        b == 0.125 ? "1/32" : b == 0.25 ? "1/16" : b == 0.5 ? "1/8" : b == 1.0 ? "1/4" :
        Math.Abs(b - 1.0 / 6) < 1e-9 ? "1/16T" : "1/8T";

    private static StackPanel Row(params Control[] controls)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(12, 10, 12, 10) };
        foreach (var control in controls)
        {
            row.Children.Add(control);
        }
        return row;
    }

    private static Button Button(string name, string label, Action action, string tip)
    {
        var button = new Button { Name = name, Content = label };
        button.Click += (_, _) => action();
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>Open the project's groove pool for this session window.</summary>
    public static GroovePoolWindow ShowFor(OwnerWindow owner, MainViewModel vm)
    {
        // One window per view model per owner: an open one is brought forward and returned instead
        // of opening a second.
        var existing = owner.OwnedWindows.OfType<GroovePoolWindow>().FirstOrDefault(w => w._vm == vm);
        if (existing is not null)
        {
            existing.Activate();
            return existing;
        }
        var window = new GroovePoolWindow(vm);
        window.Show(owner);
        return window;
    }
}

/// <summary>
/// A groove drawn as its step grid: bar lines where the steps sit on the grid
/// and a bar where each accent lands, nudged by its timing offset.
/// </summary>
public sealed class GrooveGraph : Control
{
    private GrooveModel? _groove;

    public GrooveModel? Groove
    {
        get => _groove;
        // Redraws on every assignment, even of the same groove, so ShowSelected reassigning after
        // an edit shows the new values.
        set { _groove = value; InvalidateVisual(); }
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(Brush("Nd.Brush.Display", Brushes.Black), bounds, 3);
        if (_groove is not { } g || bounds.Width < 10)
        {
            return;
        }
        // One cycle, in at least 16ths so 1/8T grooves stay readable.
        int cycle = Math.Max(g.Steps, (int)Math.Round(4 / g.Base));
        double step = bounds.Width / cycle;
        var grid = new Pen(Brush("Nd.Brush.Border", Brushes.Gray), 1);
        // cycle + 1 lines, so both the left and the right edge get one.
        for (int line = 0; line <= cycle; line++)
        {
            context.DrawLine(grid, new Point(line * step, 0), new Point(line * step, bounds.Height));
        }
        var accent = Brush("Nd.Brush.Accent", Brushes.Teal);
        for (int line = 0; line < cycle; line++)
        {
            // Wraps the cell into the groove's pattern, so repeated cycles reuse the same timing
            // and accent values.
            int slot = line % g.Steps;
            // Centre of the cell, shifted by the step's timing offset scaled by TimingAmount, in
            // cells: cell 2 with offset 0.2, amount 1 and 20 px cells sits at (2.2 × 20) + 10 =
            // 54.
            double x = (line + g.Timing[slot] * g.TimingAmount) * step + step / 2;
            // Accent scales the usable height (minus 8 px); the 0.08 floor keeps a zero accent
            // visible as a stub, and the 4 px wide bar stands 4 px above the bottom.
            double height = (bounds.Height - 8) * Math.Max(0.08, g.Accent[slot]);
            context.FillRectangle(accent, new Rect(x - 2, bounds.Height - 4 - height, 4, height), 1.5f);
        }
    }

    /// <summary>
    /// Looks the brush up for the current theme variant and falls back to the given brush if the
    /// key is missing or is not a brush.
    /// </summary>
    private IBrush Brush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is IBrush brush
            ? brush
            : fallback;
}
