/*
 * Builds the control for one auto-mix finding. It is a bordered card with a severity-coloured side
 * strip, the title and reasons, and optional band bars, a stretch strip, a change badge, a history
 * line and a note, above a wrapping row of actions. Most actions send a named command through
 * _vm.Execute with a JsonObject holding the finding id, and several then rebuild the whole list
 * through ShowCards. Toggle labels such as Stop Preview, Back to the Mix and Stop read session
 * state only when the card is built. Each card is recorded in _cardOrder, where Snooze looks it up
 * to remove it.
 */
namespace AlsaFen.App.Views;

using System;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Controls;
using AlsaFen.Core.AutoMix;

/// <summary>
/// The auto-mix suggestions, each shown as a card.
/// </summary>
public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    /// <summary>One finding's card: its bars, its buttons.</summary>
    private Control Card(AutoMixFinding finding, AutoMixChange? change = null)
    {
        // The action row wraps on narrow cards. Select and Preview are inserted at index 0 further
        // down, so they lead the row ahead of the accept buttons.
        var acts = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 4 };
        foreach (var fix in finding.Fixes)
        {
            var button = new Button
            {
                Name = "AutoMixAccept:" + finding.Id + ":" + fix.Id, Content = fix.Label,
                MinHeight = 24, HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            // Only the first fix keeps the default button look, marking it as the main offer; the
            // others get the lighter "tb" class.
            if (fix != finding.Fixes[0]) button.Classes.Add("tb");
            ToolTip.SetTip(button, fix.Why);
            // Each foreach iteration has its own fix variable, so every button accepts the fix it
            // was built for.
            button.Click += async (_, _) => await AcceptAsync(finding.Id, fix.Id);
            acts.Children.Add(button);
        }
        if (finding.Fixes.Count > 0)
        {
            // Like This: the same fix on every suggestion of this kind, one
            // Undo step, one render for them all.
            var like = _vm.Session.AutoMixCardsLike(finding.Id, null);
            // The button appears only when more than one card is alike. A null result or a count
            // of one leaves it out; three alike gives "All 3 Like This".
            if (like is { Count: > 1 })
            {
                var likeAll = new Button { Name = "AutoMixAcceptLike:" + finding.Id, Content = "All " + like.Count + " Like This", Classes = { "tb" }, MinHeight = 24 };
                // The enabled state is fixed when the card is built, not updated while a run
                // starts or ends.
                likeAll.IsEnabled = !_vm.Session.IsAutoMixRunning;
                ToolTip.SetTip(likeAll, finding.Fixes[0].Label + " on every card of this kind (" + like.Count + "): one Undo step, one render after them all.");
                likeAll.Click += async (_, _) => await AcceptLikeAsync(finding.Id);
                acts.Children.Add(likeAll);
            }
        }
        if (finding.Fixes.Count > 0)
        {
            // Preview hears the first fix in place: applied as offered, nothing rendered.
            var hearing = _vm.Session.AutoMixPreviewing is { } p && p.Item1 == finding.Id;
            var preview = new Button { Name = "AutoMixPreview:" + finding.Id, Content = hearing ? "Stop Preview" : "Preview", Classes = { "tb" }, Height = 24 };
            ToolTip.SetTip(preview, "Hear the first fix before accepting it: applied as offered, nothing rendered; Accept or Take Back at the top of the list.");
            preview.Click += (_, _) => _vm.Execute(hearing ? "automix.endPreview" : "automix.preview",
                hearing ? new JsonObject { ["accept"] = false } : new JsonObject { ["id"] = finding.Id });
            // After the checkbox is inserted at 0 below, the row starts with Select, then Preview,
            // then the fix buttons.
            acts.Children.Insert(0, preview);
            // Select: the card is picked; a kept pick is shown as checked.
            var pick = new CheckBox
            {
                Name = "AutoMixPick:" + finding.Id, IsChecked = _picked.Contains(finding.Id),
                FontSize = 10, Content = "Select",
            };
            pick.IsCheckedChanged += (_, _) =>
            {
                // _picked outlives the card, so a rebuilt card reads its checked state back from
                // it.
                if (pick.IsChecked == true) _picked.Add(finding.Id); else _picked.Remove(finding.Id);
            };
            acts.Children.Insert(0, pick);
            // Strength: how strongly the fix goes in (50–150 % of what the engine would
            // apply) — Preview and Accept use it.
            var strength = _vm.Session.AutoMixFixStrength(finding.Id);
            var label = new TextBlock { Text = "Strength " + (strength * 100).ToString("0") + " %", FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
            var slider = new Slider
            {
                Name = "AutoMixStrength:" + finding.Id, Minimum = 50, Maximum = 150, Value = strength * 100,
                SmallChange = 10, LargeChange = 10, TickFrequency = 10, IsSnapToTickEnabled = true,
                Width = 110, VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(slider, "How strongly the fix goes in: its fader steps, EQ gains, sends and parameter steps scaled from 50 to 150 %. Preview and Accept use it.");
            // This runs on every step of a drag. Each step sends the value over 100, so 120 is
            // sent as 1.2.
            slider.ValueChanged += (_, e) =>
            {
                label.Text = "Strength " + e.NewValue.ToString("0") + " %";
                _vm.Execute("automix.setStrength", new JsonObject { ["id"] = finding.Id, ["strength"] = e.NewValue / 100 });
            };
            acts.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { label, slider } });
        }
        var show = new Button { Name = "AutoMixShow:" + finding.Id, Content = "Show in Mix Space", Classes = { "tb" }, Height = 24 };
        // Nothing happens when the window has no owning Window.
        show.Click += (_, _) => { if (Owner is Window owner) MixSpaceWindow.ShowFor(owner, _vm).ShowTracks(finding.Tracks); };
        var dismiss = new Button { Name = "AutoMixDismiss:" + finding.Id, Content = "Dismiss", Classes = { "tb" }, Height = 24 };
        // The dismissed card disappears only because the whole list is rebuilt from the session's
        // current AutoMix.
        dismiss.Click += (_, _) => { _vm.Execute("automix.dismiss", new JsonObject { ["id"] = finding.Id }); ShowCards(_vm.Session.AutoMix); };
        // A note on the suggestion, kept with the project (shown below).
        var noteText = _vm.Session.AutoMixNote(finding.Id);
        var note = new Button { Name = "AutoMixNote:" + finding.Id, Content = noteText == null ? "Note…" : "Edit Note…", Classes = { "tb" }, Height = 24 };
        ToolTip.SetTip(note, "Write a note on this suggestion: kept with the project, shown here and in the report.");
        // The note text passed to the editor is the one read when the card was built.
        note.Click += async (_, _) => await EditNoteAsync(finding.Id, noteText);
        // The evidence behind a suggestion.
        var about = new Button { Name = "AutoMixAbout:" + finding.Id, Content = "About…", Classes = { "tb" }, Height = 24 };
        about.Click += (_, _) => ShowEvidence(finding, about);
        // Snooze hides the suggestion until it gets worse.
        var snooze = new Button { Name = "AutoMixSnooze:" + finding.Id, Content = "Snooze", Classes = { "tb" }, Height = 24 };
        ToolTip.SetTip(snooze, "Hide this suggestion until it gets worse.");
        snooze.Click += (_, _) =>
        {
            _vm.Execute("automix.snooze", new JsonObject { ["id"] = finding.Id });
            // The card was added to _cardOrder before Card returned, so First finds it for any
            // card built here.
            _cards.Children.Remove(_cardOrder.First(c => c.Finding.Id == finding.Id).Card);
            // Redraw the list: the snoozed suggestion is no longer on it.
            ShowCards(_vm.Session.AutoMix);
        };
        // Hear the reference on a reference suggestion (by its kind, or a part's id) while a
        // reference is loaded — the A/B: the reference in step with the song, at the mix's loudness.
        if ((finding.Kind is AutoMixFindingKind.ReferenceLevel or AutoMixFindingKind.ReferenceLoudness || finding.Id.StartsWith("refpart:", StringComparison.Ordinal))
            && _vm.Session.AutoMixReferenceMeter().HasValue)
        {
            // This button exists only for reference-level or reference-loudness findings or
            // "refpart:" ids, and only while AutoMixReferenceMeter has a value.
            var hearing = _vm.Session.AutoMixHearingReference;
            var hear = new Button { Name = "AutoMixHear:" + finding.Id, Content = hearing ? "Back to the Mix" : "Hear the Reference", Classes = { "tb" }, Height = 24 };
            ToolTip.SetTip(hear, "A/B: the reference in step with the song, at the mix's loudness" + (finding.Id.StartsWith("refpart:", StringComparison.Ordinal) ? ", from this part." : "."));
            // The click sends the opposite of the state read at build time, then rebuilds so the
            // label flips.
            hear.Click += (_, _) => { _vm.Execute("automix.listenReference", new JsonObject { ["on"] = !hearing }); ShowCards(_vm.Session.AutoMix); };
            acts.Children.Add(hear);
        }
        // Hear these tracks only, and hear the problem alone at its loudest stretch, looped.
        if (finding.Tracks.Count > 0)
        {
            var listen = new Button { Name = "AutoMixListen:" + finding.Id, Content = "Listen", Classes = { "tb" }, Height = 24 };
            ToolTip.SetTip(listen, "Hold to hear only the tracks this suggestion is about; let go to hear the whole mix.");
            // Tunnel routing with handled events included lets the press and release be seen even
            // though the Button handles them itself. Releasing passes an empty list, which brings
            // back the whole mix.
            listen.AddHandler(InputElement.PointerPressedEvent, (_, _) => HearOnly(finding.Tracks), RoutingStrategies.Tunnel, true);
            listen.AddHandler(InputElement.PointerReleasedEvent, (_, _) => HearOnly([]), RoutingStrategies.Tunnel, true);
            // Losing the capture ends the hearing too.
            listen.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => HearOnly([]), RoutingStrategies.Bubble, true);
            acts.Children.Add(listen);
            // Only the finding whose id matches the session's HearingAutoMixProblem shows Stop and
            // the "on" class.
            var problemOn = _vm.Session.HearingAutoMixProblem == finding.Id;
            var hearProblem = new Button { Name = "AutoMixHearProblem:" + finding.Id, Content = problemOn ? "Stop" : "Hear the Problem", Classes = { "tb" }, Height = 24 };
            hearProblem.Classes.Set("on", problemOn);
            ToolTip.SetTip(hearProblem, "Loop the 4 bars where these tracks are loudest in this band and hear them alone; again — the loop back as it was and the whole mix.");
            // Stopping sends an empty object with no id; starting sends this finding's id.
            hearProblem.Click += (_, _) => { _vm.Execute("automix.hearProblem", problemOn ? new JsonObject() : new JsonObject { ["id"] = finding.Id }); ShowCards(_vm.Session.AutoMix); };
            acts.Children.Add(hearProblem);
        }
        // These common actions always close the row, after any fix, Hear and Listen buttons.
        acts.Children.Add(show);
        acts.Children.Add(note);
        acts.Children.Add(about);
        acts.Children.Add(snooze);
        acts.Children.Add(dismiss);

        // Where in the song its tracks sound together — a seekable strip.
        var stretches = _vm.Session.AutoMixFindingStretches(finding);
        // The reason joins the finding's Why with the first fix's Why; with no fixes it is the
        // finding's Why alone.
        var note2 = Dim(finding.Fixes.Count == 0 ? finding.Why : finding.Why + " " + finding.Fixes[0].Why);
        note2.TextWrapping = TextWrapping.Wrap;
        note2.TextTrimming = TextTrimming.None;
        var body = new StackPanel
        {
            Spacing = 4,
            Children = { new TextBlock { Text = finding.Title, FontSize = 11, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap }, note2, acts },
        };
        // The band shares of up to three of its tracks, this suggestion's band marked.
        var bandStems = finding.Tracks.Select(id => _vm.Session.AutoMix?.Listening.Stems.FirstOrDefault(st => st.TrackId == id))
            .OfType<AutoMixStem>().Take(3).ToList();
        if (bandStems.Count > 0)
        {
            var bars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Name = "AutoMixBands:" + finding.Id };
            foreach (var stem in bandStems)
            {
                bars.Children.Add(new StackPanel
                {
                    Spacing = 2,
                    Children = { Dim(stem.Name), new AutoMixBandBars(stem.Features.BandShares, finding.Band) },
                });
            }
            // The bands above the buttons.
            body.Children.Insert(body.Children.Count - 1, bars);
        }
        if (stretches.Count > 0)
        {
            var whereStrip = new AutoMixStretchStrip(_vm, stretches, _vm.Session.MasteringEnd) { Name = "AutoMixWhere:" + finding.Id };
            ToolTip.SetTip(whereStrip, "Where in the song its tracks sound together; click to move the playhead there.");
            body.Children.Insert(body.Children.Count - 1, whereStrip);
        }
        // A change since the analysis before: new, worse or less severe.
        if (change is { } mark)
        {
            var mention = new TextBlock { Name = "AutoMixChange:" + finding.Id, Text = AutoMixReport.ChangeLabel(mark).ToUpperInvariant(), FontSize = 9, FontWeight = FontWeight.SemiBold };
            // Worse uses the error brush; New and less severe use the accent brush.
            mention.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable(mark == AutoMixChange.Worse ? "Nd.Brush.Error" : "Nd.Brush.Accent"));
            ToolTip.SetTip(mention, mark switch
            {
                AutoMixChange.New => "Not in the analysis before.",
                AutoMixChange.Worse => "More severe than in the analysis before.",
                _ => "Less severe than in the analysis before.",
            });
            // Index 0 puts the badge above the title.
            body.Children.Insert(0, mention);
        }

        var strip = new Border { Width = 3, CornerRadius = new CornerRadius(1.5), Margin = new Thickness(0, 0, 8, 0) };
        // A severity of 0.7 or more gets the error brush, so 0.7 is red-toned and 0.69 takes the
        // accent.
        strip.Bind(Border.BackgroundProperty, this.GetResourceObservable(finding.Severity >= 0.7 ? "Nd.Brush.Error" : "Nd.Brush.Accent"));
        DockPanel.SetDock(strip, Dock.Left);
        var row = new DockPanel { Children = { strip, body } };

        var details = new Border
        {
            Name = "AutoMixCard:" + finding.Id,
            CornerRadius = new CornerRadius(3), Padding = new Thickness(8), Child = row,
        };
        details.Bind(Border.BackgroundProperty, this.GetResourceObservable("Nd.Brush.PanelRaised"));
        // This suggestion's strength across the analyses so far (shown from two on).
        var card = _vm.Session.AutoMixCardHistory(finding.Id).Where(v => v.Severity != null).ToList();
        if (card.Count >= 2)
        {
            // For example, a first kept entry with Listening 2 shows "Since analysis #3: 0.42 →
            // 0.61", the zero-based index shown as one-based. Index 2 follows the title and
            // reason, or follows the badge and title when a badge was inserted.
            body.Children.Insert(2, new TextBlock
            {
                Name = "AutoMixCardHistory:" + finding.Id, FontSize = 10,
                Text = "Since analysis #" + (card[0].Listening + 1) + ": " + card[0].Severity!.Value.ToString("0.00") + " → " + card[^1].Severity!.Value.ToString("0.00"),
            });
        }
        if (noteText != null)
        {
            // Inserted at the same index after the history line, the note ends up above it.
            body.Children.Insert(2, new TextBlock { Name = "AutoMixNoteShown:" + finding.Id, Text = "Note: " + noteText, FontSize = 10, FontStyle = FontStyle.Italic, TextWrapping = TextWrapping.Wrap });
        }
        // The card is registered before it is returned, which Snooze depends on.
        _cardOrder.Add((finding, details));
        details.PointerPressed += (_, e) =>
        {
            var text = new System.Text.StringBuilder(finding.Title);
            // Every visual descendant TextBlock with non-blank text is appended after the title,
            // one per line.
            foreach (var b in details.GetVisualDescendants().OfType<TextBlock>())
            {
                if (!string.IsNullOrWhiteSpace(b.Text)) text.Append(System.Environment.NewLine).Append(b.Text);
            }
            // While this window is active the text goes to DetailText; otherwise it goes to
            // FindingDetail.
            if (IsActive) DetailText.Text = text.ToString(); else FindingDetail.Text = text.ToString();
        };
        // Hovering dims the card, and leaving restores full opacity.
        details.PointerEntered += (_, _) => details.Opacity = 0.55;
        details.PointerExited += (_, _) => details.Opacity = 1;
        return details;
    }
}
