/*
 * Builds the AutoMix window's controls for saving, exporting and importing balance templates, tilt
 * knobs, a per-track fader what-if with bypass and solo toggles, a side-by-side stem comparison
 * and a plane-changing chip, plus small helpers that filter and rank findings. Controls turn user
 * actions into named commands sent through `_vm.Execute` or `_vm.ExecuteAsync`, each with a
 * dictionary of arguments. Several handlers then call `Rebuild` or write to `_status` so the
 * window shows the result. The tilt knob checks `_building` so that values set while the window is
 * rebuilt send no command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.App.Views;

/// <summary>
/// The AutoMix window.
/// </summary>
public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    /// <summary>
    /// Listen now, unless AutoMix is already busy.
    /// </summary>
    async void ListenIfIdle()
    {
        await ListenIfIdleAsync();
    }

    async void StartAnalysis()
    {
        await AnalyzeAsync(false);
    }

    async void StartApply()
    {
        await ApplyAsync();
    }

    /// <summary>
    /// Save the current balance as a named template.
    /// </summary>
    async void SaveTilt()
    {
        // The prompt is prefilled with "My Balance" and its result is checked next, so an empty,
        // blank or cancelled answer sends no command.
        var name = await TextPrompt.ShowAsync(this, "Save as Template", "Name", "My Balance");
        if (string.IsNullOrWhiteSpace(name))
            return;
        // A refused save (no analysis yet, a genre's name) tells why on the status line.
        if (_vm.Execute("automix.saveTemplate",
            new() { ["name"] = name }) is null)
            _status.Text = _vm.InfoText;
        // Runs whether the save was accepted or refused, so the template list matches the session
        // either way.
        Rebuild();
    }

    async void ExportTemplate(object? sender, RoutedEventArgs e)
    {
        // Only a user template whose Id equals the session's current template id can be exported;
        // if none matches, the method returns without opening a picker.
        var template = _vm.Session.AutoMixUserTemplates.FirstOrDefault(
            t => t.Id == _vm.Session.AutoMixTemplateId);
        if (template == null)
            return;
        // The suggested file name is the template name plus the extension, e.g. "My
        // Balance.gasmix".
        var picked = await StorageProvider.SaveFilePickerAsync(new()
        {
            Title = "Export Mix Template",
            SuggestedFileName = template.Name + ".gasmix",
            DefaultExtension = ".gasmix",
            FileTypeChoices = new[] { TemplateFiles },
        });
        // A cancelled picker gives null, and an item with no local file path also gives null;
        // either way nothing is exported.
        string? path = picked?.TryGetLocalPath();
        if (path != null)
            _vm.Execute("automix.exportTemplate",
                new() { ["template"] = template.Id, ["path"] = path });
    }

    async void ImportTemplate(object? sender, RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Import Mix Template",
            AllowMultiple = false,
            FileTypeFilter = new[] { TemplateFiles },
        });
        // A cancelled picker returns an empty list, so `path` stays null and nothing is imported
        // or rebuilt.
        string? path = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        if (path != null)
        {
            _vm.Execute("automix.importTemplate", new() { ["path"] = path });
            Rebuild();
        }
    }

    /// <summary>
    /// Both the export and the import pickers use this file type, so they offer the same pattern.
    /// </summary>
    static readonly FilePickerFileType TemplateFiles = new("GAS mix template")
    {
        Patterns = new[] { "*.gasmix" }, MimeTypes = new[] { "application/json" },
    };

    /// <summary>
    /// Whether a name is not among those already taken.
    /// </summary>
    static bool NameIsFree(IReadOnlyList<string> taken, string n) => !taken.Contains(n);

    /// <summary>
    /// A knob for one group's tilt, labelled with the amount.
    /// </summary>
    Border? TiltKnob(string group, double db, string target)
    {
        var label = new TextBlock { FontSize = 9 };
        // The range is symmetric around zero at ±`DawSession.MaxTiltDb`, and `Value` is set before
        // the change handler is attached, so building the knob sends no command.
        var knob = new Slider { Minimum = -DawSession.MaxTiltDb, Maximum = DawSession.MaxTiltDb, Value = db, Width = 110 };
        AutoMixGlyphs.GiveTicks(knob);
        // `group` must be non-empty because its first character is read; e.g. "bass" at 1.5 reads
        // "Bass +1.5", a negative value uses a minus sign and zero shows "0".
        void Label() => label.Text =
            $"{char.ToUpperInvariant(group[0])}{group[1..]} {knob.Value:+0.0;−0.0;0}";
        Label();
        knob.ValueChanged += (_, _) =>
        {
            Label();
            // While `_building` is set, only the label follows the value, so a rebuild does not
            // send tilt commands back.
            if (!_building)
                _vm.Execute("automix.tilt", new() { ["group"] = group, ["db"] = knob.Value });
        };
        var border = new Border
        {
            Padding = new Thickness(6, 2), CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Colors.White, 0.04),
            Child = new StackPanel { Spacing = 6, Children = { knob, label } },
        };
        ToolTip.SetTip(border, target);
        return border;
    }

    /// <summary>
    /// The log grid's cells, and the version picker that shows the changes
    /// against a later log entry.
    /// </summary>
    void AppendLogRows(Avalonia.Controls.Grid grid, IReadOnlyList<string> log,
        int from, ComboBox target, List<int> later, Control anchor, Flyout flyout)
    {
        string Row(int i) => "Before: " + log[i];

        // One cell of the grid: the header, or one attempt's three lines.
        void Row2(int r, int c, string text, bool head = false) =>
            grid.Children.Add(AutoMixWindow.SetCell(new TextBlock
            {
                Text = text, FontSize = 10, FontWeight = head ? FontWeight.SemiBold : FontWeight.Normal,
                Margin = new Thickness(0, 1, 14, 1),
            }, r, c));

        // Index 0 means no later entry; a higher index maps one back into `later`, e.g.
        // SelectedIndex 2 compares against `later[1]`. The flyout is hidden before the changes are
        // shown.
        target.SelectionChanged += (_, _) =>
        {
            flyout.Hide();
            ShowLogChanges(from, target.SelectedIndex > 0 ? later[target.SelectedIndex - 1] : null, anchor);
        };
    }

    /// <summary>
    /// Place a control in a grid cell.
    /// </summary>
    static Control SetCell(Control control, int row, int column)
    {
        // Returns the same control so it can be placed and added in one expression.
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// Live what-if for one track's fader: the predicted levels show as the
    /// slider moves, and the move is applied on request. Alongside, the
    /// track's devices can be bypassed and the track soloed.
    /// </summary>
    Border FaderWhatIf(AutoMixStem stem)
    {
        var trackId = stem.TrackId;
        var prediction = Dim("Move the fader to see the change before you listen.");
        prediction.TextWrapping = TextWrapping.Wrap;
        // The slider is an offset in dB from the current volume, not an absolute level, and starts
        // at 0.
        var whatIf = new Slider
        {
            Minimum = -6, Maximum = 6, Value = 0, Width = 180,
        };
        AutoMixGlyphs.GiveTicks(whatIf);
        var applyWhatIf = new Button { Content = "Move it" };
        // The button stays disabled until the slider leaves zero.
        applyWhatIf.IsEnabled = false;

        var bypass = new ToggleButton
        {
            FontSize = 10, Height = 20, MinWidth = 46, Padding = new Thickness(8, 0),
            Content = "Bypass",
        };

        var alone = new ToggleButton
        {
            FontSize = 10, Height = 20, MinWidth = 46, Padding = new Thickness(8, 0),
            Content = "Alone",
        };

        // The what-if keeps its prediction: move the fader, see the level it
        // would reach before you commit to it.
        whatIf.ValueChanged += (_, e) =>
        {
            // Values within 0.01 of zero count as no move, e.g. 0.005 keeps the button disabled.
            applyWhatIf.IsEnabled = Math.Abs(e.NewValue) > 0.01;
            var dry = _vm.Session.AutoMixFaderWhatIf(trackId, e.NewValue);
            // With no prediction, the previous text stays while the button state has already been
            // updated.
            if (dry == null)
                return;
            prediction.Text = $"{e.NewValue:+0.0;−0.0;0.0} dB: the track {dry.LevelNow:0.0} → {dry.LevelThen:0.0} LUFS (target {dry.Target:0.0}), " +
                $"the mix {dry.MixNow:0.0} → {dry.MixThen:0.0} LUFS.";
        };
        applyWhatIf.Click += (_, _) =>
        {
            // The new volume is the current volume plus the offset, rounded to one decimal, e.g.
            // −3.2 plus 1.47 gives −1.7; a track that is not found counts as 0.
            var current = _vm.Session.Project.FindTrack(trackId)?.VolumeDb ?? 0;
            _vm.Execute("track.setVolume", new() { ["trackId"] = trackId, ["db"] = Math.Round(current + whatIf.Value, 1) });
            // Resetting to 0 raises ValueChanged again, which disables the button and refreshes
            // the prediction for zero.
            whatIf.Value = 0;
            _status.Text = "Fader moved: analyze again to check it.";
        };

        // Bypass measures the track with and without its devices and reports
        // the level that keeps the loudness; unchecking it brings them back.
        bypass.IsCheckedChanged += async (_, _) =>
        {
            if (bypass.IsChecked != true)
            {
                // Unchecking sends the command with no track id.
                _vm.Execute("automix.bypassTrack", new());
                return;
            }

            // The toggle is disabled during the await so it can't be flipped again until the
            // measurement returns.
            bypass.IsEnabled = false;
            _status.Text = "Measuring the track with and without its devices…";
            var m = await _vm.ExecuteAsync("automix.bypassTrackMatched",
                new() { ["trackId"] = trackId });
            bypass.IsEnabled = true;
            // Uses `matchDb` from the command's result when present; otherwise the status shows
            // the view model's info text.
            _status.Text = m?["matchDb"] is { } db
                ? $"Without its devices, {(double)db:+0.0;−0.0;0} dB to keep the loudness."
                : _vm.InfoText;
        };

        // A one-element array solos this track and an empty array clears the solo.
        void SetSolo(bool on) => _vm.Execute("mixspace.soloArea", new()
        {
            ["trackIds"] = on ? new System.Text.Json.Nodes.JsonArray(trackId) : new System.Text.Json.Nodes.JsonArray(),
        });
        // Click fires only on user clicks, so the solo follows the toggle the user set.
        alone.Click += (_, _) => SetSolo(alone.IsChecked == true);
        void OnPanelClosed(object? sender, EventArgs e)
        {
            if (alone.IsChecked == true)
                SetSolo(false);
            if (bypass.IsChecked == true)
                _vm.Execute("automix.bypassTrack", new());
        }
        // When the panel leaves the visual tree, on a rebuild or when it closes, an active solo is
        // cleared and an active bypass is undone, so neither outlives its controls.
        alone.DetachedFromVisualTree += OnPanelClosed;

        return new Border
        {
            Padding = new Thickness(8, 0, 8, 4),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Header("What if the fader moved"),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children = { whatIf, applyWhatIf },
                    },
                    prediction,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children = { bypass, alone },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Compare a track against another stem: loudness, crest, range, width
    /// and bands side by side.
    /// </summary>
    Border CompareEditor(AutoMixStem stem, IReadOnlyList<AutoMixStem> stems)
    {
        var trackId = stem.TrackId;
        // The list excludes this track, and the combo box items are built from it in the same
        // order, so a selected index maps straight back into `others`.
        var others = stems
            .Where(x => (x.TrackId != trackId))
            .ToList();
        var with = new ComboBox { Width = 280 };
        with.ItemsSource = others.Select(x => x.Name).ToList();
        var againstLine = Dim($"Loudness · crest · range · width over the same stretch");
        // This track's value / the other's, with the unit.
        static string Pair(double a, double b, string unit) => $"{N(a)}/{N(b)}{unit}";
        againstLine.TextWrapping = TextWrapping.Wrap;
        with.SelectionChanged += (_, _) =>
        {
            if (with.SelectedIndex < 0)
                return;
            var pair = _vm.Session.CompareAutoMixTracks(trackId, others[with.SelectedIndex].TrackId);
            if (pair == null)
                return;
            var (a, b) = pair.Value;
            // Band values are paired by index with `AutoMixBands.Names`, so each stem's `Bands`
            // needs at least as many entries as there are names.
            var bands = string.Join(", ", AutoMixBands.Names.Select((n, i) =>
                $"{n} {Signed(a.Bands[i])}/{Signed(b.Bands[i])}"));
            againstLine.Text =
                $"Loudness {Pair(a.Lufs, b.Lufs, " LUFS")} · crest {Pair(a.CrestDb, b.CrestDb, " dB")} · range {Pair(a.Range, b.Range, " LU")} · width {a.Correlation:0.00}/{b.Correlation:0.00}\n" +
                $"Bands: {bands}";
        };
        // Selecting the first entry runs the handler at once, so the comparison is filled before
        // the user picks; with no other stems the placeholder line stays.
        if (with.Items.Count > 0)
            with.SelectedIndex = 0;
        return new Border
        {
            Padding = new Thickness(8, 0, 8, 4),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Header("Compare with another track"),
                    with,
                    againstLine,
                },
            },
        };
    }

    /// <summary>
    /// A chip that moves a track to another plane, or lets it stand alone.
    /// </summary>
    Button PlaneChip(AutoMixMove move)
    {
        var menu = new ContextMenu();
        // Lists every plane except the current one; when the track has no plane, the comparison
        // with null excludes none and all planes are offered.
        foreach (var plane in Enum.GetValues<AutoMixPlane>()
                     .Where(p => p != move.Plane))
        {
            var item = new MenuItem { Header = plane.ToString() };
            item.Click += (_, _) => SetPlane(move.TrackId, plane);
            menu.Items.Add(item);
        }

        // "Stand alone" is offered only when the track currently has a plane.
        if (move.Plane != null)
        {
            var stand = new MenuItem { Header = "Stand alone" };
            stand.Click += (_, _) => SetPlane(move.TrackId, null);
            menu.Items.Add(stand);
        }

        // A nullable enum with no value converts to an empty string, so a track with no plane
        // shows a chip with no text.
        var chip = new Button
        {
            Content = move.Plane.ToString(),
            Classes = { "chip" },
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The menu opens on an ordinary click as well as through the context menu.
        chip.Click += (_, _) => menu.Open(chip);
        return chip;
    }

    // Filtering and ordering of the findings list.
    static bool TouchesTrack(AutoMixFinding f, ulong selected) => f.Tracks.Contains(selected);

    /// <summary>
    /// "Serious" is a special filter for severity of 0.5 or more; any other filter text must equal
    /// the finding kind's enum name.
    /// </summary>
    static bool MatchesFilter(AutoMixFinding f, string filter) =>
        filter == "Serious" ? f.Severity >= 0.5 : f.Kind.ToString() == filter;

    /// <summary>
    /// Gives "~" when the finding has no tracks or its first track is not found in the project.
    /// </summary>
    string FirstTrackName(AutoMixFinding f) =>
        f.Tracks.Count != 0 ? _vm.Session.Project.FindTrack(f.Tracks[0])?.Name ?? "~" : "~";

    /// <summary>
    /// Applied findings rank 0 and all others 1, so an ascending sort puts applied changes first.
    /// </summary>
    static int ChangeRank(AutoMixAnalysis analysis, AutoMixFinding f) =>
        analysis.Changes.TryGetValue(f.Id, out var change) && change == AutoMixChange.Applied ? 0 : 1;

    /// <summary>
    /// A finding matches the heard pair only by its Id, and the fix match below uses the pair's
    /// second element the same way.
    /// </summary>
    static bool IsHeardFinding(AutoMixFinding f, (string Finding, string Fix) heard) => f.Id == heard.Finding;

    static bool IsHeardFix(AutoMixFix f, (string Finding, string Fix) heard) => f.Id == heard.Fix;

    /// <summary>
    /// Ends the preview with `accept` false, so the previewed changes are not kept.
    /// </summary>
    void DiscardPreview(object? sender, RoutedEventArgs e) =>
        _vm.Execute("automix.endPreview", new() { ["accept"] = false });
}
