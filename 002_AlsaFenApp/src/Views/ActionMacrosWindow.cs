/*
 * Edits saved action macros in a window that keeps one working draft. The draft is the `_draft`
 * list of operation IDs paired with raw JSON text. Only the selected step (`_index`) lives in the
 * operation and argument boxes, so `StoreStep` copies them back before any change to the list or
 * the selection, and `FillSteps` and `FillStep` then redraw them. Validate, save and delete send
 * `actionMacros.*` commands through `_vm.Commands.Execute`, while Run executes the saved macro by
 * its ID. `ShowFor` keeps a single open window, and `_filling` stops selection handlers from
 * reacting while lists are repopulated in code.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Commands;

namespace AlsaFen.App.Views;

/// <summary>Edits saved action macros: ordered operation steps whose arguments are JSON objects,
/// with validation, saving, running and stopping.</summary>
public sealed class ActionMacrosWindow : Window
{
    /// <summary>
    /// Used for the argument text shown in the editor, so each step's object appears indented over
    /// several lines.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJson = new() { WriteIndented = true };
    /// <summary>
    /// The one window that `ShowFor` reuses. It is cleared when that window closes.
    /// </summary>
    private static ActionMacrosWindow? _open;
    private readonly MainViewModel _vm;
    private readonly ListBox _macros = new() { Name = "MacroList", MinWidth = 160 };
    private readonly ListBox _steps = new() { Name = "MacroSteps", MinHeight = 80 };
    private readonly TextBox _name = new() { Name = "MacroName", PlaceholderText = "Macro name" };
    private readonly TextBox _operation = new() { Name = "MacroOperation", PlaceholderText = "Stable operation ID" };
    private readonly TextBox _arguments = new()
    {
        Name = "MacroArguments",
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 90
    };
    private readonly TextBox _search = new() { PlaceholderText = "Find operation by ID or title" };
    private readonly ComboBox _catalog = new() { Name = "MacroCatalog", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _status = new() { Name = "MacroStatus", TextWrapping = TextWrapping.Wrap, MinHeight = 30 };
    private readonly ComboBox _resultStep = new() { Name = "MacroResultStep", MinWidth = 110, MaxWidth = 260 };
    private readonly TextBox _resultPath = new() { Name = "MacroResultPath", PlaceholderText = "/trackId or empty for whole result", MinWidth = 160 };
    private readonly TextBlock _resultHint = new() { Name = "MacroResultHint", TextWrapping = TextWrapping.Wrap };
    private readonly Button _insertResult;
    private readonly Button _runSaved;
    private readonly Button _stopSaved;
    /// <summary>
    /// Set on Closed. The async run and view-model notifications check it so they stop writing
    /// status to a closed window.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// The working copy of the steps. The entry at `_index` can be stale until `StoreStep` writes
    /// the text boxes back into it.
    /// </summary>
    private readonly List<DraftStep> _draft = [];
    /// <summary>
    /// Stable ID of the saved macro being edited, or null for an unsaved draft. Save sends it to
    /// overwrite that macro, and without it Save creates a new one.
    /// </summary>
    private string? _id;
    /// <summary>
    /// Index of the step shown in the editor boxes, or -1 for none. Any out-of-range value is
    /// treated as no step.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// True while lists are rebuilt in code, so the SelectionChanged handlers ignore the selection
    /// changes this causes.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Arguments stay as raw text, so invalid JSON survives editing until Validate or Save parses
    /// it.
    /// </summary>
    private sealed record DraftStep(string Id, string Json);

    public ActionMacrosWindow(MainViewModel vm)
    {
        _vm = vm;
        var scope = new NameScope();
        NameScope.SetNameScope(this, scope);
        // Registering the named controls in the window's name scope lets them be looked up by
        // name.
        foreach (var control in new Control[] { _macros, _steps, _name, _operation, _arguments, _catalog, _status, _resultStep, _resultPath, _resultHint }) scope.Register(control.Name!, control);
        Title = "Action Macros";
        Width = 820; Height = 660; MinWidth = 620; MinHeight = 450; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        var buttons = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(Button("Validate", ValidateDraft));
        buttons.Children.Add(Button("Save", SaveDraft));
        _runSaved = Button("Run saved", RunSaved);
        // Stop names no macro. It sends the stop command with null arguments.
        _stopSaved = Button("Stop", () => _vm.Execute("actionMacros.stop", null));
        buttons.Children.Add(_runSaved);
        buttons.Children.Add(_stopSaved);
        buttons.Children.Add(Button("Shortcut…", () =>
        {
            // A shortcut is recorded against the saved ID, so an unsaved draft cannot get one.
            if (_id is null) SetStatus("Save the macro before assigning a shortcut.");
            else KeyCommandsWindow.ShowFor(Owner as Window ?? this, vm).Record(_id);
        }));
        buttons.Children.Add(Button("Close", Close));

        var root = new DockPanel { Margin = new Thickness(12), LastChildFill = true };
        var bottom = new StackPanel { Spacing = 6, Children = { _status, buttons } };
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        var grid = new Grid { ColumnDefinitions = new("180,*"), ColumnSpacing = 12 };
        var library = new DockPanel();
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Margin = new(0, 6, 0, 0), Children =
        {
            Button("New", NewDraft),
            Button("Copy", CopyDraft),
            Button("Delete", DeleteSaved)
        } };
        DockPanel.SetDock(toolbar, Dock.Bottom);
        library.Children.Add(toolbar);
        library.Children.Add(_macros);
        grid.Children.Add(library);

        var form = new StackPanel { Spacing = 6 };
        form.Children.Add(new TextBlock { Text = "Name" });
        form.Children.Add(_name);
        form.Children.Add(new TextBlock { Text = "Add operation" });
        form.Children.Add(_search);
        form.Children.Add(_catalog);
        form.Children.Add(Button("Add step", AddStep));
        form.Children.Add(_steps);
        var stepButtons = new WrapPanel { Orientation = Orientation.Horizontal };
        stepButtons.Children.Add(Button("↑", () => MoveStep(-1)));
        stepButtons.Children.Add(Button("↓", () => MoveStep(1)));
        stepButtons.Children.Add(Button("Copy step", CopyStep));
        stepButtons.Children.Add(Button("Remove step", RemoveStep));
        form.Children.Add(stepButtons);
        form.Children.Add(_operation);
        form.Children.Add(_arguments);
        var resultButtons = new WrapPanel { Orientation = Orientation.Horizontal };
        _insertResult = Button("Insert result", InsertResult);
        resultButtons.Children.Add(_resultStep);
        resultButtons.Children.Add(_resultPath);
        resultButtons.Children.Add(_insertResult);
        form.Children.Add(resultButtons);
        form.Children.Add(_resultHint);
        form.Children.Add(new TextBlock
        {
            Text = "Arguments are a JSON object. Selection: \"$trackId\", \"$clipId\", \"$sceneId\", \"$deviceId\".\nPrevious step result: {\"$result\":1,\"path\":\"/trackId\"}. Insert at the cursor in place of a value.\nFile/dialog steps are awaited. Explicit project steps rebind selection; foreign IDs need workspace transfer. Model edits share Undo within each segment. Stop skips later steps.",
            TextWrapping = TextWrapping.Wrap
        });
        var scroll = new ScrollViewer { Content = form, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);

        root.Children.Add(grid);
        Content = root;

        // Below 540px, stack the form under the library instead of beside it.
        bool stacked = false;
        // The `stacked` flag means the definitions are only reassigned when the width crosses 540.
        // For example, at 500 there is one column with a 64px library row and the form below it.
        grid.SizeChanged += (_, _) =>
        {
            var narrow = grid.Bounds.Width < 540;
            if (narrow == stacked) return;
            stacked = narrow;
            grid.ColumnDefinitions = new(narrow ? "*" : "180,*");
            grid.RowDefinitions = new(narrow ? "64,*" : "*");
            grid.RowSpacing = narrow ? 8 : 0;
            Grid.SetColumn(scroll, narrow ? 0 : 1);
            Grid.SetRow(scroll, narrow ? 1 : 0);
        };

        _macros.SelectionChanged += (_, _) => { if (!_filling && _macros.SelectedItem is ListBoxItem { Tag: string id }) Load(id); };
        // Order matters. `StoreStep` saves the boxes into the old `_index` before it moves, then
        // `FillStep` shows the new step. Reversing this would lose the previous step's edits.
        _steps.SelectionChanged += (_, _) => { if (!_filling) { StoreStep(); _index = _steps.SelectedIndex; FillStep(); } };
        _search.TextChanged += (_, _) => FillCatalog();
        // The Tag is a 1-based step number, so reference 2 reads `_draft[1]` and shows that
        // command's declared Result, or "unknown" if the ID is not found.
        _resultStep.SelectionChanged += (_, _) => _resultHint.Text = _resultStep.SelectedItem is ComboBoxItem { Tag: int reference } && reference > 0 && reference <= _draft.Count
            ? $"Step {reference} returns: {_vm.Commands.Find(_draft[reference - 1].Id)?.Result ?? "unknown"}"
            : "Result references are available after the first step.";
        FillCatalog();
        FillMacros();
        NewDraft();
        vm.PropertyChanged += OnMacroStateChanged;
        Closed += (_, _) => { _closed = true; vm.PropertyChanged -= OnMacroStateChanged; };
        // One initial call so the buttons and status reflect a macro that is already running when
        // the window opens.
        OnMacroStateChanged(vm, new(nameof(MainViewModel.IsActionMacroRunning)));
    }

    /// <summary>
    /// Runs the saved macro by ID, not the draft, so unsaved edits are not run. Only
    /// CommandException messages are shown in the status.
    /// </summary>
    private async void RunSaved()
    {
        if (_id is null) { SetStatus("Save the macro before running it."); return; }
        try
        {
            var values = await _vm.Commands.ExecuteAsync(_id, new JsonObject()) as JsonArray;
            // The step count is the size of the returned array, or 0 when the result is not an
            // array.
            if (!_closed) SetStatus($"Completed {values?.Count ?? 0} steps. Model edits are grouped between file/dialog/project boundaries.");
        }
        catch (CommandException exception) { if (!_closed) SetStatus(exception.Message); }
    }

    /// <summary>Tracks the one-run state so Run/Stop and status text stay current while
    /// the management window remains open.</summary>
    private void OnMacroStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only run state, stop state and status changes concern this window.
        if (_closed || e.PropertyName is not (nameof(MainViewModel.IsActionMacroRunning)
            or nameof(MainViewModel.IsActionMacroStopping) or nameof(MainViewModel.ActionMacroStatus))) return;
        _runSaved.IsEnabled = !_vm.IsActionMacroRunning;
        // Stop is enabled only while a run is in progress and no stop has been requested yet.
        _stopSaved.IsEnabled = _vm.IsActionMacroRunning && !_vm.IsActionMacroStopping;
        if (!string.IsNullOrEmpty(_vm.ActionMacroStatus)) SetStatus(_vm.ActionMacroStatus!);
    }

    private static Button Button(string title, Action run)
    {
        var b = new Button { Content = title, Padding = new(8, 3), Margin = new(0, 0, 5, 3) };
        b.Click += (_, _) => run();
        return b;
    }

    public static ActionMacrosWindow ShowFor(Window owner, MainViewModel vm)
    {
        // A second request activates the existing window instead of opening another one.
        if (_open is { } existing) { existing.Activate(); return existing; }
        var window = new ActionMacrosWindow(vm);
        _open = window;
        window.Closed += (_, _) => _open = null;
        window.Show(owner);
        return window;
    }

    public string StatusText => _status.Text ?? "";
    private void SetStatus(string text) => _status.Text = text;

    private void FillCatalog()
    {
        // An empty filter keeps every usable command, because `Contains("")` is true.
        string filter = _search.Text?.Trim() ?? "";
        _catalog.ItemsSource = _vm.Commands.Commands
            .Where(c => ActionMacroRunner.CanUse(_vm.Commands, c) &&
                        (c.Id.Contains(filter, StringComparison.OrdinalIgnoreCase) || c.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            .Select(c => new ComboBoxItem { Content = c.Title + " — " + c.Id + (c.MacroBoundary == ActionMacroBoundary.Project ? " [project]" : _vm.Commands.IsAsync(c.Id) ? " [await]" : ""), Tag = c })
            .ToList();
        // The first match is preselected so "Add step" works without picking one.
        _catalog.SelectedIndex = _catalog.ItemCount > 0 ? 0 : -1;
    }

    private void FillMacros()
    {
        _filling = true;
        _macros.ItemsSource = _vm.ActionMacros.Select(m => new ListBoxItem { Content = m.Name, Tag = m.Id }).ToList();
        // `FindIndex` gives -1 when `_id` is null or missing, which clears the selection.
        // `_filling` keeps this from triggering `Load`.
        _macros.SelectedIndex = _vm.ActionMacros.ToList().FindIndex(m => m.Id == _id);
        _filling = false;
    }

    private void Load(string id)
    {
        // `First` throws if the ID is absent. The IDs come from items built from this same
        // collection.
        var macro = _vm.ActionMacros.First(m => m.Id == id);
        _id = id; _name.Text = macro.Name;
        _draft.Clear();
        _draft.AddRange(macro.Steps.Select(s => new DraftStep(s.OperationId, s.Arguments.ToJsonString(PrettyJson))));
        // Selects the first step, or none when the macro has no steps, since `FillSteps` clamps 0
        // to -1 on an empty list.
        FillSteps(0);
        SetStatus("Editing saved macro. Save applies the draft; switching macros discards unsaved edits.");
    }

    private void NewDraft()
    {
        // Calling `FillMacros` after clearing `_id` deselects the library entry.
        _id = null; _name.Text = "New Macro"; _draft.Clear(); FillSteps(-1); FillMacros();
        SetStatus("Add operations, edit their JSON arguments, then Save.");
    }

    private void CopyDraft()
    {
        StoreStep();
        // The steps are kept and only the ID is dropped, so the next Save creates a separate
        // macro.
        _id = null; _name.Text += " Copy"; FillMacros();
        SetStatus("Save to create a copy with a new stable ID.");
    }

    private void StoreStep()
    {
        // The `uint` cast turns -1 into a huge value, so one comparison rejects both negative and
        // too-large indexes. A null argument text is stored as "{}".
        if ((uint)_index < _draft.Count) _draft[_index] = new DraftStep(_operation.Text?.Trim() ?? "", _arguments.Text ?? "{}");
    }

    private void FillStep()
    {
        var step = (uint)_index < _draft.Count ? _draft[_index] : null;
        _operation.Text = step?.Id ?? "";
        _arguments.Text = step?.Json ?? "{}";
        _operation.IsEnabled = _arguments.IsEnabled = step is not null;
        // Only earlier steps can be referenced. With `_index` 3, the items are steps 1 to 3 tagged
        // 1 to 3, and -1 yields none through `Math.Max`. The last one, the nearest earlier step,
        // is preselected.
        _resultStep.ItemsSource = _draft.Take(Math.Max(0, _index)).Select((s, i) => new ComboBoxItem { Content = $"{i + 1}. {s.Id}", Tag = i + 1 }).ToArray();
        _resultStep.SelectedIndex = _resultStep.ItemCount - 1;
        // The first step, or no step, has nothing to reference.
        _insertResult.IsEnabled = _resultStep.IsEnabled = _resultPath.IsEnabled = _index > 0;
        if (_index <= 0) _resultHint.Text = "Result references are available after the first step.";
    }

    private void InsertResult()
    {
        if (_resultStep.SelectedItem is not ComboBoxItem { Tag: int step }) return;
        var reference = new JsonObject { ["$result"] = step };
        // An empty path is omitted, which refers to the whole result.
        if (!string.IsNullOrEmpty(_resultPath.Text)) reference["path"] = _resultPath.Text;
        string text = reference.ToJsonString();
        // The selection may run backwards or past the text, so start and end are ordered and
        // clamped. The reference then replaces the selection, or is inserted at the caret when
        // nothing is selected.
        string current = _arguments.Text ?? ""; int start = Math.Clamp(Math.Min(_arguments.SelectionStart, _arguments.SelectionEnd), 0, current.Length);
        int end = Math.Clamp(Math.Max(_arguments.SelectionStart, _arguments.SelectionEnd), start, current.Length);
        // The caret is moved past the inserted text so typing continues after it.
        _arguments.Text = current[..start] + text + current[end..]; _arguments.CaretIndex = start + text.Length; _arguments.Focus();
        SetStatus("Inserted a result reference. Validate checks the path syntax; its value and type are checked when the step runs.");
    }

    private void FillSteps(int selected)
    {
        _filling = true;
        _steps.ItemsSource = _draft.Select((s, i) => $"{i + 1}. {s.Id}").ToList();
        // Clamps to the last step. For example, removing the third of three steps calls
        // `FillSteps(2)` with two left, which selects index 1.
        _index = selected >= 0 && _draft.Count > 0 ? Math.Min(selected, _draft.Count - 1) : -1;
        _steps.SelectedIndex = _index;
        _filling = false;
        // `FillStep` runs after `_filling` is cleared, and reloads the boxes from the newly
        // selected step.
        FillStep();
    }

    private void AddStep()
    {
        if (_catalog.SelectedItem is not ComboBoxItem { Tag: CommandInfo command }) return;
        // Drafts are capped at 64 steps. `CopyStep` applies the same cap.
        if (_draft.Count >= 64) { SetStatus("A macro supports up to64 steps."); return; }
        // The current boxes are saved first because `FillSteps` will overwrite them with the new
        // step.
        StoreStep();
        var args = new JsonObject();
        // Start with only required values; authors add advanced state explicitly.
        foreach (var p in command.Parameters.Where(p => p.Required))
            args[p.Name] = p.Name is "trackId" or "clipId" or "sceneId" or "deviceId" ? "$" + p.Name : p.Type switch
            {
                CommandParamType.Integer or CommandParamType.Number => 1,
                CommandParamType.Boolean => true,
                CommandParamType.String => "",
                CommandParamType.IntegerList => new JsonArray(),
                _ => new JsonObject()
            };
        _draft.Add(new DraftStep(command.Id, args.ToJsonString(PrettyJson)));
        FillSteps(_draft.Count - 1);
        // The status shows the command's description and each parameter's name, type and
        // description.
        SetStatus(command.Description + "\n" + string.Join("; ", command.Parameters.Select(p => p.Name + ": " + p.Type + " — " + p.Description)));
    }

    private void MoveStep(int delta)
    {
        int target = _index + delta;
        // Moves that would leave the list, or that have no selected step, are ignored.
        if (_index < 0 || target < 0 || target >= _draft.Count) return;
        StoreStep(); (_draft[_index], _draft[target]) = (_draft[target], _draft[_index]); FillSteps(target);
    }

    private void CopyStep()
    {
        if (_index < 0 || _draft.Count >= 64) return;
        // `DraftStep` is an immutable record and `StoreStep` replaces entries, so the original and
        // its copy can share one instance.
        StoreStep(); _draft.Insert(_index + 1, _draft[_index]); FillSteps(_index + 1);
    }

    /// <summary>
    /// The removed step's unsaved box edits are discarded. The step that moves into its place, or
    /// the new last step, gets selected.
    /// </summary>
    private void RemoveStep() { if (_index >= 0) { int old = _index; _draft.RemoveAt(old); FillSteps(old); } }

    private JsonArray DraftJson()
    {
        // Saves the open step first so its current text is included.
        StoreStep();
        var array = new JsonArray();
        for (int i = 0; i < _draft.Count; i++)
        {
            JsonObject arguments;
            // Text that parses to anything but an object, for example an array or `null`, is
            // rejected. Parse errors become ArgumentException with the 1-based step number, which
            // `Try` shows in the status.
            try { arguments = JsonNode.Parse(_draft[i].Json) as JsonObject ?? throw new JsonException("Arguments must be a JSON object."); }
            catch (JsonException exception) { throw new ArgumentException($"Step {i + 1}: {exception.Message}"); }
            array.Add(new JsonObject { ["operationId"] = _draft[i].Id, ["arguments"] = arguments });
        }
        return array;
    }

    private void ValidateDraft() => Try(() =>
    {
        // Validate IDs and literal values without creating a saved macro or side effect.
        _vm.Commands.Execute("actionMacros.validate", new JsonObject { ["name"] = _name.Text ?? "", ["steps"] = DraftJson() });
        SetStatus("IDs, literal argument types and result references are valid. Result values/types, ranges and existing objects are checked when each step runs.");
    });

    private void SaveDraft() => Try(() =>
    {
        var arguments = new JsonObject { ["name"] = _name.Text ?? "", ["steps"] = DraftJson() };
        if (_id is not null) arguments["id"] = _id;
        // The returned ID is kept, so later saves overwrite this macro and Run and Shortcut can
        // use it. `FillMacros` then reselects it.
        _id = _vm.Commands.Execute("actionMacros.save", arguments)["id"]!.GetValue<string>();
        FillMacros(); SetStatus("Saved. Assign a shortcut in Key Commands → Action Macros.");
    });

    private void DeleteSaved() => Try(() =>
    {
        // An unsaved draft has nothing to delete, so it is just reset.
        if (_id is null) { NewDraft(); return; }
        _vm.Commands.Execute("actionMacros.delete", new JsonObject { ["id"] = _id }); NewDraft();
    });

    /// <summary>
    /// Only ArgumentException and CommandException are shown in the status. Any other exception
    /// propagates.
    /// </summary>
    private void Try(Action action)
    {
        try { action(); }
        catch (Exception exception) when (exception is ArgumentException or CommandException) { SetStatus(exception.Message); }
    }
}
