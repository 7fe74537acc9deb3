/*
 * Builds the Auto Mix window's pop-up panels: a preflight checklist, a snapshot glide writer and a
 * per-track story, plus movement between suggestion cards. Each panel is a Flyout built in code
 * from queries on _vm.Session and shown at an anchor control. User actions go back through
 * _vm.Execute or _vm.ExecuteAsync commands and report in _status. The story panel shares state
 * with the rest of the window through _whatIfTarget, _storyBypassed and _storyFlyout, and closing
 * it undoes its bypass and solo. MoveCard and MarkCurrentCard keep _currentCard and the
 * highlighted card in _cardOrder in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.App.Views;

public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    /// <summary>
    /// The finding id of the card last chosen through MoveCard.
    /// </summary>
    internal string? CurrentCard => _currentCard;

    internal void ShowPreflight()
    {
        // Each check carries Ok, Title, Detail, Id and an optional Card; the headline counts the
        // failing ones, so 2 failing checks of 5 read "2 to look at before export."
        var checks = _vm.Session.AutoMixPreflight();
        var list = new StackPanel
        {
            Name = "AutoMixPreflightList",
            Spacing = 4,
            Margin = new Thickness(8),
            MaxWidth = 480,
        };
        list.Children.Add(new TextBlock
        {
            Text = checks.All(c => c.Ok)
                ? "Ready for export."
                : $"{checks.Count(c => !c.Ok)} to look at before export.",
            FontWeight = FontWeight.SemiBold,
            FontSize = 11,
        });
        foreach (var check in checks)
        {
            var text = new TextBlock
            {
                Text = $"{(check.Ok ? "OK" : "Check")} · {check.Title}\n{check.Detail}",
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 8, 0),
            };
            // Failing rows take the error brush through a resource binding rather than a fixed
            // colour, so it follows resource changes.
            if (!check.Ok)
                text.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Nd.Brush.Error"));
            var row = new DockPanel();
            // Each check offers its own fix where one exists; checks with no fix show no button.
            if (check.Card is { } card && !_vm.Session.IsAutoMixRunning)
            {
                // The check id in the name keeps each fix button distinct.
                var fix = new Button
                {
                    Name = "AutoMixPreflightFix:" + check.Id,
                    Content = "Fix",
                    Classes = { "tb" },
                    Height = 22,
                    VerticalAlignment = VerticalAlignment.Top,
                };
                // Fixing means accepting the suggestion card the check points to.
                fix.Click += async (_, _) => await AcceptAsync(card);
                // Docked right and added before the text, so the text, as the DockPanel's last
                // child, fills the remaining width.
                row.Children.Add(Docked(fix, Dock.Right));
            }
            row.Children.Add(text);
            list.Children.Add(row);
        }
        // The list scrolls once it passes 440 pixels; the flyout opens below the preflight
        // control.
        new Avalonia.Controls.Flyout
        {
            Placement = PlacementMode.Bottom,
            Content = new ScrollViewer { MaxHeight = 440, Content = list },
        }.ShowAt(_preflight);
    }

    internal void ShowGlide()
    {
        var snaps = _vm.Session.MixSnapshots.ToList();
        if (snaps.Count < 2)
            return; // a glide needs two snapshots
        var from = new Avalonia.Controls.ComboBox { Name = "AutoMixGlideFrom", ItemsSource = snaps, SelectedIndex = 0, MinWidth = 80, Height = 24 };
        // Defaults to the last snapshot, so with two or more snapshots the first and last differ
        // and Write works without a choice.
        var to = new Avalonia.Controls.ComboBox { Name = "AutoMixGlideTo", ItemsSource = snaps.ToList(), SelectedIndex = snaps.Count - 1, MinWidth = 80, Height = 24 };
        // Index 2 starts the length at "4 bars"; the click handler maps these five indexes to the
        // same bar counts.
        var bars = new Avalonia.Controls.ComboBox { Name = "AutoMixGlideBars", ItemsSource = new[] { "1 bar", "2 bars", "4 bars", "8 bars", "16 bars" }, SelectedIndex = 2, MinWidth = 80, Height = 24 };
        var write = new Button { Name = "AutoMixGlideWrite", Content = "Write Glide", Height = 24 };
        var flyout = new Avalonia.Controls.Flyout
        {
            Placement = PlacementMode.Bottom,
            Content = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(8),
                Children =
                {
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Dim("From"), from, Dim("to"), to, Dim("over"), bars } },
                    Dim("From the playhead, eased in and out; one Undo step."),
                    write,
                },
            },
        };
        write.Click += (_, _) =>
        {
            // Rejects a missing selection and gliding a snapshot into itself.
            if (from.SelectedItem is not string a || to.SelectedItem is not string b || a == b)
            {
                _status.Text = "Choose two different snapshots.";
                return;
            }
            var start = _vm.Session.GetTransportState().Beat;
            // The glide starts at the playhead beat; with the playhead at beat 16, "4 bars" and 4
            // beats per bar, end is 16 + 4 × 4 = 32. Math.Max turns a cleared selection (-1) into
            // 1 bar.
            var end = start + new[] { 1, 2, 4, 8, 16 }[Math.Max(0, bars.SelectedIndex)] * _vm.Session.Project.TimeSignature.BeatsPerBar;
            var result = _vm.Execute("automix.glideSnapshots", new JsonObject
            {
                ["from"] = a,
                ["to"] = b,
                ["start"] = start,
                ["end"] = end,
            });
            // A result with an integer "lanes" value reports the write; otherwise the view model's
            // InfoText is shown instead.
            _status.Text = (int?)result?["lanes"] is { } lanes
                ? $"Glide {a} → {b} over beats {start:0.#}–{end:0.#}: {lanes} lanes written."
                : _vm.InfoText;
            // The flyout closes after any attempted write, whether the command reported lanes or
            // not.
            flyout.Hide();
        };
        flyout.ShowAt(_glideSnapshot);
    }

    // One track's story: name, the role and why, the six bands, the Mix Space place (or not),
    // the suggestions and what was accepted, the loudness over the song, a fader what-if, and
    // two live previews — "Hear Without Devices" bypasses the track's devices for listening
    // (its Mix Space stays) at the same loudness, and "Hear Alone" solos the track.
    internal void ShowTrackStory(ulong trackId, Control anchor)
    {
        // No story for this track means no panel at all.
        var s = _vm.Session.AutoMixTrackStoryOf(trackId);
        if (s is null)
            return;
        var panel = new StackPanel { Name = "AutoMixTrackStory", Spacing = 4, Margin = new Thickness(8), MaxWidth = 460 };
        panel.Children.Add(new TextBlock { Text = s.Name, FontWeight = FontWeight.SemiBold, FontSize = 11 });
        panel.Children.Add(Wrap($"{AutoMixRoles.Name(s.Role)} — {s.RoleWhy}"));
        // The "+0.0;−0.0;0.0" format gives a plus sign, a minus sign or none for zero; a
        // correlation of 0.98 reads "mono" while 0.85 reads "correlation 0.85".
        panel.Children.Add(Wrap($"{s.LevelLufs:0.0} LUFS, fader {s.FaderDb:+0.0;−0.0;0.0} dB, width {(s.Correlation >= 0.97 ? "mono" : $"correlation {s.Correlation:0.00}")}{(s.Locked ? ", locked from Auto Mix" : "")}."));
        panel.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children = { Dim("Its six bands"), new AutoMixBandBars(s.BandShares, -1) },
        });
        panel.Children.Add(Wrap(s.Place is { } p ? $"Mix Space: {p.Azimuth:0}°, {p.Distance:0.#} m, height {p.Height:0.#} m, width {p.Width:0.##}." : "Not placed in Mix Space."));
        panel.Children.Add(Wrap(s.Cards.Count == 0
            ? "No suggestion names it."
            : "Suggestions: " + string.Join("; ", s.Cards.Select(c => c.Title))));
        if (s.Accepted.Count > 0)
            panel.Children.Add(Wrap("Accepted: " + string.Join("; ", s.Accepted.Select(a => a.FixLabel))));
        // Marker starts and the mastering end are passed so the curve can mark song sections.
        var markers = _vm.Session.Project.Markers.Select(m => m.Start).ToList();
        panel.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                Dim("Loudness over the song"),
                new AutoMixLoudnessCurve(_vm.Session.AutoMixLoudnessOverSong(trackId), markers, _vm.Session.MasteringEnd) { Name = "AutoMixLoudnessCurve" },
            },
        });
        // "What if the fader moved" — a preview without a render.
        var whatIf = new Slider
        {
            Name = "AutoMixWhatIf",
            Minimum = -12,
            Maximum = 12,
            Value = 0,
            SmallChange = 0.5,
            TickFrequency = 0.5,
            IsSnapToTickEnabled = true,
            Width = 200,
        };
        var prediction = Dim("Move the slider: what the fader would do, without a render.");
        prediction.TextWrapping = TextWrapping.Wrap;
        var applyWhatIf = new Button { Name = "AutoMixWhatIfApply", Content = "Apply", Classes = { "tb" }, Height = 22, IsEnabled = false };
        // The slider snaps to 0.5 dB steps between −12 and +12.
        whatIf.ValueChanged += (_, _) =>
        {
            // The prediction of the fader move, without a render; Apply follows the slider.
            _whatIfTarget = trackId;
            // Apply stays off at 0 dB since there is nothing to move.
            applyWhatIf.IsEnabled = whatIf.Value != 0;
            // When the session returns no prediction, the previous text stays.
            if (_vm.Session.AutoMixFaderWhatIf(trackId, whatIf.Value) is { } dry)
                prediction.Text = $"{whatIf.Value:+0.0;−0.0;0.0} dB: the track {dry.LevelNow:0.0} → {dry.LevelThen:0.0} LUFS (target {dry.Target:0.0}), the mix {dry.MixNow:0.0} → {dry.MixThen:0.0} LUFS.";
        };
        applyWhatIf.Click += async (_, _) =>
        {
            if (_whatIfTarget is ulong t && whatIf.Value != 0)
            {
                // The move adds to the track's fader as it stands (as the fader what-if does).
                var current = _vm.Session.Project.FindTrack(t)?.VolumeDb ?? 0;
                // With the fader at −3.0 dB and the slider at +2.5, the new volume is −0.5 dB,
                // rounded to one decimal; a missing track counts as 0 dB.
                await _vm.ExecuteAsync("track.setVolume", new JsonObject { ["trackId"] = t, ["db"] = Math.Round(current + whatIf.Value, 1) });
                // Resetting the slider fires ValueChanged again, which disables Apply.
                whatIf.Value = 0;
                _status.Text = "Fader moved: analyze again to check it.";
            }
        };
        panel.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                Dim("What if the fader moved"),
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { whatIf, applyWhatIf } },
                prediction,
            },
        });
        // Compare with another part of the song.
        var others = _vm.Session.AutoMix?.Listening.Stems.Where(x => x.TrackId != trackId).ToList() ?? new List<AutoMixStem>();
        // Candidates are the listening stems other than this track; without an Auto Mix result the
        // list is empty and the comparison section is left out.
        if (others.Count > 0)
        {
            var against = Dim("");
            against.TextWrapping = TextWrapping.Wrap;
            var with = new Avalonia.Controls.ComboBox { Name = "AutoMixCompareWith", PlaceholderText = "Compare with…", ItemsSource = others.Select(x => x.Name).ToList(), Height = 24, MinWidth = 160 };
            with.SelectionChanged += (_, _) =>
            {
                // The combo items were built from others in the same order, so the selected index
                // picks the matching stem.
                if (with.SelectedIndex is >= 0 and var i && _vm.Session.CompareAutoMixTracks(trackId, others[i].TrackId) is { } pair)
                {
                    // The band both are strongest in together is where they cost each other.
                    var (a, b) = pair;
                    // For each band both tracks have, the weaker of the two shares is taken and
                    // the band with the largest such value wins: shares [0.1, 0.5, 0.4] and [0.3,
                    // 0.2, 0.5] give 0.1, 0.2, 0.4, so band 2. DefaultIfEmpty keeps MaxBy from
                    // failing on empty bands by falling back to band 0.
                    var band = Enumerable.Range(0, Math.Min(a.Bands.Length, b.Bands.Length)).DefaultIfEmpty(0)
                        .MaxBy(k => k < a.Bands.Length && k < b.Bands.Length ? Math.Min(a.Bands[k], b.Bands[k]) : double.MinValue);
                    against.Text = $"{others[i].Name} sits at {b.Lufs:0.0} LUFS against {a.Lufs:0.0}; both are strongest in {AutoMixBands.Names[band]} ({AutoMixBands.Ranges[band]}) — where it costs you: step down or cut {others[i].Name} there.";
                }
            };
            panel.Children.Add(new StackPanel { Spacing = 2, Children = { with, against } });
        }
        // Starts checked when the session already has this track bypassed, so reopening the story
        // shows the live state.
        var bypass = new Avalonia.Controls.Primitives.ToggleButton { Name = "AutoMixStoryBypass", Content = "Hear Without Devices", Height = 24, IsChecked = _vm.Session.AutoMixBypassedTrack == trackId };
        ToolTip.SetTip(bypass, "Bypass every device on this track for listening (its Mix Space stays), at the same loudness — measured on a short render first — to hear what the chain does.");
        // The toggle does not wait for the bypass to finish.
        bypass.IsCheckedChanged += (_, _) => _ = ToggleBypassAsync(trackId, bypass.IsChecked == true);
        panel.Children.Add(bypass);
        var alone = new Avalonia.Controls.Primitives.ToggleButton { Name = "AutoMixStoryAlone", Content = "Hear Alone", Height = 24 };
        // Checking solos just this track; unchecking passes an empty set, which clears the solo.
        alone.IsCheckedChanged += (_, _) => HearOnly(alone.IsChecked == true ? [trackId] : []);
        panel.Children.Add(alone);
        var f = new Avalonia.Controls.Flyout { Placement = PlacementMode.Bottom, Content = panel };
        // Closing the story undoes its listening changes and forgets the open flyout.
        f.Closed += (_, _) =>
        {
            if (_storyBypassed)
                _ = ToggleBypassAsync(trackId, false); // never leave listening-only state behind
            HearOnly([]);
            _storyFlyout = null;
        };
        // Kept so the rest of the window can reach the open story flyout.
        _storyFlyout = f;
        f.ShowAt(anchor);
    }

    internal void MoveCard(int index)
    {
        // Indexes outside the card list, such as -1 or the count itself, are ignored.
        if (index < 0 || index >= _cardOrder.Count)
            return;
        _currentCard = _cardOrder[index].Finding.Id;
        MarkCurrentCard();
        // Scrolls the chosen card into view after it is highlighted.
        _cardOrder[index].Card.BringIntoView();
    }

    private void MarkCurrentCard()
    {
        // Every card is visited: the current one gets a 2-pixel accent border, and all others get
        // 0 thickness, so a brush bound earlier no longer shows.
        foreach (var (finding, card) in _cardOrder)
        {
            var current = finding.Id == _currentCard;
            card.BorderThickness = new Thickness(current ? 2 : 0);
            if (current)
                card.Bind(Border.BorderBrushProperty, this.GetResourceObservable("Nd.Brush.Accent"));
        }
    }
}
