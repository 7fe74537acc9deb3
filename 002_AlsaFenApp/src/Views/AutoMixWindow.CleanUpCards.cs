/*
 * Builds the AutoMix window's suggestion cards and the buttons that act on the whole list. Each
 * button turns a click into a named command for the view model. Quick commands go through Execute;
 * commands that check a new render are awaited through ExecuteAsync, with Begin and End around
 * them so the window shows it is busy and then shows the result. Two fields outlive each redraw:
 * _picked holds finding ids and _withdrawPicked holds indices into the accepted list. Changing
 * either one calls ShowCards, which rebuilds the panels; BuildCard wires each card's own commands
 * to its finding's id and tracks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using AlsaFen.Core;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.App.Views;

public sealed partial class AutoMixWindow : Window, IBusyWindow {

    /// <summary>
    /// Lists the cards with the actions over the whole list: accept the
    /// picked suggestions, pick the safe ones, fix the safe ones, accept
    /// a kind, keep a previewed fix, and take accepted fixes back.
    /// </summary>
    /// <param name="findings">The stored findings the cards show.</param>
    /// <param name="accepted">What was accepted so far, in order.</param>
    /// <param name="cards">Each finding's card.</param>
    private void ShowFixToCleanUpCards(
        IReadOnlyList<AutoMixFinding> findings,
        IReadOnlyList<AutoMixAccepted> accepted,
        IReadOnlyList<(AutoMixFinding Finding, Border Card)> cards) {
        // Both panels are emptied first because every call rebuilds them from scratch; without
        // this, each redraw would stack a new copy of every control.
        _cardPanel.Children.Clear();
        _withdrawPanel.Children.Clear();

        Button acceptSelected = new Button {
            Content = "Accept the Selected Suggestions",
            Padding = new Thickness(6, 0),
            Height = 24,
            FontSize = 10,
        };
        // The ids are read when the button is clicked and follow the order of findings, not the
        // order they were picked. Picked ids that are not among the findings are dropped. With
        // findings A, B, C and picks {C, A}, the command gets [A, C].
        acceptSelected.Click += async (_, _) =>
            await AcceptSelectedAsync(
                [.. findings.Where(f => _picked.Contains(f.Id)).Select(f => f.Id)]);

        Button selectSafe = new Button {
            Content = "Select the Safe Suggestions",
            Padding = new Thickness(6, 0),
            Height = 24,
            FontSize = 10,
        };
        selectSafe.Click += (_, _) => {
            // The selection is replaced rather than added to, so earlier manual picks that are not
            // safe are dropped; ShowCards then redraws the check marks.
            _picked.Clear();
            foreach (AutoMixFinding f in findings.Where(AutoMixCleanCards.IsSafe))
                _picked.Add(f.Id);
            ShowCards(_vm.Session.AutoMix);
        };

        Button fixSafe = new Button {
            Content = "Fix the Safe Suggestions",
            Padding = new Thickness(6, 0),
            Height = 24,
            FontSize = 10,
        };
        fixSafe.Click += async (_, _) => {
            Begin("Accepting the safe suggestions and checking on a new render…");
            // res stays null if the command throws, and End still runs in the finally block, so
            // the busy state is always ended.
            JsonNode? res = null;
            try {
                res = await _vm.ExecuteAsync(
                    "automix.fixSafe",
                    new JsonObject());
            } finally {
                End(res);
            }
            // The status line is overwritten only when both scores come back; otherwise the text
            // End set stays. For example, accepted 3, before 62 and after 78 give "Fixed 3 safe
            // suggestions: score 62 → 78."
            if (res?["scoreBefore"] is JsonNode before
                && res["scoreAfter"] is JsonNode after) {
                _status.Text =
                    $"Fixed {(int)res["accepted"]!} safe suggestions: " +
                    $"score {(int)before} → {(int)after}.";
            }
        };

        // The kinds the list has, with how many each — a flat menu,
        // every kind once.
        Button byKind = new Button {
            Content = "Accept a Kind…",
            Padding = new Thickness(6, 0),
            Height = 24,
            FontSize = 10,
        };
        // The menu is built anew on each click, so it lists the session's kinds at that moment
        // rather than when the panel was drawn. Item1 is the kind and Item2 is its count.
        byKind.Click += (_, _) =>
            new ContextMenu {
                ItemsSource = _vm.Session.AutoMixKindsOnList
                    .Select(k => {
                        var item = new MenuItem {
                            Header = $"{k.Item1} ({k.Item2})",
                            Name = $"AutoMixAcceptKind:{k.Item1}",
                        };
                        // Each item captures its own k, so clicking an item accepts only that
                        // item's kind.
                        item.Click += async (_, _) => await AcceptKindAsync(k.Item1);
                        return item;
                    })
                    .ToList(),
            }.Open(byKind);

        Button keepPreview = new Button {
            Content = "Keep the Previewed Fix",
            Padding = new Thickness(6, 0),
            Height = 24,
            FontSize = 10,
        };
        keepPreview.Click += async (_, _) => {
            Begin("Applying the fix and checking it on a new render…");
            JsonNode? res = null;
            try {
                // The request sets accept to true, so ending the preview keeps the previewed fix.
                res = await _vm.ExecuteAsync(
                    "automix.endPreview",
                    new JsonObject { ["accept"] = true });
            } finally {
                End(res);
            }
        };

        _cardPanel.Children.Add(new WrapPanel {
            Children = { acceptSelected, selectSafe, fixSafe, byKind, keepPreview },
        });

        // Findings under the severity the project shows are only counted.
        int quiet = findings.Count(f => f.Severity < _vm.Session.Project.MixShowFrom);
        // The card whose finding id equals _currentCard is never added here. The other cards keep
        // the order they were given in.
        foreach ((AutoMixFinding finding, Border card) in cards.Where(c => c.Finding.Id != _currentCard)) {
            if (finding.Severity >= _vm.Session.Project.MixShowFrom)
                _cardPanel.Children.Add(card);
        }
        if (quiet > 0)
            _cardPanel.Children.Add(
                new TextBlock { Text = $"{quiet} quieter suggestions are not shown.", FontSize = 10 });

        Button restore = new Button {
            Content = "Restore the Dismissed Suggestions",
            Padding = new Thickness(6, 0),
            Height = 24,
            FontSize = 10,
        };
        // This runs without awaiting, sends no payload and shows no busy state.
        restore.Click += (_, _) => _vm.Execute("automix.restoreDismissed", null);
        _cardPanel.Children.Add(restore);

        // A picked fix that can no longer be taken back leaves the pick.
        foreach (int i in _withdrawPicked.Where(i => i >= accepted.Count || accepted[i].UndoState is null).ToList())
            _withdrawPicked.Remove(i);

        // Only accepted fixes that still have an UndoState get a row. The label counts from one,
        // so index 0 shows as "Fix 1", and skipped entries leave gaps in the numbering.
        for (int i = 0; i < accepted.Count; i++) {
            if (accepted[i].UndoState is null)
                continue;
            // A for loop's variable is shared by all its iterations, so each handler needs this
            // copy; without it, every handler would see the final value, accepted.Count.
            int index = i;
            var pick = new CheckBox {
                Content = $"Fix {index + 1}",
                IsChecked = _withdrawPicked.Contains(index),
                FontSize = 10,
            };
            // Click fires after the box toggles, so IsChecked already holds the new state.
            pick.Click += (_, _) => {
                if (pick.IsChecked.GetValueOrDefault())
                    _withdrawPicked.Add(index);
                else
                    _withdrawPicked.Remove(index);
                // The redraw keeps the list in step with the selection, and it re-runs the pruning
                // above.
                ShowCards(_vm.Session.AutoMix);
            };
            Button takeBack = new Button {
                Content = "Take Back",
                Padding = new Thickness(6, 0),
                Height = 24,
                FontSize = 10,
            };
            takeBack.Click += async (_, _) => {
                Begin("Taking the fix back and checking on a new render…");
                JsonNode? res = null;
                try {
                    // A single row's Take Back sends one index; the button below sends the whole
                    // selection as indices.
                    res = await _vm.ExecuteAsync(
                        "automix.withdraw",
                        new JsonObject { ["index"] = index });
                } finally {
                    End(res);
                }
            };
            _withdrawPanel.Children.Add(new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { pick, takeBack },
            });
        }

        Button withdrawPicked = new Button {
            Content = "Take Back the Selected Fixes",
            Padding = new Thickness(6, 0),
            Height = 24,
            FontSize = 10,
        };
        withdrawPicked.Click += async (_, _) => {
            Begin("Taking the fixes back and checking on a new render…");
            JsonNode? res = null;
            try {
                // The indices are sent in ascending order whatever the order they were picked in.
                // Picks 5, 1 and 3 are sent as [1, 3, 5].
                res = await _vm.ExecuteAsync(
                    "automix.withdraw",
                    new JsonObject {
                        ["indices"] = new JsonArray(
                            _withdrawPicked.Order().Select(i => (JsonNode?)i).ToArray()),
                    });
                // The picks are cleared only after the command returns without throwing, so a
                // failed attempt keeps them for another try.
                _withdrawPicked.Clear();
            } finally {
                End(res);
            }
        };
        _withdrawPanel.Children.Add(withdrawPicked);
        // The take-back rows and their button come last, below the restore button.
        _cardPanel.Children.Add(_withdrawPanel);
    }

    /// <summary>
    /// One finding's card: hold to hear its tracks alone, show them in
    /// the Mix Space, keep a note, read what the kind is about, dismiss
    /// or snooze it.
    /// </summary>
    /// <param name="finding">The finding the card shows.</param>
    /// <param name="like">The group the card is shown with.</param>
    /// <param name="noteText">The card's note — text when it has one.</param>
    private Border BuildCard(
        AutoMixFinding finding,
        IReadOnlyList<AutoMixFinding> like,
        string? noteText) {
        // Solo the card's tracks while the pointer is held down.
        void EndSolo() {
            // The empty list is sent only while a solo is active, so releasing the pointer when
            // nothing is soloed sends no command.
            if (_vm.Session.MixSpaceSoloArea is not null)
                _vm.Execute(
                    "mixspace.soloArea",
                    new JsonObject { ["trackIds"] = new JsonArray() });
        }
        var listen = new Border {
            Background = Brushes.Transparent,
            Padding = new Thickness(6, 2),
            Child = new TextBlock { Text = "Hold to Listen", FontSize = 10 },
        };
        // Pressing the pointer solos exactly this finding's tracks.
        listen.PointerPressed += (_, _) =>
            _vm.Execute(
                "mixspace.soloArea",
                new JsonObject {
                    ["trackIds"] = new JsonArray(
                        finding.Tracks.Select(t => (JsonNode?)t).ToArray()),
                });
        listen.PointerReleased += (_, _) => EndSolo();
        // Losing pointer capture also ends the solo, so the solo does not stay on when the release
        // event never reaches this border.
        listen.PointerCaptureLost += (_, _) => EndSolo();

        Button showInMixSpace = new Button {
            Content = "Show in Mix Space",
            Padding = new Thickness(6, 0),
            Height = 24,
            FontSize = 10,
        };
        showInMixSpace.Click += (_, _) => {
            // The Mix Space is opened against this window's Owner; if the owner is not a Window,
            // the click does nothing.
            if (Owner is Window owner)
                MixSpaceWindow.ShowFor(owner, _vm).ShowTracks(finding.Tracks);
        };

        Button note = new Button {
            Content = "Note",
            Padding = new Thickness(6, 0),
            Height = 24,
            FontSize = 10,
        };
        ToolTip.SetTip(note, "Leave a note to yourself about this suggestion.");
        note.Click += (_, _) => {
            // Each click makes a new box prefilled with noteText, the note the card had when it
            // was built.
            var box = new TextBox {
                Name = "AutoMixNoteText",
                Text = noteText ?? "",
                Width = 320,
                Height = 70,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MaxLength = 500,
            };
            var save = new Button {
                Name = "AutoMixNoteSave",
                Content = "Save Note",
                Height = 24,
            };
            var flyout = new Flyout {
                Placement = PlacementMode.Bottom,
                Content = new StackPanel {
                    Spacing = 6,
                    Margin = new Thickness(8),
                    Children = { box, save },
                },
            };
            save.Click += (_, _) => {
                // A null Text is saved as an empty string. The card list is then redrawn so the
                // card is rebuilt and picks up the saved note.
                _vm.Execute(
                    "automix.note",
                    new JsonObject {
                        ["id"] = finding.Id,
                        ["text"] = box.Text ?? "",
                    });
                flyout.Hide();
                ShowCards(_vm.Session.AutoMix);
            };
            flyout.ShowAt(note);
        };

        // What the kind means, in plain words — one click away on the
        // card itself.
        Button about = new Button {
            Name = "AutoMixAbout",
            Content = "About",
            Padding = new Thickness(6, 0),
            Height = 24,
            FontSize = 10,
        };
        ToolTip.SetTip(about, "What this kind of suggestion is about, in plain words.");
        about.Click += (_, _) => {
            var body = new TextBlock {
                Text = DawSession.KindHelp.GetValueOrDefault(
                    finding.Kind, finding.Kind.ToString()),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380,
                FontSize = 10,
            };
            var flyout = new Flyout {
                Placement = PlacementMode.Bottom,
                Content = new StackPanel {
                    Name = "AutoMixAboutText",
                    Spacing = 6,
                    Margin = new Thickness(8),
                    Children = { body },
                },
            };
            flyout.ShowAt(about);
        };

        Button dismiss = new Button {
            Content = "Dismiss",
            Padding = new Thickness(6, 0),
            Height = 24,
            FontSize = 10,
        };
        // Dismiss and Snooze send only the finding id, and neither one redraws the cards here.
        dismiss.Click += (_, _) =>
            _vm.Execute("automix.dismiss", new JsonObject { ["id"] = finding.Id });

        Button snooze = new Button {
            Content = "Snooze",
            Padding = new Thickness(6, 0),
            Height = 24,
            FontSize = 10,
        };
        snooze.Click += (_, _) =>
            _vm.Execute("automix.snooze", new JsonObject { ["id"] = finding.Id });

        // The card shows the finding's title above a wrapping row of its six actions.
        return new Border {
            Padding = new Thickness(4),
            Child = new StackPanel {
                Spacing = 4,
                Children = {
                    new TextBlock {
                        Text = finding.Title,
                        FontSize = 10,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new WrapPanel {
                        Children = { listen, showInMixSpace, note, about, dismiss, snooze },
                    },
                },
            },
        };
    }
}
