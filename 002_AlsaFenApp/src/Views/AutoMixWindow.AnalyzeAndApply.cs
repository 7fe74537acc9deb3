using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.App.Views;

/// <summary>
/// Auto Mix: analyses the mix and offers what it finds as suggestions, each of which
/// the mixer accepts or leaves.
/// </summary>
public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    public async Task AnalyzeAsync(bool quiet = false)
    {
        Begin(quiet ? "Something changed: listening again…" : "Listening to the arrangement…");
        JsonNode? result = null;
        // A SelectedIndex of −1 (nothing chosen) clamps to the first template.
        var args = new JsonObject { ["template"] = _templates[Math.Clamp(_template.SelectedIndex, 0, _templates.Count - 1)].Id };
        if (_loopOnly.IsChecked == true) args["loop"] = true;
        try { result = await _vm.ExecuteAsync("automix.analyze", args); }
        finally { End(result); }
    }

    public async Task ApplyAllAsync()
    {
        // Read before Begin, like the plan in ApplyAsync, so the track list comes from the
        // analysis shown when the button was pressed. Tracks the user excluded are left out.
        var analysis = _vm.Session.AutoMix;
        if (analysis is null) return;
        Begin("Building the racks and fitting them on renders…");
        JsonNode? result = null;
        try
        {
            result = await _vm.ExecuteAsync("automix.applyAll", new JsonObject
            {
                ["levels"] = _levels.IsChecked == true, ["space"] = _space.IsChecked == true,
                ["trackIds"] = new JsonArray([.. analysis.Plan.Moves.Select(m => m.TrackId).Where(id => !_excluded.Contains(id))
                    .Select(id => (JsonNode)id)])
            });
        }
        finally { End(result); }
    }

    /// <summary>Apply one finding, or one of its fixes.</summary>
    public async Task AcceptAsync(string findingId, string? fixId = null)
    {
        Begin("Applying the fix and checking it on a new render…");
        JsonNode? result = null;
        var args = new JsonObject { ["id"] = findingId };
        if (fixId is not null) args["fix"] = fixId;
        try { result = await _vm.ExecuteAsync("automix.accept", args); }
        finally { End(result); }
    }

    /// <summary>Apply the suggestions ticked in the listing, in one go.</summary>
    public async Task AcceptSelectedAsync(IReadOnlyList<string> ids)
    {
        // An empty selection returns before the busy dialog opens.
        if (ids.Count == 0) return;
        Begin($"Applying {ids.Count} fixes and checking them on a new render…");
        JsonNode? result = null;
        try
        {
            result = await _vm.ExecuteAsync("automix.acceptMany", new JsonObject
            {
                ["items"] = new JsonArray([.. ids.Select(id => (JsonNode)new JsonObject { ["id"] = id })]),
            });
        }
        finally
        {
            // Runs in finally, so the ticks clear even when the batch fails.
            _picked.Clear();
            End(result);
        }
    }

    /// <summary>
    /// Apply every current suggestion in one category, by its kind: one gesture instead of
    /// one click per suggestion.
    /// </summary>
    public async Task AcceptKindAsync(AutoMixFindingKind kind)
    {
        Begin($"Applying every {kind} suggestion and checking on a new render…");
        JsonNode? result = null;
        try { result = await _vm.ExecuteAsync("automix.acceptKind", new JsonObject { ["kind"] = kind.ToString().ToLowerInvariant() }); }
        finally { End(result); }
        // Set after End so this count replaces whatever status End leaves; it is only written when
        // the response carries "accepted", so a failed run keeps End's text.
        if (result?["accepted"] is { } accepted)
            _status.Text = $"Accepted {(int)accepted} {kind} suggestion{((int)accepted == 1 ? "" : "s")}.";
    }

    public async Task ApplyAsync()
    {
        var analysis = _vm.Session.AutoMix;       // captured before the busy dialog opens
        if (analysis is null) return;
        Begin("Applying the plan and checking it on renders…");
        JsonNode? result = null;
        try
        {
            result = await _vm.ExecuteAsync("automix.apply", new JsonObject
            {
                ["levels"] = _levels.IsChecked == true, ["space"] = _space.IsChecked == true,
                ["trackIds"] = new JsonArray([.. analysis.Plan.Moves.Select(m => m.TrackId).Where(id => !_excluded.Contains(id))
                    .Select(id => (JsonNode)id)])
            });
        }
        finally { End(result); }
    }

    // ── Compare with Reference, all the parts at once ──────────────────────────

    /// <summary>
    /// The stem comparison, wired in once: the Compare button with its tooltip and action,
    /// the dimmed note, and the section added under the tone view.
    /// </summary>
    void BuildStemCompare()
    {
        ToolTip.SetTip(_compareStems, "Split the reference into drums, bass, other and vocals with the stem model, render the project's parts the same way by their roles, and compare each part's level, tone and width with the reference's. The differences come as suggestions with ready fixes. The stems of the reference are kept, so comparing again only renders the project.");
        _compareStems.Click += async (_, _) => await CompareStems();
        _stemNote[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Nd.Brush.TextDim");
        // They are taken out of the rows the window's layout first put them in.
        foreach (var part in new Control[] { _compareStems, _stemTable, _stemNote })
            (part.Parent as Panel)?.Children.Remove(part);
        _stemSection = StemSection();
        _toneView.Children.Add(_stemSection);
    }

    /// <summary>
    /// The block that follows the tone chart: a header with the Compare action, the
    /// comparison table, and the note under it.
    /// </summary>
    StackPanel StemSection()
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Stems against the Reference", FontSize = 11, FontWeight = FontWeight.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center },
                _compareStems,
            }
        };
        return new StackPanel
        {
            Name = "AutoMixStemSection", Spacing = 4, Margin = new Thickness(0, 8, 0, 0),
            Children = { header, _stemTable, _stemNote }
        };
    }

    /// <summary>Signed with one decimal and its minus sign: the reading's own convention.</summary>
    static string Signed(double value, string unit = "")
        => double.IsFinite(value) ? (value >= 0 ? "+" : "−") + Math.Abs(value).ToString("0.0", CultureInfo.InvariantCulture) + unit : "—";

    void ShowStemCompare(AutoMixAnalysis? analysis)
    {
        if (_stemSection is null) return;
        var session = _vm.Session;
        // Without a reference there is nothing to compare against, so the whole section hides.
        _stemSection.IsVisible = analysis?.Listening.Reference is not null;
        // Comparing is offered only for a fresh analysis, with no Auto Mix run or stem split in
        // flight.
        _compareStems.IsEnabled = !session.IsAutoMixRunning && analysis is { Stale: false } && !session.IsSeparatingStems;
        var comparison = session.AutoMixStemComparison;
        var current = session.AutoMixStemComparisonCurrent;
        // The split is cached, so the button reads as an update once there is one to refresh;
        // the note says when the table no longer describes the project as it stands now.
        _compareStems.Content = comparison is null ? "Compare Stems" : "Compare Again";
        // The table is rebuilt from nothing on every call, rows as well as cells, so no row from
        // an earlier comparison survives.
        _stemTable.Children.Clear();
        _stemTable.RowDefinitions.Clear();
        _stemTable.IsVisible = comparison is not null;
        if (comparison is null)
        {
            _stemNote.Text = session.CanSeparateStems
                ? "Split the reference into stems and compare each part of the mix with its stem: how loud it sits in the mix, its tone and its width."
                : session.StemsUnavailableReason;
            return;
        }
        _stemTable.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // The header follows AutoMixBands.Names, and the tone cells start at column 3. The band
        // count in each pair's Tone must match it, or the cells and the Width column land under
        // the wrong headers.
        string[] headers = ["Stem", "Ours", "Level", .. AutoMixBands.Names, "Width"];
        void Cell(int row, int column, string text, bool head = false, bool danger = false, string? tip = null)
        {
            var cell = head ? Header(text) : Value(text);
            if (danger) cell.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Nd.Brush.Error"));
            if (tip is not null) ToolTip.SetTip(cell, tip);
            AutoMixWindow.Cell(_stemTable, row, column, cell);
        }
        for (var c = 0; c < headers.Length; c++) Cell(0, c, headers[c], head: true);
        for (var r = 0; r < comparison.Stems.Count; r++)
        {
            var pair = comparison.Stems[r];
            var row = r + 1;
            _stemTable.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Cell(row, 0, pair.Stem);
            // Tracks that have no name are dropped, so the count shown can be smaller than the
            // number of track ids.
            var lineup = pair.Tracks.Select(id => session.Project.FindTrack(id)?.Name).OfType<string>().ToList();
            Cell(row, 1, lineup.Count == 0 ? "none" : lineup.Count == 1 ? lineup[0] : $"{pair.Ours} ({lineup.Count})",
                tip: lineup.Count > 1 ? string.Join(", ", lineup) : null);
            // Example: ours sits at −8 dB against our mix and their stem at −10 dB against their
            // song, which reads "+2.0 dB". It is highlighted from 1.5 dB either way.
            Cell(row, 2, Signed(pair.Level, " dB"), danger: Math.Abs(pair.Level) >= 1.5,
                tip: "Ours against the whole mix, less the reference's stem against its whole song: + is louder in the mix than theirs.");
            // Every band with one decimal and its sign ("−0.2", "+17.0").
            for (var b = 0; b < pair.Tone.Length; b++)
                Cell(row, 3 + b, Signed(pair.Tone[b]), danger: Math.Abs(pair.Tone[b]) >= 3,
                    tip: AutoMixBands.Names[b] + " (" + AutoMixBands.Ranges[b] + "): how much more of the part's power ours has there, dB.");
            // Example: the reference stem's correlation 0.80 less ours 0.60 reads "+0.20", shown
            // with two decimals unlike the dB columns. A non-finite width shows "—" and is never
            // highlighted, because the comparison with NaN is false.
            Cell(row, 3 + pair.Tone.Length, double.IsFinite(pair.Width)
                    ? (pair.Width >= 0 ? "+" : "−") + Math.Abs(pair.Width).ToString("0.00", CultureInfo.InvariantCulture) : "—",
                danger: Math.Abs(pair.Width) >= 0.15, tip: "The reference stem's stereo correlation less ours: + is wider than theirs.");
        }
        _stemNote.Text = current
            ? "Against " + comparison.Reference + ", each part against its own mix. The highlighted differences are suggestions with fixes."
            : "Made before the last change: Compare Again for suggestions that fit the mix now.";
    }

    static readonly string?[] SpeakerKeys = [null, "phone", "laptop", "earbuds", "car", "club"];
    static readonly double[] ShowFromValues = [0.0, 0.15, 0.25, 0.35, 0.5];

    /// <summary>The chart's triple read-out: reference / yours / the gap.</summary>
    internal static string Compare(double x, double y, string unit) => $"{x:0.0} / {y:0.0}{unit} ({y - x:+0.0;−0.0;0})";

    /// <summary>0..1 as a whole percentage.</summary>
    internal static string Share(double v) => $"{v * 100:0}%";

    sealed class StageRow : Panel
    {
        const double Gap = 4;
        /// <summary>The horizontal center, in points across the usable width, of one badge by its angle.</summary>
        static double Center(Control child, double width)
            => (((double?)child.Tag ?? 0) + 90) / 180 * width;

        /// <summary>Every badge at its arrangement: left edge clamped into bounds, stacked into lanes where closeness would otherwise cover one another.</summary>
        List<(Control Child, double X, int Lane)> Lay(double width)
        {
            var placed = new List<(Control, double, int)>();
            var ends = new List<double>();
            // Badges are placed left to right by angle, so each lane's end is the right edge of
            // its last badge, and one left-to-right pass is enough to find the free lanes.
            foreach (var child in Children.OrderBy(c => (double?)c.Tag ?? 0))
            {
                var w = child.DesiredSize.Width;
                // Keeps the whole badge inside the width. Math.Max(0, …) covers a badge wider than
                // the row: it sits at 0 and overflows to the right, since Clamp needs max ≥ min.
                var x = Math.Clamp(Center(child, width) - w / 2, 0, Math.Max(0, width - w));
                // A badge takes the first lane whose last badge ends at least Gap before its left
                // edge. With badges 40 wide at x = 0 and x = 30, the second overlaps (40 + 4 > 30)
                // and drops to lane 1.
                var lane = ends.FindIndex(end => end + Gap <= x);
                // No lane has room, so a new one opens below the others.
                if (lane < 0) { lane = ends.Count; ends.Add(0); }
                ends[lane] = x + w;
                placed.Add((child, x, lane));
            }
            return placed;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Measured unbounded so each badge reports its natural width, which Lay needs to find
            // overlaps.
            foreach (var c in Children) c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // A parent that offers unbounded width (a scroll host, say) gets a
            // presentable default width instead.
            var width = double.IsFinite(availableSize.Width) ? availableSize.Width : 600;
            // Lanes are counted from zero, so the highest lane + 1 is the count. With no badges
            // the row has no lanes and no height.
            var lanes = Lay(width).Select(l => l.Lane + 1).DefaultIfEmpty(0).Max();
            // Every lane gets the height of the tallest badge plus Gap.
            return new Size(width, lanes * (Children.Select(c => c.DesiredSize.Height).DefaultIfEmpty(0).Max() + Gap));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var (child, x, lane) in Lay(finalSize.Width))
                child.Arrange(new Rect(x, lane * (child.DesiredSize.Height + Gap), child.DesiredSize.Width, child.DesiredSize.Height));
            return finalSize;
        }
    }
}
