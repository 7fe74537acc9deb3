/*
 * Auto Mix window state and the popups it opens from its toolbar. ShowFor keeps one window per
 * owner by reusing an owned instance. Show switches between the four tab views by toggling
 * visibility and the "on" style class. The tour, role-name, parts-options and parts-table popups
 * are flyouts built in code. The role-name and parts-options popups send JSON commands through the
 * view model's Execute or ExecuteAsync, then report in the status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>
/// The engineer's window: one per owner, so opening it again brings the one already on screen
/// forward rather than stacking another on top.
/// </summary>
public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    /// <summary>
    /// Nine column widths for an Avalonia grid definition: eight fixed pixel widths, with the star
    /// column taking whatever width is left.
    /// </summary>
    private const string ColumnWidths = "22,110,110,104,*,105,90,85,100";

    private readonly MainViewModel _vm;
    private readonly HashSet<int> _withdrawPicked = [];
    private IReadOnlyList<AlsaFen.Core.AutoMix.AutoMixTemplate> _templates = [];
    /// <summary>
    /// Ticks every 100 ms; the idle timer below ticks once a second.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly DispatcherTimer _idle = new() { Interval = TimeSpan.FromSeconds(1) };
    private AlsaFen.Core.Model.Project _seen;
    private DateTime _changed;
    /// <summary>
    /// Together with _seen, _changed and Clock, this is the seconds-of-quiet threshold compared
    /// against the time of the last change.
    /// </summary>
    public const double IdleSeconds = 3;
    private readonly HashSet<ulong> _excluded = [];
    private bool _building;
    /// <summary>
    /// Findings paired with the card built for each, kept in display order.
    /// </summary>
    private readonly List<(AlsaFen.Core.AutoMix.AutoMixFinding Finding, Border Card)> _cardOrder = [];
    private StackPanel _cardTools;
    private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private string _currentCard;
    private readonly HashSet<string> _picked = [];
    // The withdraw row under the cards, the open track story, the track a what-if moves, and
    // whether the story plays with the track bypassed.
    private readonly StackPanel _withdrawPanel = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
    private Flyout? _storyFlyout;
    private ulong? _whatIfTarget;
    private bool _storyBypassed;
    private StackPanel _stemSection;

    /// <summary>
    /// Busy exactly while the session reports an Auto Mix run in progress.
    /// </summary>
    public bool IsBusy => _vm.Session.IsAutoMixRunning;

    /// <summary>
    /// Replaceable time source, so reads of the current time can be controlled; defaults to local
    /// wall-clock time.
    /// </summary>
    internal Func<DateTime> Clock { get; set; } = () => DateTime.Now;

    public static AutoMixWindow ShowFor(Window owner, MainViewModel vm)
    {
        // Only windows owned by this owner are searched, so a different owner gets its own window.
        var open = owner.OwnedWindows.OfType<AutoMixWindow>().FirstOrDefault();
        if (open is not null)
        {
            open.Activate();
            return open;
        }
        var window = new AutoMixWindow(vm);
        window.Show(owner);
        return window;
    }

    /// <summary>
    /// true selects Suggestions and false selects Plan.
    /// </summary>
    public void ShowTab(bool suggestions) => Show(suggestions ? Tab.Suggestions : Tab.Plan);

    public void ShowStage() => Show(Tab.Stage);

    public void ShowTone() => Show(Tab.Tone);

    internal AlsaFen.App.Controls.AutoMixSpectrumView Spectrum => _spectrum;

    void Show(Tab tab)
    {
        _cardsView.IsVisible = tab == Tab.Suggestions;
        _planView.IsVisible = tab == Tab.Plan;
        _stageView.IsVisible = tab == Tab.Stage;
        _toneView.IsVisible = tab == Tab.Tone;
        // The plan controls and Apply button show only on Plan and Stage; Suggestions and Tone
        // hide them.
        _planControls.IsVisible = _apply.IsVisible = tab is Tab.Plan or Tab.Stage;
        _cardsTab.Classes.Set("on", tab == Tab.Suggestions);
        _planTab.Classes.Set("on", tab == Tab.Plan);
        _stageTab.Classes.Set("on", tab == Tab.Stage);
        _toneTab.Classes.Set("on", tab == Tab.Tone);
    }

    // Rebuilds on any change to the session that happens while no run is going.
    void OnSessionChanged(object? sender, EventArgs e)
    {
        // Changes made during a run are ignored here, so the view is not rebuilt while a run is in
        // progress.
        if (!_vm.Session.IsAutoMixRunning) Rebuild();
    }

    /// <summary>
    /// Formats with the invariant culture so the decimal point never depends on locale. Any
    /// non-finite value, including +∞ and NaN, prints as "-inf". Every hyphen becomes a typographic
    /// minus, so −3.2 reads "−3.2".
    /// </summary>
    static string N(double v, string format = "0.0") =>
        (double.IsFinite(v) ? v.ToString(format, System.Globalization.CultureInfo.InvariantCulture)
                            : "-inf").Replace('-', '−');

    /// <summary>
    /// Only positives get an explicit plus; negatives already carry N's minus. 1.5 → "+1.5", −2 →
    /// "−2.0", 0 → "0.0".
    /// </summary>
    static string Signed(double v) => (v > 0 ? "+" : "") + N(v);

    /// <summary>
    /// "?" one step at a time with flyouts: each points at a control with what it does and what
    /// to do next.  A step whose control is not visible is anchored to the status line instead.
    /// </summary>
    internal void ShowTour(int step)
    {
        var stops = new (Control control, string text)[]
        {
            (_analyze, "1/5 · Analyze renders each track and the mix, works out what each track is, and lists what to fix for the chosen genre."),
            (_cardsTab, "2/5 · Suggestions: each card says what is wrong and why; Preview hears a fix, Accept applies it and checks it on a new render."),
            (_planTab, "3/5 · Plan: the level and place Auto Mix aims for on every track, with the reason. Hear Plan plays it before anything changes."),
            (_apply, "4/5 · Apply sets the plan's faders and places; Apply All adds a rack of its own on each track. Undo takes either back."),
            (_mixSpace, "5/5 · Mix Space shows where every track stands in the room; drag a sound to move it."),
        };
        // An out-of-range step ends the tour. Pressing Done on the last stop calls ShowTour(5),
        // which returns here, so the tour simply closes.
        if (step < 0 || step >= stops.Length) return;
        // Hidden controls cannot anchor a flyout, so the status line stands in for them.
        Control anchor = stops[step].control.IsEffectivelyVisible ? stops[step].control : _status;
        var flyout = new Flyout
        {
            Placement = PlacementMode.Bottom,
            Content = new StackPanel
            {
                Name = "AutoMixTourStep",
                Spacing = 6,
                Margin = new Thickness(8),
                Children =
                {
                    new TextBlock
                    {
                        Text = stops[step].text,
                        MaxWidth = 320,
                        FontSize = 10,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new Button
                    {
                        Name = "AutoMixTourNext",
                        Content = step == stops.Length - 1 ? "Done" : "Next",
                        Height = 24,
                    },
                },
            },
        };
        ((Button)((StackPanel)flyout.Content).Children[1]).Click += (_, _) =>
        {
            // The current flyout is hidden before the next opens, so only one step is on screen at
            // a time.
            flyout.Hide();
            ShowTour(step + 1);
        };
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// The names Name Tracks would give every track, with a tick per track so a track the engineer
    /// named is left out: all ticked applies them all, any left unticked is left alone.
    /// The ticked set lives beside the list and Rename reads it.
    /// </summary>
    internal void ShowRoleNames()
    {
        var pairs = _vm.Session.AutoMixRoleNames();
        // With no suggested names, no flyout opens at all.
        if (pairs.Count == 0) return;
        // Starts with every id so the set matches the boxes, which are all created checked.
        var picked = pairs.Select(p => p.Item1).ToHashSet();   // all ticked from the start
        var list = new StackPanel
        {
            Name = "AutoMixRoleNameList",
            Spacing = 4,
            Margin = new Thickness(8),
        };
        foreach (var (id, old, role) in pairs)
        {
            var box = new CheckBox
            {
                Name = $"AutoMixRoleName:{id}",
                IsChecked = true,
                Content = $"{old} → {role}",
                FontSize = 10,
            };
            // The handler closes over both box and picked, keeping the set in step with each tick
            // or untick.
            box.IsCheckedChanged += (_, _) =>
                { if (box.IsChecked == true) picked.Add(id); else picked.Remove(id); };
            list.Children.Add(box);
        }
        var apply = new Button { Name = "AutoMixRoleNamesApply", Content = "Rename", Height = 24 };
        list.Children.Add(apply);
        var flyout = new Flyout
        {
            Placement = PlacementMode.Bottom,
            Content = new ScrollViewer { Content = list, MaxHeight = 400 },
        };
        apply.Click += (_, _) =>
        {
            // Only the ticked ids are sent; with every box unticked an empty array goes out.
            var result = _vm.Execute("automix.applyRoleNames", new System.Text.Json.Nodes.JsonObject
            {
                ["trackIds"] = new System.Text.Json.Nodes.JsonArray(picked
                    .Select(x => (System.Text.Json.Nodes.JsonNode?)x).ToArray()),
            });
            // A numeric "renamed" field gives the count; otherwise the view model's info text
            // explains what happened.
            _status.Text = result?["renamed"] is { } n ? $"{(int)n} tracks named after their roles."
                                                       : _vm.InfoText;
            flyout.Hide();
            Rebuild();
        };
        flyout.ShowAt(_roleNames);
    }

    /// <summary>
    /// How many bars each part spans and which of the song's sections are listened to;
    /// Listen stores the choice and then analyzes the parts.
    /// </summary>
    internal void ShowPartsOptions()
    {
        var box = new StackPanel
        {
            Name = "AutoMixPartsOptions",
            Spacing = 6,
            Margin = new Thickness(8),
            MinWidth = 220,
        };
        // Maps the stored bar count to a list index: 4 → 0, 16 → 2, and any other value, including
        // 8, → 1.
        var bars = new ComboBox
        {
            Name = "AutoMixPartBars",
            ItemsSource = new[] { "4 bars", "8 bars", "16 bars" },
            SelectedIndex = _vm.Session.AutoMixPartBars switch { 4 => 0, 16 => 2, _ => 1 },
            Height = 24,
            FontSize = 10,
        };
        box.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Each part", FontSize = 10, VerticalAlignment = VerticalAlignment.Center },
                bars,
            },
        });
        var names = _vm.Session.AutoMixSectionNames();
        var toggles = new List<CheckBox>();
        for (var i = 0; i < names.Count; i++)
        {
            // A null stored selection means no choice has been made yet, so every section starts
            // ticked.
            var toggle = new CheckBox
            {
                Name = $"AutoMixPartSection:{i}",
                Content = names[i],
                FontSize = 10,
                IsChecked = _vm.Session.AutoMixPartSections?.Contains(i) ?? true,
            };
            toggles.Add(toggle);
            box.Children.Add(toggle);
        }
        // The hint replaces the section list only when the song has no named sections.
        if (names.Count == 0)
            box.Children.Add(new TextBlock
            {
                Text = "No sections: four parts a quarter of the song apart.",
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 260,
            });
        var listen = new Button { Name = "AutoMixPartsListen", Content = "Listen", Height = 24 };
        box.Children.Add(listen);
        var flyout = new Flyout
        {
            Placement = PlacementMode.Bottom,
            Content = new ScrollViewer { Content = box, MaxHeight = 420 },
        };
        listen.Click += async (_, _) =>
        {
            // Collects the indexes of ticked boxes, which match the section positions in names.
            var picked = toggles.Select((b, i) => (b, i))
                .Where(x => x.b.IsChecked == true).Select(x => (System.Text.Json.Nodes.JsonNode?)x.i).ToList();
            // Inverse of the mapping above: index 0 → 4, 2 → 16, anything else → 8 bars.
            var options = new System.Text.Json.Nodes.JsonObject
            {
                ["bars"] = bars.SelectedIndex switch { 0 => 4, 2 => 16, _ => 8 },
            };
            // Section keys are sent only when sections exist; otherwise neither "all" nor
            // "sections" is set.
            if (names.Count > 0)
            {
                // Refuses an empty choice and leaves the flyout open for another try.
                if (picked.Count == 0) { _status.Text = "Choose at least one section."; return; }
                // A full selection is sent as "all" instead of listing every index.
                if (picked.Count == names.Count) options["all"] = true;
                else options["sections"] = new System.Text.Json.Nodes.JsonArray(picked.ToArray());
            }
            // A null reply means the options were rejected; the flyout stays open and the reason
            // goes to the status line.
            if (_vm.Execute("automix.partsOptions", options) is null) { _status.Text = _vm.InfoText; return; }
            flyout.Hide();
            // The analysis only starts after the options have been stored.
            Begin("Listening to each part…");
            System.Text.Json.Nodes.JsonNode? result = null;
            // The finally block means End always runs, receiving null if the command throws before
            // returning.
            try { result = await _vm.ExecuteAsync("automix.analyzeParts", new System.Text.Json.Nodes.JsonObject()); }
            finally { End(result); }
        };
        flyout.ShowAt(_parts);
    }

    /// <summary>
    /// Every part's level against the loudest part and its share of lows, mids and highs,
    /// as a table.
    /// </summary>
    internal void ShowPartsTable()
    {
        var rows = _vm.Session.AutoMixPartsTable();
        var grid = new Grid
        {
            Name = "AutoMixPartsGrid",
            Margin = new Thickness(8),
            ColumnDefinitions = new("Auto,Auto,Auto,Auto,Auto"),
            ColumnSpacing = 12,
            RowSpacing = 2,
        };
        // Row 0 is the header row; each part then adds its own row before filling it, so part r
        // lands on grid row r + 1.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var headers = new[] { "Part", "Level", "Lows", "Mids", "Highs" };
        // A local shortcut to the static grid helper that picks header or value styling.
        void Cell(int row, int column, string text, bool head = false) =>
            AutoMixWindow.Cell(grid, row, column, head ? Header(text) : Value(text));
        for (var c = 0; c < headers.Length; c++) Cell(0, c, headers[c], true);
        for (var r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var row = rows[r];
            Cell(r + 1, 0, row.Name);
            // A non-finite level shows "silent" and exactly 0 shows "loudest". Any other level is
            // formatted with the current culture, unlike N, so −6.2 shows "-6.2 dB".
            Cell(r + 1, 1, double.IsFinite(row.FromLoudestDb)
                ? row.FromLoudestDb == 0 ? "loudest" : $"{row.FromLoudestDb:0.0} dB"
                : "silent");
            // The band shares are fractions, so 0.42 prints as "42 %".
            Cell(r + 1, 2, $"{row.Lows * 100:0} %");
            Cell(r + 1, 3, $"{row.Mids * 100:0} %");
            Cell(r + 1, 4, $"{row.Highs * 100:0} %");
        }
        var flyout = new Flyout { Placement = PlacementMode.Bottom, Content = grid };
        flyout.ShowAt(_partsTable);
    }
}
