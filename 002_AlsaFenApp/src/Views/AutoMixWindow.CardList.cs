using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    /// <summary>
    /// Rebuilds the whole card list from the analysis and the panel's current filters, sort, ticks
    /// and preview state; everything added to _cards is recreated on each call.
    /// </summary>
    private void ShowCards(AutoMixAnalysis? analysis)
    {
        _cards.Children.Clear();
        // A missing or stale analysis shows no findings, so only the tools, the preview-free
        // extras and the Accepted list can appear.
        var findings = analysis is null || analysis.Stale ? Array.Empty<AutoMixFinding>() : analysis.Findings;
        // Only selected also keeps findings whose fixes touch the selected track without naming it
        // among the finding's tracks.
        if (_onlySelected.IsChecked == true && _vm.Session.SelectedTrackId is { } selected)
            findings = findings.Where(f => f.Tracks.Contains(selected)
                || f.Fixes.Any(fx => fx.Actions.Any(a => a.TrackId == selected))).ToList();
        if (_here.IsChecked == true)
        {
            // Here, now: only what is found at the transport's current beat.
            var here = _vm.Session.AutoMixCardsHere(_vm.Session.GetTransportState().Beat)
                .Select(f => f.Id).ToHashSet();
            findings = findings.Where(f => here.Contains(f.Id)).ToList();
        }

        // Show: only one kind of suggestion, or All.
        var filter = _cardFilter.SelectedItem as string;
        // The filter compares against the enum name of Kind, so the combo entries must match those
        // names exactly; "All" and no selection skip filtering.
        if (filter is not null && filter != "All")
            findings = findings.Where(f => f.Kind.ToString() == filter).ToList();
        // Order: by name or by the analysis's ranking; equal ones keep the biggest problems first.
        if (_cardSort.SelectedIndex == 1)
            findings = findings.OrderBy(f => f.Title, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(f => f.Severity).ToList();
        else if (_cardSort.SelectedIndex == 2 && analysis is not null)
            findings = findings.OrderBy(f => ChangeRank(analysis, f)).ThenByDescending(f => f.Severity).ToList();
        // Keep only the ticks of suggestions still listed with a fix.
        _picked.IntersectWith(findings.Where(f => f.Fixes.Count > 0).Select(f => f.Id));

        // Analyzed with Loop: only the loop range was heard, and a line at the top says so.
        if (analysis is { Stale: false, Listening.Range: { } heard })
        {
            // Beats are turned into one-based bars: with 4 beats per bar, a range from beat 8 to
            // 16 reads "bars 3–5".
            var bpb = _vm.Session.Project.TimeSignature.BeatsPerBar;
            var project = _vm.Session.Project;
            // The range is heard in seconds; the tempo map turns it into beats.
            var from = project.TempoMap.BeatAtSeconds(heard.StartSeconds, project.Tempo);
            var to = project.TempoMap.BeatAtSeconds(heard.EndSeconds, project.Tempo);
            _cards.Children.Add(Dim($"Heard bars {from / bpb + 1:0.#}–{to / bpb + 1:0.#} only: the parts of the song are not checked. Analyze without Loop only for the whole song."));
        }

        // A fix is being previewed: a bar with what is heard, and Accept / Take Back.
        if (_vm.Session.AutoMixPreviewing is (var previewId, var stepTitle))
        {
            // The preview bar only appears while the previewed finding survives the filters;
            // otherwise the preview goes on with no Accept or Take Back here.
            var first = findings.FirstOrDefault(f => f.Id == previewId);
            if (first is not null)
            {
                // Falls back to the finding's title when no fix carries the previewed step title.
                var label = first.Fixes.FirstOrDefault(x => x.Id == stepTitle)?.Label ?? first.Title;
                var accept = new Button { Name = "AutoMixPreviewAccept", Content = "Accept", Height = 24 };
                accept.Click += (_, _) =>
                {
                    _ = _vm.Session.AcceptAutoMixPreviewAsync();
                };
                var back = new Button { Name = "AutoMixPreviewBack", Content = "Take Back", Classes = { "tb" }, Height = 24 };
                back.Click += DiscardPreview;
                var match = _vm.Session.AutoMixPreviewMatchDb;
                // A zero match adds nothing; otherwise the sign is always shown, as in "+1.5 dB"
                // or "−2.0 dB".
                var why = Value("Hearing: " + label
                    + ". Play the song to compare; nothing is rendered yet."
                    + (match != 0 ? $" The Master is {match:+0.0;−0.0} dB to keep the loudness as it was." : ""));
                why.TextWrapping = TextWrapping.Wrap;
                why.VerticalAlignment = VerticalAlignment.Center;
                var barx = new DockPanel { Name = "AutoMixPreviewBar" };
                barx.Children.Add(Docked(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                    Children = { accept, back } }, Dock.Right));
                barx.Children.Add(why);
                _cards.Children.Add(new Border { Padding = new Thickness(8, 6), CornerRadius = new CornerRadius(4),
                    Child = barx, [!Border.BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.SelectionFill") });
            }
        }

        // The tab count is taken before minor suggestions are folded away, so it includes them.
        _cardsTab.Content = findings.Count == 0 ? "Suggestions" : $"Suggestions ({findings.Count})";

        // The tools live in one row above the cards: show, order, and where they start. The
        // first time, they are taken out of the rows the window's layout first put them in.
        if (_cardTools is null)
            foreach (var tool in new Control[] { _cardFilter, _cardSort, _showFrom })
                (tool.Parent as Panel)?.Children.Remove(tool);
        _cardTools ??= new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { Dim("Show"), _cardFilter, Dim("Order"), _cardSort, _showFrom } };
        // The tool row is built once and reused, and is re-added after Clear so the same controls
        // keep their selection across refreshes.
        _cards.Children.Add(_cardTools);

        // Accept Selected: the ticked suggestions with their first fixes, one Undo step and
        // one render.
        if (findings.Count(f => f.Fixes.Count > 0) > 1)
        {
            // The batch row needs more than one fixable finding; a single card is accepted from
            // its own card.
            var accept = new Button { Name = "AutoMixAcceptSelected", Content = _picked.Count == 0 ? "Accept Selected" : $"Accept Selected ({_picked.Count})",
                Height = 24, IsEnabled = _picked.Count > 0 && !_vm.Session.IsAutoMixRunning, HorizontalAlignment = HorizontalAlignment.Left };
            ToolTip.SetTip(accept, "Accept the ticked suggestions with their first fixes: one Undo step and one render after them all.");
            accept.Click += (_, _) => _ = AcceptSelectedAsync([.. _picked]);
            var safe = new Button { Name = "AutoMixSelectSafe", Content = "Select Safe", Classes = { "tb" }, Height = 24 };
            ToolTip.SetTip(safe, "Tick every suggestion whose fix only changes the tracks it names (no new return or group): each can later be taken back on its own.");
            // Select Safe replaces the ticks rather than adding to them, then redraws so the card
            // checkboxes follow.
            safe.Click += (_, _) => { _picked.Clear(); foreach (var f in findings.Where(AutoMixCleanCards.IsSafe)) _picked.Add(f.Id); ShowCards(analysis); };
            var bundle = new Button { Name = "AutoMixFixSafe", Content = "Fix Safe", Classes = { "tb" }, Height = 24,
                IsEnabled = !_vm.Session.IsAutoMixRunning };
            ToolTip.SetTip(bundle, "Accept every safe suggestion in one step (each can be taken back alone later), then a new render; the score before and after.");
            bundle.Click += (_, _) => _ = FixSafeAsync();
            var byKind = new Button { Name = "AutoMixAcceptKind", Content = "Accept All of a Kind…", Classes = { "tb" }, Height = 24,
                IsEnabled = !_vm.Session.IsAutoMixRunning };
            byKind.Click += (_, _) => _ = AcceptByKindAsync(byKind);
            ToolTip.SetTip(byKind, "Accept every suggestion of one kind — tone, edits, returns, image… — with its first fix, in one step and one render.");
            _cards.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { accept, safe, bundle, byKind } });
        }

        // Minor suggestions are folded away; one card per suggestion for the rest.
        _cardOrder.Clear();
        // Minor is judged with the current filter, so choosing one kind can unfold suggestions
        // that All would fold.
        // Minor: under the severity the project shows from (Show From), while no kind is chosen.
        bool Minor(AutoMixFinding f) => (filter is null || filter == "All") && f.Severity < _vm.Session.Project.MixShowFrom;
        var folded = findings.Count(Minor);
        if (folded > 0) findings = findings.Where(f => !Minor(f)).ToList();
        if (folded > 0)
            _cards.Children.Add(Dim(
                $"+{folded} minor suggestion{(folded == 1 ? "" : "s")} folded away (Show: All to see them)."));
        foreach (var f in findings)
            _cards.Children.Add(Card(f, analysis is not null && analysis.Changes.TryGetValue(f.Id, out var ch) ? ch : (AutoMixChange?)null));
        // Drops the current card when its finding is no longer among the drawn cards, which Card
        // fills into _cardOrder.
        if (_currentCard is not null && _cardOrder.All(c => c.Finding.Id != _currentCard))
            _currentCard = null;
        MarkCurrentCard();

        // Checked after folding, so a list of only minor suggestions also shows this line under
        // the fold note.
        if (analysis is { Stale: false } && findings.Count == 0)
            _cards.Children.Add(Dim("Nothing to suggest: no problem above the thresholds."));

        // What the analysis before found and this one no longer does.
        if (analysis is { Stale: false, Resolved: { Count: > 0 } gone })
        {
            var note = Dim("Gone since the analysis before: " + string.Join("; ", gone));
            note.Name = "AutoMixResolved";
            note.TextWrapping = TextWrapping.Wrap;
            note.TextTrimming = TextTrimming.None;
            _cards.Children.Add(note);
        }

        // Dismissed cards can be shown again.
        if (analysis is { Stale: false, DismissedCount: > 0 } shown)
        {
            var show = new Button { Name = "AutoMixRestore", Content = $"Show {shown.DismissedCount} dismissed",
                Classes = { "tb" }, Height = 24, HorizontalAlignment = HorizontalAlignment.Left };
            // Restoring changes the findings, so the list is refreshed rather than just redrawn.
            show.Click += (_, _) => { _vm.Execute("automix.restoreDismissed"); Rebuild(); };
            _cards.Children.Add(show);
        }

        var accepted = _vm.Session.AutoMixAcceptedNow;
        if (accepted.Count == 0)
            return;
        _cards.Children.Add(new TextBlock { Text = "Accepted", FontSize = 11, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        // Ticks are kept by position in the accepted list; positions past its end are dropped when
        // the list shrinks. A tick may still point at a different fix if earlier entries were
        // removed.
        _withdrawPicked.RemoveWhere(i => i >= accepted.Count);
        // Take the ticked ones back together: one Undo step and one render.
        if (accepted.Count(a => a.UndoState is not null) > 1)
        {
            var undoSel = new Button { Name = "AutoMixWithdrawSelected",
                Content = _withdrawPicked.Count == 0 ? "Undo Selected" : $"Undo Selected ({_withdrawPicked.Count})",
                Classes = { "tb" }, Height = 22, IsEnabled = _withdrawPicked.Count > 0 && !_vm.Session.IsAutoMixRunning,
                HorizontalAlignment = HorizontalAlignment.Left };
            ToolTip.SetTip(undoSel, "Take the ticked fixes back together, in one step; the others stay. Then a new render.");
            undoSel.Click += (_, _) => _ = WithdrawAsync(_withdrawPicked.Order().ToList());
            _cards.Children.Add(undoSel);
        }
        for (var i = 0; i < accepted.Count; i++)
        {
            var step = accepted[i];
            var line = Value(step.FixLabel + ". " + step.Outcome);
            line.TextWrapping = TextWrapping.Wrap;
            if (step.UndoState is null)
            {
                _cards.Children.Add(line);
                continue;
            }
            // Copies the loop variable so each handler keeps its own position.
            var index = i;
            var undo = new Button { Name = $"AutoMixWithdraw:{index}", Content = "Undo this", Classes = { "tb" }, Height = 22,
                VerticalAlignment = VerticalAlignment.Top, IsEnabled = !_vm.Session.IsAutoMixRunning };
            ToolTip.SetTip(undo, "Take this fix back alone (with those accepted together with it); the others stay. Then a new render.");
            undo.Click += (_, _) => _ = WithdrawAsync([index]);
            var pick = new CheckBox { Name = $"AutoMixWithdrawPick:{index}", IsChecked = _withdrawPicked.Contains(index),
                VerticalAlignment = VerticalAlignment.Top };
            // Ticking updates the set and redraws, so the Undo Selected count and state follow.
            pick.IsCheckedChanged += (_, _) => { if (pick.IsChecked == true) _withdrawPicked.Add(index); else _withdrawPicked.Remove(index); ShowCards(analysis); };
            _cards.Children.Add(new DockPanel { Children = { Docked(undo, Dock.Right), Docked(pick, Dock.Left), line } });
        }
    }
}
