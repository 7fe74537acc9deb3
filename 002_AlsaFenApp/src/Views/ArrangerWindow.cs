/*
 * Window for editing arrangement markers, building an ordered chain of section markers with repeat
 * counts, and inserting or saving song structures. Edits to markers, the chain and structures are
 * sent as named commands with JSON arguments through the view model's Execute. The window then
 * rebuilds its lists in Refresh whenever the session raises Changed. Refresh raises the
 * _refreshing flag so that repopulating the marker list does not run the selection handler. Chain
 * edits start from the project's current ArrangerChain, build a new sequence and send it whole
 * through SetChain. ShowFor reuses an already open window owned by the same owner for the same
 * view model.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Layout;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using Avalonia.Controls.Primitives;

namespace AlsaFen.App.Views;

public sealed class ArrangerWindow : Window
{
    /// <summary>
    /// Also compared in ShowFor to find an existing window for the same view model.
    /// </summary>
    private readonly MainViewModel _vm;
    private readonly ListBox _markers;
    private readonly ListBox _chain;
    private readonly ComboBox _sections;
    private readonly NumericUpDown _repeats;
    private readonly TextBox _name;
    private readonly NumericUpDown _start;
    private readonly NumericUpDown _length;
    private readonly Button _apply;
    private readonly ComboBox _structures;
    private readonly CheckBox _structureTempo;
    private readonly CheckBox _structureReplace;
    /// <summary>
    /// True only while Refresh replaces list contents, so the marker SelectionChanged handler
    /// ignores those programmatic selection changes.
    /// </summary>
    private bool _refreshing;

    private ArrangerWindow(MainViewModel vm)
    {
        Button Button(string name, string label, Action action)
        {
            var button = new Button { Name = name, Content = label };
            button.Click += (_, _) => action();
            return button;
        }

        _vm = vm;
        Title = "Markers / Arranger";
        Width = 940;
        Height = 500;
        MinWidth = 600;
        MinHeight = 320;
        // Bound through a resource observable rather than assigned once, so the background follows
        // later changes to that resource.
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));
        _markers = new ListBox { Name = "MarkersList" };
        _chain = new ListBox { Name = "ArrangerChainList" };
        _sections = new ComboBox { Name = "ArrangerSection", MinWidth = 130 };
        _repeats = new NumericUpDown { Name = "ArrangerRepeats", Minimum = 1, Maximum = 128, Value = 1, Width = 70 };
        _name = new TextBox { Name = "MarkerName", Width = 140, PlaceholderText = "Name" };
        // Steps by a quarter beat and has no maximum set; start and length are both in beats.
        _start = new NumericUpDown { Name = "MarkerStart", Minimum = 0, Value = 0, Increment = 0.25m, Width = 90 };
        _length = new NumericUpDown { Name = "MarkerLength", Minimum = 0, Value = 0, Increment = 0.25m, Width = 90 };
        _structures = new ComboBox { Name = "StructureBox", MinWidth = 220 };
        _structureTempo = new CheckBox { Name = "StructureTempo", Content = "Set tempo" };
        _structureReplace = new CheckBox { Name = "StructureReplace", Content = "Replace sections", IsChecked = true };
        ToolTip.SetTip(_start, "Start in beats");
        ToolTip.SetTip(_length, "Length in beats; zero creates a point marker");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), ColumnDefinitions = new ColumnDefinitions("*,*") };
        // Adds a point marker with no length at the session's start marker position.
        var add = Button("AddPointMarker", "+ Marker", () => vm.Execute("marker.add", new JsonObject { ["name"] = "Marker", ["start"] = vm.Session.StartMarker }));
        // Adds a section marker covering the current loop range.
        var addSection = Button("AddSectionMarker", "+ Section from Loop", () => vm.Execute("marker.add", new JsonObject { ["name"] = "Section", ["start"] = vm.Timeline.Loop.Start, ["length"] = vm.Timeline.Loop.Length }));
        var header = WrapPanel(add, addSection, new TextBlock { Text = "Markers / sections → ordered chain → Apply (one Undo)", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumnSpan(header, 2);
        root.Children.Add(header);
        var insertStructure = Button("InsertStructure", "Insert Structure", InsertStructure);
        var saveStructure = Button("SaveStructure", "Save Sections as Structure…", SaveStructure);
        ToolTip.SetTip(_structures, "Typical song structures: the parts become arrangement sections from bar 1");
        var structureRow = WrapPanel(new TextBlock { Text = "Structure", VerticalAlignment = VerticalAlignment.Center },
            _structures, _structureReplace, _structureTempo, insertStructure, saveStructure);
        Grid.SetRow(structureRow, 1);
        Grid.SetColumnSpan(structureRow, 2);
        root.Children.Add(structureRow);
        _markers.Margin = new Avalonia.Thickness(8, 0, 4, 0);
        _chain.Margin = new Avalonia.Thickness(4, 0, 8, 0);
        Grid.SetRow(_markers, 2);
        root.Children.Add(_markers);
        Grid.SetRow(_chain, 2);
        Grid.SetColumn(_chain, 1);
        root.Children.Add(_chain);
        var saveMarker = Button("SaveMarkerEdit", "Update", () => {
            // A null name falls back to "Marker" and empty spinners to 0, so clearing the length
            // turns the marker into a point marker.
            if (_markers.SelectedItem is MarkerChoice choice) vm.Execute("marker.edit", new JsonObject { ["id"] = choice.Marker.Id, ["name"] = _name.Text ?? "Marker", ["start"] = (double)(_start.Value ?? 0), ["length"] = (double)(_length.Value ?? 0) });
        });
        var deleteMarker = Button("DeleteMarker", "Delete", () => { if (_markers.SelectedItem is MarkerChoice choice) vm.Execute("marker.delete", new JsonObject { ["id"] = choice.Marker.Id }); });
        var markerRow = WrapPanel(_name, _start, _length, saveMarker, deleteMarker);
        Grid.SetRow(markerRow, 3);
        root.Children.Add(markerRow);
        // Appends to the project's current chain rather than to the list shown; a null repeat
        // value becomes 1, and the spinner keeps it within 1 to 128.
        var appendSection = Button("AddArrangerEntry", "+ Chain", () => { if (_sections.SelectedItem is MarkerChoice choice) SetChain(_vm.Session.Project.ArrangerChain.Append(new ArrangerEntry(choice.Marker.Id, (int)(_repeats.Value ?? 1)))); });
        _apply = Button("ApplyArranger", "Apply to Arrangement", () => vm.Execute("arranger.apply"));
        // RemoveAt yields a new chain that is sent whole, so removal also goes through
        // arranger.setChain.
        var chainRow = WrapPanel(_sections, _repeats, appendSection, Button("ArrangerUp", "↑", () => Move(-1)), Button("ArrangerDown", "↓", () => Move(1)), Button("RemoveArrangerEntry", "Remove", () => { var selected = _chain.SelectedIndex; if (selected >= 0) SetChain(vm.Session.Project.ArrangerChain.RemoveAt(selected)); }), _apply);
        Grid.SetRow(chainRow, 3);
        Grid.SetColumn(chainRow, 1);
        root.Children.Add(chainRow);
        // Copies the chosen marker into the edit fields and moves the transport to its start;
        // skipped during Refresh so rebuilding the list never relocates the playhead.
        _markers.SelectionChanged += (_, _) => {
            if (_refreshing || _markers.SelectedItem is not MarkerChoice choice) return;
            _name.Text = choice.Marker.Name;
            _start.Value = (decimal)choice.Marker.Start;
            _length.Value = (decimal)choice.Marker.Length;
            vm.Execute("transport.locate", new JsonObject { ["beat"] = choice.Marker.Start });
        };
        Content = root;
        vm.Session.Changed += Changed;
        // Unsubscribing on close stops the session from calling Refresh on a closed window.
        Closed += (_, _) => vm.Session.Changed -= Changed;
        // Structures are reloaded only here and after a save, not on session changes.
        RefreshStructures();
        Refresh();
    }

    private void Changed(object? sender, EventArgs e) => Refresh();

    private sealed record StructureChoice(SongStructure Structure)
    {
        /// <summary>
        /// For example, a structure named Pop with 32.5 bars at 120 BPM shows as "Pop · 32.5 bars ·
        /// 120 BPM", because "0.##" drops trailing zeros.
        /// </summary>
        public override string ToString() => Structure.Name + " · " + Structure.TotalBars.ToString("0.##") + " bars · " + Structure.Tempo.ToString("0.##") + " BPM";
    }

    private void RefreshStructures()
    {
        // The selection is kept by Id across reloads; otherwise it falls back to the first
        // structure, or to null when there are none.
        var selected = (_structures.SelectedItem as StructureChoice)?.Structure.Id;
        var choices = _vm.Session.Structures.All().Select(item => new StructureChoice(item)).ToList();
        _structures.ItemsSource = choices;
        _structures.SelectedItem = choices.FirstOrDefault(choice => choice.Structure.Id == selected) ?? choices.FirstOrDefault();
    }

    /// <summary>
    /// Sections show start and end, point markers only start; a section from beat 8 to 16 named
    /// Verse reads "Verse · 8 — 16".
    /// </summary>
    private sealed record MarkerChoice(ArrangementMarker Marker) { public override string ToString() => Marker.Name + " · " + Marker.Start.ToString("0.##") + (Marker.IsSection ? " — " + Marker.End.ToString("0.##") : ""); }

    private void InsertStructure()
    {
        if (_structures.SelectedItem is not StructureChoice choice) return;
        var envelope = _vm.Execute("structure.apply", new JsonObject
        {
            ["id"] = choice.Structure.Id,
            ["replace"] = _structureReplace.IsChecked == true,
            ["setTempo"] = _structureTempo.IsChecked == true,
        });
        // A null envelope is treated as a failed command, so no info text is shown.
        if (envelope is not null)
            _vm.InfoText = $"Inserted “{choice.Structure.Name}”: {choice.Structure.Parts.Count} sections, {choice.Structure.TotalBars:0.##} bars";
    }

    /// <summary>
    /// async void so it can serve as a click Action; a null prompt result skips saving, and the
    /// status text uses the trimmed name.
    /// </summary>
    private async void SaveStructure()
    {
        var name = await TextPrompt.ShowAsync(this, "Save Song Structure", "Name:", "My Structure");
        if (name is not null && _vm.Execute("structure.save", new JsonObject { ["name"] = name }) is not null)
        {
            _vm.InfoText = "Saved song structure “" + name.Trim() + "”";
            // Reloaded so the newly saved structure appears in the combo box.
            RefreshStructures();
        }
    }

    private void Refresh()
    {
        _refreshing = true;
        try
        {
            var choices = _vm.Session.Project.Markers.Select(m => new MarkerChoice(m)).ToList();
            // Selections are captured before ItemsSource is replaced so they can be restored by Id
            // afterwards.
            var markerId = (_markers.SelectedItem as MarkerChoice)?.Marker.Id;
            var sectionId = (_sections.SelectedItem as MarkerChoice)?.Marker.Id;
            var chainIndex = _chain.SelectedIndex;
            _markers.ItemsSource = choices;
            _markers.SelectedItem = choices.FirstOrDefault(c => c.Marker.Id == markerId);
            // Only markers with a length are offered for the chain; the section pick falls back to
            // the first one.
            var sections = choices.Where(c => c.Marker.IsSection).ToList();
            _sections.ItemsSource = sections;
            _sections.SelectedItem = sections.FirstOrDefault(c => c.Marker.Id == sectionId) ?? sections.FirstOrDefault();
            // Single requires every chain entry's SectionId to match exactly one marker; a missing
            // or duplicated Id throws.
            _chain.ItemsSource = _vm.Session.Project.ArrangerChain.Select(e => new ChainChoice(choices.Single(c => c.Marker.Id == e.SectionId).Marker.Name, e.Repeats)).ToList();
            // Clamped to the new chain length: with index 2 selected and the chain shrunk to 2
            // entries, Math.Min(2, 1) selects 1; an empty chain gives -1, which clears the
            // selection.
            _chain.SelectedIndex = Math.Min(chainIndex, _vm.Session.Project.ArrangerChain.Count - 1);
            // Applying is only possible when the chain has at least one entry.
            _apply.IsEnabled = _vm.Session.Project.ArrangerChain.Count > 0;
        }
        finally { _refreshing = false; }
    }

    private sealed record ChainChoice(string Name, int Repeats) { public override string ToString() => Name + " × " + Repeats; }

    private void SetChain(System.Collections.Generic.IEnumerable<ArrangerEntry> entries)
    {
        // Each entry becomes an object with sectionId and repeats; the cast to JsonNode lets the
        // array be passed to the JsonArray constructor.
        _vm.Execute("arranger.setChain", new JsonObject { ["entries"] = new JsonArray(entries.Select(e => (JsonNode)new JsonObject { ["sectionId"] = e.SectionId, ["repeats"] = e.Repeats }).ToArray()) });
    }

    private void Move(int delta)
    {
        var index = _chain.SelectedIndex;
        var entries = _vm.Session.Project.ArrangerChain;
        // Rejects moves past either end: with 3 entries, index 2 and delta +1 gives 3, which is
        // out of range, so nothing happens.
        if (index < 0 || index + delta < 0 || index + delta >= entries.Count) return;
        var entry = entries[index];
        // Moving index 1 up removes it and reinserts it at 0, shifting the former first entry to
        // 1.
        SetChain(entries.RemoveAt(index).Insert(index + delta, entry));
        // Set after SetChain so the selection follows the moved entry, overriding any index a
        // refresh restored.
        _chain.SelectedIndex = index + delta;
    }

    public static ArrangerWindow ShowFor(Window owner, MainViewModel vm)
    {
        // At most one arranger window per owner and view model; a second request activates the
        // existing one.
        var existing = owner.OwnedWindows.OfType<ArrangerWindow>().FirstOrDefault(w => w._vm == vm);
        if (existing is not null) { existing.Activate(); return existing; }
        var window = new ArrangerWindow(vm);
        window.Show(owner);
        return window;
    }

    internal static WrapPanel WrapPanel(params Control[] controls)
    {
        // Shared layout helper that places the given controls in order with fixed spacing and
        // margin.
        var panel = new WrapPanel { ItemSpacing = 5, LineSpacing = 4, Margin = new Avalonia.Thickness(8, 4) };
        foreach (var control in controls) panel.Children.Add(control);
        return panel;
    }

    internal static Button Button(string name, string label, Action action)
    {
        var button = new Button { Name = name, Content = label };
        button.Click += (_, _) => action();
        return button;
    }
}
