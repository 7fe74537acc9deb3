/*
 * Builds a dialog that previews an automatic arrangement and applies it through view-model
 * commands. Control changes call RefreshAsync, which closes the window if another project has been
 * loaded, prepares auto names and then rebuilds the plan in Refresh, which redraws the checkbox
 * grid through Fill. Options gathers the control state, and ApplyArgs turns it into the JSON
 * arguments used by both Apply and SavePreset. The _refreshing flag mutes the change handlers
 * while the code itself sets controls. Toggled grid cells are kept in _overrides and sent back to
 * the planner as the Matrix option.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>
/// Auto-Arrange from Peak Section: a song structure, a target length and a matrix of which
/// tracks play in which section give a preview plan that replaces the arrangement on Apply.
/// Matrix cells can be overridden in the preview; self-built matrices are saved as presets
/// and get a row of their own in the matrix choice.
/// </summary>
public sealed class AutoArrangeWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Project generation taken when the window opens; RefreshAsync closes the window once the
    /// session reports a different one.
    /// </summary>
    private readonly long _generation;
    private readonly ComboBox _structures = new() { Name = "AutoArrangeStructure", MinWidth = 240 };
    /// <summary>
    /// Allows 1 to 60 minutes in half-minute steps; the default of 7 matches the fallback used in
    /// Options when the value is null.
    /// </summary>
    private readonly NumericUpDown _minutes = new()
    {
        Name = "AutoArrangeMinutes", Minimum = 1, Maximum = 60, Increment = 0.5m, Value = 7,
        Width = 90, FormatString = "0.#",
    };
    private readonly ComboBox _genre = new() { Name = "AutoArrangeGenre", MinWidth = 200 };
    /// <summary>
    /// Index 0 is the "Auto" entry and indices 1..N follow the enum's declaration order;
    /// GenreOption relies on this layout, and user presets start right after, at
    /// GenreChoices.Length.
    /// </summary>
    private static readonly string[] GenreChoices =
    [
        "Auto (the structure's genre)",
        .. Enum.GetValues<ArrangeGenre>().Select(AutoArranger.GenreName),
    ];
    /// <summary>
    /// Snapshot of the preset store, in the same order as the preset entries that follow
    /// GenreChoices in the matrix combo box.
    /// </summary>
    private List<ArrangePreset> _presets = [];
    private readonly ComboBox _sourceBox = new() { Name = "AutoArrangeSource", MinWidth = 220 };
    /// <summary>
    /// Only scenes with a clip on at least one track; source combo index i &gt; 0 maps to _scenes[i
    /// - 1].
    /// </summary>
    private List<SceneModel> _scenes = [];
    /// <summary>
    /// Fills, transitions, build-ups, sends and variation have no change handlers, so the preview
    /// rebuilds only on other changes; Options reads them every time it runs, including at Apply.
    /// </summary>
    private readonly CheckBox _fills = new() { Name = "AutoArrangeFills", Content = "Drum fills", IsChecked = true };
    private readonly CheckBox _progressive = new() { Name = "AutoArrangeProgressive", Content = "Progressive layers", IsChecked = true };
    private readonly CheckBox _transitions = new() { Name = "AutoArrangeTransitions", Content = "Riser + impact", IsChecked = false };
    private readonly CheckBox _buildUps = new() { Name = "AutoArrangeBuildUps", Content = "Filter build-ups", IsChecked = true };
    private readonly CheckBox _sends = new() { Name = "AutoArrangeSends", Content = "Reverb swells", IsChecked = true };
    private readonly CheckBox _vary = new() { Name = "AutoArrangeVary", Content = "Vary drops, strength", IsChecked = true };
    /// <summary>
    /// Percent from 5 to 100; Options divides it by 100, so 40 becomes a variation of 0.4.
    /// </summary>
    private readonly NumericUpDown _variation = new()
    {
        Name = "AutoArrangeVariation", Minimum = 5, Maximum = 100, Increment = 5, Value = 40,
        Width = 80, FormatString = "0",
    };
    private readonly TextBlock _source = new() { Opacity = 0.8, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _status = new() { Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
    private readonly Grid _matrix = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _apply = new() { Name = "ApplyAutoArrange", Content = "Apply", IsEnabled = false };

    // Matrix cells toggled in the preview, keyed by track with one flag per section;
    // applied to the next plan and dropped once the preview no longer matches them.
    private readonly Dictionary<ulong, bool[]> _overrides = [];
    /// <summary>
    /// Last plan that built without error; null after an ArgumentException, and Apply does nothing
    /// while it is null.
    /// </summary>
    private AutoArrangePlan? _plan;
    /// <summary>
    /// True while Refresh or SavePreset set controls themselves, so their change handlers neither
    /// clear overrides nor start another refresh.
    /// </summary>
    private bool _refreshing;

    public AutoArrangeWindow(MainViewModel vm)
    {
        _vm = vm;
        // Captured before any refresh, so even the first RefreshAsync can detect a project switch.
        _generation = vm.Session.ProjectGeneration;
        Title = "Auto-Arrange from Peak Section";
        Width = 820;
        Height = 560;
        MinWidth = 560;
        MinHeight = 400;
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        _structures.ItemsSource = vm.Session.Structures.All()
            .Select(s => new StructureChoice(s)).ToList();
        // Defaults to the factory psytrance structure; FindIndex returns -1 when it is absent, and
        // Math.Max turns that into the first structure.
        _structures.SelectedIndex = Math.Max(
            0, vm.Session.Structures.All().ToList().FindIndex(s => s.Id == "factory:psytrance"));
        // A different structure can change the sections, so the toggled cells are dropped before
        // the preview is rebuilt.
        _structures.SelectionChanged += (_, _) =>
        {
            if (!_refreshing)
            {
                _overrides.Clear();
                RefreshAsync();
            }
        };
        // A new length keeps the overrides; Refresh drops any whose section count no longer
        // matches the new plan.
        _minutes.ValueChanged += (_, _) => { if (!_refreshing) RefreshAsync(); };
        // Runs while the genre selection is still -1; RefreshPresets clamps that to 0, and the
        // line below sets 0 explicitly.
        RefreshPresets();
        _genre.SelectedIndex = 0;
        _scenes = vm.Session.Project.Scenes
            .Where(scene => vm.Session.Project.Tracks.Any(t => t.SessionClips.ContainsKey(scene.Id))).ToList();
        // Entry 0 stands for the arrangement itself, so scene entries are shifted by one against
        // _scenes.
        _sourceBox.ItemsSource = new[] { "Arrangement (time selection, loop or all clips)" }
            .Concat(_scenes.Select(scene => "Scene: " + scene.Name)).ToList();
        _sourceBox.SelectedIndex = 0;
        _sourceBox.SelectionChanged += (_, _) =>
        {
            if (!_refreshing)
            {
                _overrides.Clear();
                RefreshAsync();
            }
        };
        ToolTip.SetTip(_sourceBox,
            "Where the peak section comes from: the arrangement, or a Session scene laid out from bar 1 to its longest clip");
        _genre.SelectionChanged += (_, _) =>
        {
            if (!_refreshing)
            {
                _overrides.Clear();
                RefreshAsync();
            }
        };
        ToolTip.SetTip(_genre,
            "Which roles play in the intro, build, break, groove and outro, and in which order they enter");
        // Progressive layering changes the plan but not which cells the user toggled, so overrides
        // are kept here.
        _progressive.IsCheckedChanged += (_, _) => { if (!_refreshing) RefreshAsync(); };
        var reset = new Button { Name = "ResetAutoArrangeMatrix", Content = "Default matrix" };
        // Unlike the combo box handlers this is not guarded by _refreshing, since a button click
        // does not come from the code's own control updates.
        reset.Click += (_, _) => { _overrides.Clear(); RefreshAsync(); };
        var save = new Button { Name = "SaveAutoArrangePreset", Content = "Save matrix as preset…" };
        save.Click += async (_, _) =>
        {
            string? name = await TextPrompt.ShowAsync(
                this, "Save Matrix Preset", "Name:", "My matrix");
            // A null name means the prompt was cancelled, and nothing is saved.
            if (name != null)
            {
                SavePreset(name);
            }
        };
        _apply.Click += (_, _) => Apply();

        // The options and switches rows and the source line dock at the top, the status and
        // buttons bar docks at the bottom, and the scrolling matrix, added last, fills the rest of
        // the DockPanel.
        var options = new WrapPanel { ItemSpacing = 10, LineSpacing = 6 };
        var structureRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        structureRow.Children.Add(new TextBlock { Text = "Structure", VerticalAlignment = VerticalAlignment.Center });
        structureRow.Children.Add(_structures);
        options.Children.Add(structureRow);
        var minutesRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        minutesRow.Children.Add(new TextBlock { Text = "Length, min", VerticalAlignment = VerticalAlignment.Center });
        minutesRow.Children.Add(_minutes);
        options.Children.Add(minutesRow);
        var genreRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        genreRow.Children.Add(new TextBlock { Text = "Matrix", VerticalAlignment = VerticalAlignment.Center });
        genreRow.Children.Add(_genre);
        options.Children.Add(genreRow);
        var sourceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        sourceRow.Children.Add(new TextBlock { Text = "Source", VerticalAlignment = VerticalAlignment.Center });
        sourceRow.Children.Add(_sourceBox);
        options.Children.Add(sourceRow);
        var varyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        varyRow.Children.Add(_vary);
        varyRow.Children.Add(_variation);
        varyRow.Children.Add(new TextBlock { Text = "%", VerticalAlignment = VerticalAlignment.Center });
        ToolTip.SetTip(_progressive, "Layers enter in the intro and leave in the outro one by one");
        ToolTip.SetTip(_buildUps,
            "Filter build-ups into the drops: low cut rises on rhythm, high cut opens on melodic layers, up to 16 bars");
        ToolTip.SetTip(_sends,
            "Reverb send swells into the drops on the melodic layers (first return with a reverb)");
        ToolTip.SetTip(varyRow, "Vary the later drops with Magic Wand, at this strength");
        ToolTip.SetTip(_fills, "Drum fills in the last bar before every section change");
        ToolTip.SetTip(_transitions, "Riser and impact on every drop");
        var switches = new WrapPanel
        {
            Name = "AutoArrangeSwitches",
            ItemSpacing = 14,
            LineSpacing = 4
        };
        switches.Children.Add(_progressive);
        switches.Children.Add(_buildUps);
        switches.Children.Add(_sends);
        switches.Children.Add(varyRow);
        switches.Children.Add(_fills);
        switches.Children.Add(_transitions);
        var top = new StackPanel { Spacing = 6 };
        top.Children.Add(options);
        top.Children.Add(switches);
        top.Children.Add(_source);
        DockPanel.SetDock(top, Dock.Top);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(save);
        buttons.Children.Add(reset);
        buttons.Children.Add(_apply);
        // Docking the buttons right lets the status text, added after them, take the remaining
        // width of the bar.
        DockPanel.SetDock(buttons, Dock.Right);
        var bar = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        bar.Children.Add(buttons);
        bar.Children.Add(_status);
        DockPanel.SetDock(bar, Dock.Bottom);

        var root = new DockPanel { Margin = new Thickness(12) };
        root.Children.Add(top);
        root.Children.Add(bar);
        var scroll = new ScrollViewer { Content = _matrix, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Horizontal scrolling keeps wide matrices with many sections reachable inside the minimum
        // window width.
        root.Children.Add(scroll);
        Content = root;
        // The first preview is built right away; the task is discarded because a constructor
        // cannot await it.
        _ = RefreshAsync();
    }

    /// <summary>Activates the owner's open window, or opens a new one.</summary>
    public static void ShowFor(Window owner, MainViewModel vm)
    {
        // Keeps at most one such window per owner: a second request only brings the existing one
        // to the front.
        var existing = owner.OwnedWindows.OfType<AutoArrangeWindow>().FirstOrDefault();
        if (existing != null)
        {
            existing.Activate();
        }
        else
        {
            new AutoArrangeWindow(vm).Show(owner);
        }
    }

    /// <summary>The current preview.</summary>
    public AutoArrangePlan? Plan => _plan;

    /// <summary>
    /// Fills the matrix choice: the built-in genres, then the user's own presets,
    /// keeping the selected index where it still exists.
    /// </summary>
    private void RefreshPresets()
    {
        _presets = _vm.Session.ArrangePresetStore.All().ToList();
        int selected = _genre.SelectedIndex;
        _genre.ItemsSource = GenreChoices
            .Concat(_presets.Select(p => p.Name + " (yours, " + AutoArranger.GenreName(p.Base) + ")"))
            .ToList();
        // Clamping keeps the index valid after the preset list shrinks, and turns an initial -1
        // into 0.
        _genre.SelectedIndex = Math.Clamp(selected, 0, GenreChoices.Length + _presets.Count - 1);
    }

    /// <summary>
    /// The genre behind the current selection: null for the structure's own genre,
    /// a built-in genre name, or the id of one of the user's presets.
    /// </summary>
    private string? GenreOption() => _genre.SelectedIndex <= 0 ? null
        : _genre.SelectedIndex <= Enum.GetValues<ArrangeGenre>().Length
            ? Enum.GetValues<ArrangeGenre>()[_genre.SelectedIndex - 1].ToString()
            : _presets.ElementAtOrDefault(_genre.SelectedIndex - GenreChoices.Length)?.Id;

    /// <summary>Saves the matrix in the Preview as one of the user's own matrices.</summary>
    public void SavePreset(string name)
    {
        // Uses the same arguments as Apply, including overrides, the genre and the scene, but
        // without the transitions flag.
        var args = ApplyArgs(Options());
        args.Remove("transitions");
        args["name"] = name;
        if (_vm.Execute("arrangement.savePreset", args) is JsonObject saved)
        {
            // Selecting the new preset would otherwise trigger the genre handler, which clears
            // overrides and refreshes in the middle of this update.
            _refreshing = true;
            try
            {
                RefreshPresets();
                int index = _presets.FindIndex(p => p.Id == saved["id"]?.GetValue<string>());
                if (index >= 0)
                {
                    // Preset entries start after the built-in choices, so preset k sits at
                    // GenreChoices.Length + k.
                    _genre.SelectedIndex = GenreChoices.Length + index;
                }
            }
            finally
            {
                _refreshing = false;
            }
            // The toggled cells were saved with the preset that is now selected, so they are
            // cleared before the preview is rebuilt from it.
            _overrides.Clear();
            _vm.InfoText = $"Matrix preset “{saved["name"]}” saved.";
            RefreshAsync();
        }
    }

    private AutoArrangeOptions Options()
    {
        // Most switches use != false, so an indeterminate state counts as on; transitions and vary
        // use == true, so an indeterminate state counts as off. Matrix stays null without
        // overrides so that the planner uses its default matrix, and the override arrays are
        // passed as the same instances. Variation is 0 when vary is off, otherwise the percent
        // divided by 100, with 0.4 when the value is null.
        return new AutoArrangeOptions
        {
            StructureId = (_structures.SelectedItem as StructureChoice)?.Structure.Id,
            TargetMinutes = (double?)_minutes.Value ?? 7,
            Progressive = _progressive.IsChecked != false,
            Genre = GenreOption(),
            SceneId = _sourceBox.SelectedIndex > 0 ? _scenes.ElementAtOrDefault(_sourceBox.SelectedIndex - 1)?.Id : null,
            Matrix = _overrides.Count == 0 ? null
                : _overrides.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<bool>)kv.Value),
            Transitions = _transitions.IsChecked == true,
            BuildUps = _buildUps.IsChecked != false,
            Sends = _sends.IsChecked != false,
            Fills = _fills.IsChecked != false,
            Variation = _vary.IsChecked == true ? (double?)_variation.Value / 100 ?? 0.4 : 0,
        };
    }

    public async Task RefreshAsync()
    {
        // Another project has been loaded since the window opened, so a preview of the old tracks
        // would be meaningless.
        if (_vm.Session.ProjectGeneration != _generation)
        {
            Close();
            return;
        }
        // Preparation failures from I/O or an invalid state are swallowed so that the preview is
        // still built without them.
        try
        {
            await _vm.Session.PrepareAutoNameAsync();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
        }
        Refresh();
    }

    private void Refresh()
    {
        // Fill sets IsChecked on new cells, which must not be taken as user toggles.
        _refreshing = true;
        try
        {
            var options = Options();
            AutoArrangePlan plan;
            try
            {
                plan = _vm.Session.AutoArrangePlan(options);
            }
            catch (ArgumentException e)
            {
                // Clears the grid and disables Apply so that no preview from earlier options stays
                // on screen, and shows the planner's message instead.
                _plan = null;
                _matrix.Children.Clear();
                _matrix.RowDefinitions.Clear();
                _matrix.ColumnDefinitions.Clear();
                _status.Text = e.Message;
                _source.Text = "";
                _apply.IsEnabled = false;
                return;
            }
            // Overrides over tracks the plan no longer contains, or with another
            // section count, are dropped: the checkboxes only edit the current preview.
            foreach (ulong stale in _overrides.Keys
                .Where(k => _overrides[k].Length != plan.Sections.Count || plan.Layers.All(l => l.TrackId != k))
                .ToList())
            {
                _overrides.Remove(stale);
            }
            _plan = plan;
            double beatsPerBar = plan.BeatsPerBar;
            double bpm = _vm.Session.Project.Tempo;
            string sceneNote = plan.SourceScene is { } scene ? $"Peak section from scene “{scene}”" : "Peak section";
            // Positions are in beats: with 4 beats per bar, SourceFrom 64 shows as bar 17 and
            // SourceTo 128 as bar 32, the last bar included. Minutes are beats divided by BPM, so
            // 512 beats at 128 BPM show as 4.0 min.
            _source.Text = $"{sceneNote}: bars {plan.SourceFrom / beatsPerBar + 1:0.##}–{plan.SourceTo / beatsPerBar:0.##} " +
                $"({plan.SourceLength / beatsPerBar:0.##} bars, {plan.SourceLength / bpm:0.0} min) → " +
                $"{plan.TotalBeats / beatsPerBar:0.##} bars, {plan.TotalBeats / bpm:0.0} min at {bpm:0.##} BPM. " +
                "The drops keep the peak section as it is.";
            Fill(plan);
            // Shows a built-in genre's name or the preset's name, and falls back to the raw preset
            // id when the preset is not in the loaded list.
            string genre = plan.Preset == null ? AutoArranger.GenreName(plan.Genre)
                : _presets.FirstOrDefault(p => p.Id == plan.Preset)?.Name ?? plan.Preset;
            // Each planner warning is appended on its own line after the summary.
            _status.Text = $"{plan.Layers.Count} track(s) · {plan.Sections.Count} sections · " +
                $"matrix: {genre} · the arrangement is replaced (one Undo)." +
                string.Concat(plan.Warnings.Select(w => "\n⚠ " + w));
            _apply.IsEnabled = true;
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void Fill(AutoArrangePlan plan)
    {
        _matrix.Children.Clear();
        _matrix.RowDefinitions.Clear();
        _matrix.ColumnDefinitions.Clear();
        // Column 0 holds the track heads, followed by one column per section; row 0 holds the
        // section headers.
        _matrix.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        foreach (var _ in plan.Sections)
        {
            _matrix.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        }
        _matrix.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        double beatsPerBar = plan.BeatsPerBar;
        for (int c = 0; c < plan.Sections.Count; c++)
        {
            var section = plan.Sections[c];
            // Energy is shown only when the plan has a value for that section, so 0.75 appears as
            // "energy 75%".
            string energy = c < plan.Energy.Count ? $"\nenergy {plan.Energy[c] * 100:0}%" : "";
            var header = new TextBlock
            {
                Text = $"{section.Name}\n{section.Length / beatsPerBar:0.##} bars{energy}",
                FontSize = 10,
                Opacity = 0.75,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(4, 0, 4, 4),
                MinWidth = 56,
            };
            Grid.SetColumn(header, c + 1);
            _matrix.Children.Add(header);
        }
        for (int r = 0; r < plan.Layers.Count; r++)
        {
            var layer = plan.Layers[r];
            _matrix.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // The track can be missing from the project; the head then falls back to a grey color.
            var track = _vm.Session.Project.FindTrack(layer.TrackId);
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 8, 0), MinHeight = 24 };
            head.Children.Add(new Border
            {
                Width = 4,
                Height = 16,
                Background = Brush.Parse(track?.Color ?? "#8C8C8C"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            head.Children.Add(new TextBlock
            {
                Text = layer.TrackName,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                MaxWidth = 160,
            });
            head.Children.Add(new TextBlock
            {
                Text = layer.Role == TrackRole.Unknown ? "?" : TrackRoles.DisplayName(layer.Role),
                FontSize = 10,
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center,
            });
            Grid.SetRow(head, r + 1);
            _matrix.Children.Add(head);

            for (int c = 0; c < plan.Sections.Count; c++)
            {
                // Plays, Enter and Exit are indexed by section, so each layer needs at least
                // Sections.Count entries.
                var cell = new CheckBox
                {
                    Name = $"Plays{layer.TrackId}_{c}",
                    IsChecked = layer.Plays[c],
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                double enter = layer.Enter[c], exit = layer.Exit[c];
                // The tooltip appears only when the layer plays part of the section; 1e-9 absorbs
                // floating-point error at the section end. With 4 beats per bar, enter 8 and exit
                // 32 in a 32-beat section read "bars 3–8".
                if (layer.Plays[c] && (enter > 0 || exit < plan.Sections[c].Length - 1e-9))
                {
                    ToolTip.SetTip(cell, $"bars {enter / beatsPerBar + 1:0.##}–" +
                        $"{Math.Min(exit, plan.Sections[c].Length) / beatsPerBar:0.##} of the section");
                }
                // A for-loop variable is shared across iterations, so the lambda captures these
                // copies; otherwise every cell would write to the last column.
                ulong trackId = layer.TrackId;
                int column = c;
                cell.IsCheckedChanged += (_, _) =>
                {
                    if (_refreshing || _plan is null)
                    {
                        return;
                    }
                    // The first toggle on a row copies the layer's current Plays as the override,
                    // so the untouched cells in that row keep their planned values.
                    if (!_overrides.TryGetValue(trackId, out var row))
                    {
                        _overrides[trackId] = row = _plan.Layers.First(l => l.TrackId == trackId).Plays.ToArray();
                    }
                    row[column] = cell.IsChecked == true;
                    // The new plan is built with the edited row as its matrix and replaces this
                    // grid, this cell included.
                    RefreshAsync();
                };
                Grid.SetRow(cell, r + 1);
                Grid.SetColumn(cell, c + 1);
                _matrix.Children.Add(cell);
            }
        }
    }

    /// <summary>
    /// Genre, scene and matrix are added only when set, so the command sees those keys missing
    /// rather than null. The matrix is keyed by track id as a decimal string with one bool per
    /// section, such as {"42":[false,true,true]}.
    /// </summary>
    private static JsonObject ApplyArgs(AutoArrangeOptions options)
    {
        var args = new JsonObject
        {
            ["structureId"] = options.StructureId,
            ["targetMinutes"] = options.TargetMinutes,
            ["progressive"] = options.Progressive,
            ["transitions"] = options.Transitions,
            ["buildUps"] = options.BuildUps,
            ["variation"] = options.Variation,
            ["sends"] = options.Sends,
            ["fills"] = options.Fills,
        };
        if (options.Genre is { } genre)
        {
            args["genre"] = genre;
        }
        if (options.SceneId is { } sceneId)
        {
            args["sceneId"] = sceneId;
        }
        if (options.Matrix is { } matrix)
        {
            args["matrix"] = new JsonObject(matrix.Select(kv =>
                new KeyValuePair<string, JsonNode?>(kv.Key.ToString(), new JsonArray(kv.Value.Select(b =>
                    (JsonNode?)b).ToArray()))));
        }
        return args;
    }

    public void Apply()
    {
        if (_plan == null)
        {
            return;
        }
        // Arguments are rebuilt from the current controls rather than taken from _plan, so
        // switches changed since the last preview still take effect.
        var args = ApplyArgs(Options());
        if (_vm.Execute("arrangement.autoArrange", args) is JsonObject result)
        {
            // Bars are computed with the preview's beats per bar; a missing totalBeats shows as 0
            // bars.
            double beatsPerBar = _plan.BeatsPerBar;
            _vm.InfoText = $"Auto-Arrange: {result["structureName"]} · " +
                $"{(result["totalBeats"]?.GetValue<double>() ?? 0) / beatsPerBar:0.##} bars; Undo restores the peak section. " +
                "To check it, right-click the energy bar → Measure Loudness by Render: each section's loudness should follow its energy; then Auto Mix.";
            // Close is queued on the UI thread instead of running inside the click handler.
            Avalonia.Threading.Dispatcher.UIThread.Post(Close);
        }
    }

    /// <summary>
    /// The ComboBox has no item template, so each entry is shown through this ToString.
    /// </summary>
    private sealed record StructureChoice(SongStructure Structure)
    {
        public override string ToString() => $"{Structure.Name} · {Structure.Parts.Count} parts";
    }
}
