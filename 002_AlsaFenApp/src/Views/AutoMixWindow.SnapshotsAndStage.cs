using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>
/// Mix → Automatic Mix: what is automatic, how it is automatic, and the result. A track that is not in its place is
/// highlighted, and the reason can be read. The mix is not applied until the user applies it; it can be listened to
/// applied, and taken back with Undo afterwards.
/// </summary>
public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    // --- snapshots ---------------------------------------------------------------------------------------------

    /// <summary>
    /// What is different from the exact snapshot: track by track, which is exactly what Recall puts back. Only
    /// tracks that queried: every difference in the volume or the pan is a step of the automix itself, not
    /// of the snapshot, so unselected tracks would drown those out.
    /// </summary>
    private void ShowSnapshotDifferences()
    {
        if (_snapshot.SelectedItem is not string name) return;
        var differences = _vm.Session.CompareMixSnapshots(name, null);
        var panel = new StackPanel { Name = "AutoMixSnapshotDifferences", Spacing = 4, Margin = new Avalonia.Thickness(8), MaxWidth = 560 };
        panel.Children.Add(new TextBlock
        {
            Text = differences.Count == 0 ? $"Snapshot {name} is the mix as it is now." : $"Snapshot {name} → the mix now",
            FontWeight = FontWeight.SemiBold,
            FontSize = 11
        });
        // A track whose volume and pan moved together is one line with its own Recall, instead of the same four lines twice.
        foreach (var track in differences.GroupBy(d => d.TrackId).Take(24))
        {
            // An empty To means the difference has only a From side, so it is shown without an
            // arrow.
            var text = string.Join("\n", track.Select(d => d.To.Length == 0 ? $"{d.What}: {d.From}" : $"{d.What}: {d.From} → {d.To}"));
            var recall = new Button { Name = $"AutoMixRecallTrack{track.Key}", Content = "Recall", Classes = { "tb" }, Height = 22, VerticalAlignment = VerticalAlignment.Top };
            // The key is copied into a local so each Recall handler sends its own track id.
            var id = track.Key;
            recall.Click += (_, _) =>
            {
                _vm.Execute("automix.recallSnapshot", new System.Text.Json.Nodes.JsonObject
                {
                    ["name"] = name,
                    ["trackIds"] = new System.Text.Json.Nodes.JsonArray(id)
                });
                // One Recall per line: the button is disabled after use so the same track is not
                // put back twice from this flyout.
                recall.IsEnabled = false;
                // The status names the track from the first difference of the group; all
                // differences in a group share the track id.
                _status.Text = track.First().Track + " is back as in snapshot " + name + ".";
            };
            ToolTip.SetTip(recall, $"Put only {track.First().Track} back as it is in snapshot {name} (one Undo step).");
            var line = new DockPanel();
            line.Children.Add(Docked(recall, Dock.Right));
            line.Children.Add(new TextBlock { Text = track.First().Track + "\n" + text, FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 8, 0) });
            panel.Children.Add(line);
        }
        new Flyout { Content = new ScrollViewer { MaxHeight = 420, Content = panel }, Placement = PlacementMode.Bottom }.ShowAt(_diffSnapshot);
    }

    private void ShowSnapshots(string? select)
    {
        var names = _vm.Session.MixSnapshots.ToList();
        // The items are replaced only when the list of names changed, so an unchanged list keeps
        // the same ItemsSource and the selection below is not reset by a refill.
        if (_snapshot.ItemsSource is not List<string> old || !old.SequenceEqual(names)) _snapshot.ItemsSource = names;
        // A requested name wins only if it still exists; otherwise the newest snapshot is
        // selected, and with no snapshots the selection becomes null.
        _snapshot.SelectedItem = select != null && names.Contains(select) ? select : names.LastOrDefault();
        _recallSnapshot.IsEnabled = _deleteSnapshot.IsEnabled = _diffSnapshot.IsEnabled = _snapshotSection.IsEnabled = names.Count > 0;
        _glideSnapshot.IsEnabled = names.Count > 1;
        // Closing the window leaves the Mix heard back; this reopens.
        _hearSnapshot.IsEnabled = names.Count > 0 || _vm.Session.HearingMixSnapshot != null;
        _hearSnapshot.Content = _vm.Session.HearingMixSnapshot is { } heard ? $"Back to the Mix ({heard})" : "Hear";
        _hearSnapshot.Classes.Set("on", _vm.Session.HearingMixSnapshot != null);
        var speaker = Array.IndexOf(SpeakerKeys, _vm.Session.HearingSpeaker);
        if (_speaker.SelectedIndex != speaker) // an echo of the Changed event must not run the setter again
        {
            // The previous flag is restored rather than cleared, because this can run inside
            // Rebuild, which holds _building for its whole body.
            var was = _building; _building = true;
            _speaker.SelectedIndex = speaker;
            _building = was;
        }
        // Saving is held back while the automix runs and once eight snapshots exist.
        _saveSnapshot.IsEnabled = !_vm.Session.IsAutoMixRunning && names.Count < 8;
    }

    private static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    private static void Place(Grid grid, Control control, int column)
    {
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    private TextBlock Dim(string text)
    {
        var dim = new TextBlock { Text = text, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        dim.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Nd.Brush.TextDim"));
        return dim;
    }

    private TextBlock Header(string text)
    {
        var header = Dim(text);
        header.FontSize = 9;
        return header;
    }

    private static TextBlock Value(string text) => new() { Text = text, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// A null cell leaves its column empty but keeps the other cells in their columns.
    /// </summary>
    private static Grid Row(IReadOnlyList<Control?> cells)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(ColumnWidths), ColumnSpacing = 8, MinHeight = 24 };
        for (var i = 0; i < cells.Count; i++) if (cells[i] is { } control) Place(grid, control, i);
        return grid;
    }

    /// <summary>A labelled band: title above, content below.</summary>
    private Control Section(string title, Control content)
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(content);
        return stack;
    }

    private static void Cell(Grid grid, int row, int column, Control control)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    /// <summary>The picker is refilled only when the templates differ from those it shows.</summary>
    private void ShowTemplates()
    {
        // Saved and restored for the same reason: a caller already building must still be building
        // after this returns.
        var was = _building;
        _building = true;
        try
        {
            var templates = _vm.Session.AutoMixTemplateChoices;
            // The picker is compared by id and name only; the second condition fills it the first
            // time, when both lists may be empty and still compare equal.
            if (!templates.Select(t => (t.Id, t.Name)).SequenceEqual(_templates.Select(t => (t.Id, t.Name))) || _template.ItemsSource == null)
            {
                _templates = templates;
                _template.ItemsSource = _templates.Select(t => t.Name).ToList();
            }
            // An id that is not among the templates gives -1 from FindIndex, which Math.Max turns
            // into the first template.
            _template.SelectedIndex = Math.Max(0, _templates.ToList().FindIndex(t => t.Id == _vm.Session.AutoMixTemplateId));
        }
        finally { _building = was; }
    }

    private void Rebuild()
    {
        // Controls changed while rebuilding raise their Changed events; _building tells those
        // handlers to ignore them, and finally clears it even if a step throws.
        _building = true;
        try
        {
            var session = _vm.Session;
            var analysis = session.AutoMix;
            var result = session.AutoMixLastResult;
            ShowTemplates();
            // Use Genre takes the template the analysis sounds like; with no guess it has none.
            _useGenre.Tag = session.AutoMixGenreGuess?.TemplateId;
            _useGenre.IsEnabled = _useGenre.Tag is not null;
            ShowSnapshots(_snapshot.SelectedItem as string);
            // One entry per heard run to compare, and the mix with the render queue's jobs to hear;
            // each list is replaced only when it changed, so a choice made in it stays chosen.
            var runs = session.AutoMixHistory.Select(h => $"Run {h.Index + 1}").ToList();
            if (_compareA.ItemsSource is not List<string> shownRuns || !shownRuns.SequenceEqual(runs))
            {
                _compareA.ItemsSource = runs;
                _compareB.ItemsSource = runs.ToList();
            }
            var versions = new[] { "The Mix" }.Concat(session.Project.RenderQueue.Select(j => j.Name)).ToList();
            if (_version.ItemsSource is not List<string> shownVersions || !shownVersions.SequenceEqual(versions)) _version.ItemsSource = versions;
            _rows.Children.Clear();
            if (analysis != null)
                foreach (var stem in analysis.Listening.Stems)
                    _rows.Children.Add(TrackRow(analysis, result?.Plan ?? analysis.Plan, stem));
            ShowCards(analysis);
            // A stale analysis shows an empty spectrum rather than an outdated one.
            _spectrum.Show(analysis != null && !analysis.Stale ? analysis.Listening : null);
            // The balance knobs, one per group, are made again only when a stored tilt differs
            // from its knob, so a knob being dragged stays under the pointer.
            var tilts = DawSession.TiltGroups.Keys.Select(session.AutoMixTilt).ToList();
            if (!_tilt.GetLogicalDescendants().OfType<Slider>().Select(k => Math.Round(k.Value, 1)).SequenceEqual(tilts))
            {
                _tilt.Children.Clear();
                foreach (var (group, roles) in DawSession.TiltGroups)
                    _tilt.Children.Add(TiltKnob(group, session.AutoMixTilt(group), string.Join(", ", roles.Select(AutoMixRoles.Name)))!);
            }
            ShowStemCompare(analysis);
            ShowStage(analysis, result);
            var skipped = analysis?.Listening.Skipped ?? Array.Empty<AutoMixSkipped>();
            _skipped.IsVisible = skipped.Count > 0;
            // The text is always set, but it is visible only when something was left out.
            _skipped.Text = "Left out: " + string.Join(", ", skipped.Select(s => $"{s.Name} ({s.Reason})")) + ".";
            ShowMix(analysis, result);
            ShowRoles(analysis, result);
            ShowConflicts(analysis, result);
            ShowButtons(analysis);
        }
        finally { _building = false; }
    }

    /// <summary>
    /// The stage view: the listened mix as the listener would hear it, planes from the back to the front.
    /// Every track that moves is one chip, and a click on the chip offers the other planes to move it to.
    /// The reason for each move is a hover tip.
    /// </summary>
    private void ShowStage(AutoMixAnalysis? analysis, AutoMixResult? result)
    {
        _stage.Children.Clear();
        if (analysis == null)
        {
            _stage.Children.Add(Dim("Analyze first: the stage is built from what is heard."));
            return;
        }
        var plan = result?.Plan ?? analysis.Plan;
        var explain = Dim("Front to back is the plane, left to right the pan. What stands nearer is louder, drier and brighter, with more of its attack. Click a track to move it to another plane.");
        explain.TextWrapping = TextWrapping.Wrap;
        explain.TextTrimming = TextTrimming.None;
        _stage.Children.Add(explain);

        // Keyed by plane; every plane in AutoMixPlanes.All is looked up below, so the report must
        // hold one entry per plane or the lookup throws.
        var levels = AutoMixStage.Report(plan).ToDictionary(r => r.Plane);
        foreach (var plane in AutoMixPlanes.All.Reverse()) // the back is the first row
        {
            var level = levels[plane];
            var what = Dim(AutoMixStage.Describe(plane));
            what.TextWrapping = TextWrapping.Wrap;
            what.TextTrimming = TextTrimming.None;
            var head = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(8, 6) };
            head.Children.Add(new TextBlock { Text = plane.ToString(), FontSize = 11, FontWeight = FontWeight.SemiBold });
            head.Children.Add(what);
            // Planes without tracks show no level, since a level from now to target means nothing
            // there.
            if (level.Tracks > 0)
            {
                var shown = Value(N(level.LevelNow, "0.0") + " → " + N(level.LevelTarget, "0.0") + " LUFS");
                shown.Name = "AutoMixStageLevel" + AutoMixPlanes.Id(plane);
                head.Children.Add(shown);
            }
            var lane = new StageRow
            {
                Name = $"AutoMixStage{plane}",
                Margin = new Avalonia.Thickness(0, 6, 8, 6),
                MinHeight = 28
            };
            // Only moves whose plane is this one become chips, so each moved track appears in
            // exactly one lane.
            foreach (var move in plan.Moves.Where(m => m.Plane == plane))
                lane.Children.Add(Chip(move));
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("190,*") };
            Place(grid, head, 0);
            Place(grid, lane, 1);
            var band = new Border { CornerRadius = new Avalonia.CornerRadius(3), Child = grid };
            band.Bind(Border.BackgroundProperty, this.GetResourceObservable("Nd.Brush.PanelRaised"));
            _stage.Children.Add(band);
        }
    }

    /// <summary>One moved track in its plane: its name, with the reasons of the move as a tip. A click offers the other planes.</summary>
    private Control Chip(AutoMixMove move)
    {
        var chip = new Button
        {
            Name = $"AutoMixChip{move.TrackId}",
            Content = move.Name,
            MinHeight = 24,
            Height = 24,
            MaxWidth = 170,
            FontSize = 10,
            Tag = (move.Place ?? move.PlaceNow).Azimuth // the pan it is placed at
        };
        ToolTip.SetTip(chip, $"{move.PlaneBecause}\n{move.LevelBecause}\n{move.PlaceBecause}");
        // A track with its own MixPlane was placed by hand, and only then is the way back to its
        // role's plane offered.
        var byHand = _vm.Session.Project.FindTrack(move.TrackId)?.MixPlane != null;
        var menu = new ContextMenu();
        // The menu lists every plane except the one the move is already in.
        foreach (var plane in AutoMixPlanes.All.Where(p => p != move.Plane))
        {
            var item = new MenuItem { Header = $"Move to {plane}" };
            item.Click += (_, _) => _vm.Execute("automix.setPlane", new System.Text.Json.Nodes.JsonObject { ["trackId"] = move.TrackId, ["plane"] = AutoMixPlanes.Id(plane) });
            menu.Items.Add(item);
        }
        if (byHand)
        {
            var back = new MenuItem { Header = "Back to its role's plane" };
            back.Click += (_, _) => _vm.Execute("automix.setPlane", new System.Text.Json.Nodes.JsonObject { ["trackId"] = move.TrackId, ["plane"] = "auto" });
            menu.Items.Add(back);
        }
        chip.ContextMenu = menu;
        // A plain click opens the same menu as a right click.
        chip.Click += (_, _) => menu.Open(chip);
        return chip;
    }

    /// <summary>The actions follow the run and the analysis: none while a run goes (Cancel instead),
    /// Apply and Preview only for an analysis that is not stale.</summary>
    private void ShowButtons(AutoMixAnalysis? analysis)
    {
        var running = _vm.Session.IsAutoMixRunning;
        var ready = analysis is { Stale: false } && !running;
        _analyze.IsEnabled = !running;
        _apply.IsEnabled = _applyAll.IsEnabled = _preview.IsEnabled = ready;
        _compare.IsEnabled = _remove.IsEnabled = analysis is not null && !running;
        _cancel.IsVisible = running;
    }
}
