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
    internal string? CurrentCard => _currentCard;

    internal void ShowPreflight()
    {
        var checks = _vm.Session.AutoMixPreflight();
        var list = new StackPanel
        {
            Name = "AutoMixPreflightList",
            Spacing = 4,
            Margin = new Thickness(8),
            MaxWidth = 480,
        };
        // The header counts failing checks; when every check passes it reads as ready.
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
            // Only failing checks take the error brush, which is bound so it follows a change of
            // theme resource.
            if (!check.Ok)
                text.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Nd.Brush.Error"));
            var row = new DockPanel();
            // Each check offers its own fix where one exists; checks with no fix show no button.
            if (check.Card is { } card && !_vm.Session.IsAutoMixRunning)
            {
                var fix = new Button
                {
                    Name = "AutoMixPreflightFix:" + check.Id,
                    Content = "Fix",
                    Classes = { "tb" },
                    Height = 22,
                    VerticalAlignment = VerticalAlignment.Top,
                };
                // The fix accepts the check's card through the same path as accepting a suggestion
                // card.
                fix.Click += async (_, _) => await AcceptAsync(card);
                row.Children.Add(Docked(fix, Dock.Right));
            }
            row.Children.Add(text);
            list.Children.Add(row);
        }
        new Avalonia.Controls.Flyout
        {
            Placement = PlacementMode.Bottom,
            Content = new ScrollViewer { MaxHeight = 440, Content = list },
        }.ShowAt(_preflight);
    }

    internal void ShowGlide()
    {
        var snaps = _vm.Session.MixSnapshots.ToList();
        // Fewer than two snapshots opens nothing.
        if (snaps.Count < 2)
            return; // a glide needs two snapshots
        var from = new Avalonia.Controls.ComboBox { Name = "AutoMixGlideFrom", ItemsSource = snaps, SelectedIndex = 0, MinWidth = 80, Height = 24 };
        // The target box gets its own copy of the list, so the two boxes never share one
        // collection while they keep separate selections.
        var to = new Avalonia.Controls.ComboBox { Name = "AutoMixGlideTo", ItemsSource = snaps.ToList(), SelectedIndex = snaps.Count - 1, MinWidth = 80, Height = 24 };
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
            // A null selection fails the string pattern as well, so an empty box and an equal pair
            // get the same message.
            if (from.SelectedItem is not string a || to.SelectedItem is not string b || a == b)
            {
                _status.Text = "Choose two different snapshots.";
                return;
            }
            var start = _vm.Session.GetTransportState().Beat;
            // Bar choice becomes beats: 4 bars in 4/4 adds 16 beats, so a glide from beat 32 ends
            // at 48. Math.Max turns a missing selection (-1) into index 0, so a cleared box falls
            // back to one bar instead of throwing.
            var end = start + new[] { 1, 2, 4, 8, 16 }[Math.Max(0, bars.SelectedIndex)] * _vm.Session.Project.TimeSignature.BeatsPerBar;
            var result = _vm.Execute("automix.glideSnapshots", new JsonObject
            {
                ["from"] = a,
                ["to"] = b,
                ["start"] = start,
                ["end"] = end,
            });
            // A result with no "lanes" count, or no result at all, shows the view model's info
            // text instead, which carries whatever the command reported.
            _status.Text = (int?)result?["lanes"] is { } lanes
                ? $"Glide {a} → {b} over beats {start:0.#}–{end:0.#}: {lanes} lanes written."
                : _vm.InfoText;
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
        var s = _vm.Session.AutoMixTrackStoryOf(trackId);
        if (s is null)
            return;
        var panel = new StackPanel { Name = "AutoMixTrackStory", Spacing = 4, Margin = new Thickness(8), MaxWidth = 460 };
        panel.Children.Add(new TextBlock { Text = s.Name, FontWeight = FontWeight.SemiBold, FontSize = 11 });
        panel.Children.Add(Wrap($"{AutoMixRoles.Name(s.Role)} — {s.RoleWhy}"));
        // The fader format prints plus and minus signs and a bare 0.0. A correlation of 0.97 or
        // above is shown as mono.
        panel.Children.Add(Wrap($"{s.LevelLufs:0.0} LUFS, fader {s.FaderDb:+0.0;−0.0;0.0} dB, width {(s.Correlation >= 0.97 ? "mono" : $"correlation {s.Correlation:0.00}")}{(s.Locked ? ", locked from Auto Mix" : "")}."));
        panel.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children = { Dim("Its six bands"), new AutoMixBandBars(s.BandShares) },
        });
        panel.Children.Add(Wrap(s.Place is { } p ? $"Mix Space: {p.Azimuth:0}°, {p.Distance:0.#} m, height {p.Height:0.#} m, width {p.Width:0.##}." : "Not placed in Mix Space."));
        panel.Children.Add(Wrap(s.Cards.Count == 0
            ? "No suggestion names it."
            : "Suggestions: " + string.Join("; ", s.Cards.Select(c => c.Title))));
        if (s.Accepted.Count > 0)
            panel.Children.Add(Wrap("Accepted: " + string.Join("; ", s.Accepted.Select(a => a.FixLabel))));
        // Marker start positions are passed to the loudness curve along with the mastering end.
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
        whatIf.ValueChanged += (_, _) => Predict(trackId, (double)whatIf.Value);
        applyWhatIf.Click += async (_, _) =>
        {
            // Nothing is applied at 0 dB or when no target track is set. The slider snaps to 0.5
            // dB steps between -12 and +12.
            if (_whatIfTarget is ulong t && whatIf.Value != 0)
            {
                await RunAutoMixAsync("automix.apply", new JsonObject { ["kind"] = "move", ["track"] = t, ["db"] = whatIf.Value }, "What-if fader change");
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
        var others = _vm.Session.AutoMix?.Listening.Stems.Where(x => x.Plane == "song" && x.Trim is null && x.Name != s.Name).ToList() ?? new List<AutoMixStem>();
        if (others.Count > 0)
        {
            var against = Dim("");
            against.TextWrapping = TextWrapping.Wrap;
            var with = new Avalonia.Controls.ComboBox { Name = "AutoMixCompareWith", PlaceholderText = "Compare with…", ItemsSource = others.Select(x => x.Name).ToList(), Height = 24, MinWidth = 160 };
            with.SelectionChanged += (_, _) =>
            {
                // SelectedIndex indexes `others` directly, because the items are built from that
                // list in the same order. No match from the band comparison leaves the previous
                // text in place.
                if (with.SelectedIndex is >= 0 and var i && _vm.Session.AutoMixListenerNearBaritone(s.BandShares, others[i].BandShares) is { } m)
                    against.Text = $"{others[i].Name} crosses the same {m.Band} Hz in about {m.WithDb:+0.0;−0.0} LUFS against {s.ExportLufs:0.0}; the band you peak in is where it costs you — step down or cut {others[i].Name}.";
            };
            panel.Children.Add(new StackPanel { Spacing = 2, Children = { with, against } });
        }
        // The toggle starts checked when this track is the one already bypassed.
        var bypass = new Avalonia.Controls.Primitives.ToggleButton { Name = "AutoMixStoryBypass", Content = "Hear Without Devices", Height = 24, IsChecked = _vm.Session.AutoMixBypassedTrack == trackId };
        ToolTip.SetTip(bypass, "Bypass every device on this track for listening (its Mix Space stays), at the same loudness — measured on a short render first — to hear what the chain does.");
        // The toggle task is discarded, so a failure there does not reach the click handler.
        bypass.IsCheckedChanged += (_, _) => _ = ToggleBypassAsync(trackId);
        panel.Children.Add(bypass);
        var alone = new Avalonia.Controls.Primitives.ToggleButton { Name = "AutoMixStoryAlone", Content = "Hear Alone", Height = 24 };
        alone.IsCheckedChanged += (_, _) => Solo(trackId);
        panel.Children.Add(alone);
        var f = new Avalonia.Controls.Flyout { Placement = PlacementMode.Bottom, Content = panel };
        // Closing the story always clears the solo. It also drops a listening-only bypass without
        // a new render, so the track's devices are never left off.
        f.Closed += (_, _) =>
        {
            if (_storyBypassed)
                _ = ToggleBypassAsync(trackId, reRender: false); // never leave listening-only state behind
            Solo(null);
        };
        f.ShowAt(anchor);
    }

    // Keyboard question mode: Option+A opens it (the header, while playing); the track's letter
    // then opens that track's story and its stop takes focus, Return accepts, Right/Left move
    // between cards, Space skips to the next track's story, Escape closes the window. Nothing
    // here fires while a key is held.
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only bare keys go on. Shift and Control chords return here before any check, including
        // Escape.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return; // bare keys only — Shift+Space and the Cmd/Ctrl chords belong to the transport
        if (e.Key == Key.Escape)
        {
            // With no story open, Escape closes the window. With a story open, it only closes the
            // story and empties the card order, so the next Escape closes the window.
            if (_storyFlyout is null)
            {
                Close();
                return; // no mix finders opened in between, so Escape closes the window now
            }
            // Escape answers the question first, like the transport: a story card closes, and the
            // next Escape closes the window — never the other way round.
            _storyFlyout.Hide();
            _storyFlyout = null;
            _cardOrder.Clear();
            return;
        }
        // Paging: the previous window is closed first (with its own heard bypass), then this
        // window's own snapshot is recaptured so that one's listening question matches the song.
        if (e.Key == Key.L && _vm.Session.AutoMix?.Listening.BarbDifference is { } && !_vm.Session.AutoMixCore)
        {
            _vm.ToggleAutoMixListening();
            return;
        }
        if (e.Key == Key.N && _vm.Session.HasAutoMixNext)
        {
            // Owner is read before Close so the replacement window can take the same owner.
            var owner = Owner as Window;
            using (BeginAction("automix:=next-snapshot"))
            {
                var oldId = _vm.Session.GetProject().Id;
                // The next snapshot is computed off the UI thread. A null result returns inside
                // the action scope and leaves this window open.
                var next = await Task.Run(() => _vm.Session.AutoMixNext());
                if (next is null)
                    return;
                // The old window closes before the new one is built for the next snapshot. The old
                // project is closed hidden only after the new window is tracked and owned, and the
                // window is shown last.
                Close();
                var window = new AutoMixWindow(_vm);
                this.TrackChildWindow(window);
                window.Owner = owner;
                var newId = _vm.Session.GetProject().Id;
                this.FollowSongChange(window, "Follow Auto Mix", async () => await _vm.SelectProbeHiddenAsync(newId));
                await _vm.CloseProbeHiddenAsync(oldId);
                window.Show();
            }
            return;
        }
        // N… fix/draft — still ask first (Review), accept only after an explicit answer.
        if (e.Key is Key.F or Key.D)
        {
            var af = _vm.Session.AutoMix?.Listening.AutoFix;
            // F reviews the auto fix and D reviews it as a draft. Both do nothing without lanes,
            // yet the key is still taken.
            if (af?.Lanes.Count > 0)
                await ReviewAutoFixAsync(e.Key == Key.D);
            return;
        }
        if (e.Key == Key.A && _vm.CanAutoMixCommand("automix.showAll"))
        {
            _vm.Session.AutoMixFilter = null;
            await RefreshMixAsync("Showing all suggestions");
            return;
        }
        // T jumps to the Tracks list (and back): every mixable track's whole budget at once, all
        // suggestions named, Enter accepting the focused one. (T and R each take ownership of
        // this bare key regardless — See-this nudges, Release clears.)
        if (e.Key == Key.T && Content is Grid g && g.Children.OfType<TrackRow>().Any())
        {
            TracksOverview = !TracksOverview;
            ((TrackRow?)g.Children.OfType<TrackRow>().FirstOrDefault())?.Focus();
            return;
        }
        // P: the answer to "what does the tool think I should listen for" — Playing in context,
        // or Listening alone. Only on the mix screen, only when the ear has both answers.
        if (e.Key == Key.P && Content is Grid pg && pg.Children.OfType<TrackRow>().FirstOrDefault() is { } pr && pr.BandBars is not null)
        {
            pr.BandBars.PlayingContext = !pr.BandBars.PlayingContext;
            return;
        }
        // R releases the See-this entity without accepting anything: a nudge's zone, or left
        // back to the little ears' own picks.
        if (e.Key == Key.R && Content is Grid gr)
        {
            var regular = gr.Children.OfType<TrackRow>().FirstOrDefault();
            // R clears the backdrop focus first and rebuilds the disclosure from the last core
            // entry, then focuses the first row.
            if (regular is not null || BackdropFocus is not null)
            {
                if (BackdropFocus is not null)
                {
                    BackdropFocus = null;
                    if (_vm.Session.AutoMix is { } am)
                        RefreshDisclosure(gr, BackdropRows(gr, am, am.Core[^1]));
                }
                regular?.Focus();
            }
            return;
        }
        // F2 / shift-F2: one stop further along the chain (where a reverb lands), and back
        if (e.Key == Key.F2)
        {
            // Shift reverses the direction of F2.
            await NudgeAlongChainAsync(/*shift*/e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : +1);
            return;
        }
        // Home / End: what the ear hears first and last — the map's own order, then export.
        if (e.Key is Key.Home or Key.End)
        {
            await JumpToEarEndAsync(e.Key == Key.Home);
            return;
        }
        // "?": the plain-words sentence the caption ladder shortens — what this window is, the
        // control's own tooltip (the real rule in NDAW-69), the Help references, the keys. One
        // keystroke, system voice, like the snapshot sentence.
        if (e.Key == Key.OemQuestion && this.FindControl<Button>("AutoMixMeaning") is { } meaning)
        {
            // A new flyout replaces any earlier one on the button each time.
            meaning.Flyout = new Avalonia.Controls.Flyout
            {
                Placement = PlacementMode.Bottom,
                ShowMode = FlyoutShowMode.Transient,
                Content = new TextBlock
                {
                    Text = AgentHandoff(),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 460,
                },
            };
            meaning.Flyout.ShowAt(meaning);
            return;
        }
        // Everything below needs a card order. Any modifier at all stops here, which makes every
        // card key a bare key.
        if (_cardOrder.Count == 0 || e.KeyModifiers != KeyModifiers.None)
            return;
        // T opens the track's own story — its words and preview, in one place — but never from a
        // suggestion card, where T still means what it always meant: Tighten on an Alignment one,
        // the transient tool on a Rhythm one.
        if (e.Key == Key.T && (_currentCard is null || _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard).Finding?.Kind != AutoMixCardKind.Alignment))
        {
            var song = _vm.Session.AutoMix;
            if (song is not null)
                if (Content is Grid ct && ct.Children.OfType<AutoMixTrackRow>().FirstOrDefault(r => r.Stem.TrackId == song.Core[CurrentIndex].TrackId) is { TrackEndBar.TrackEndBarStory: { } bt })
                    _ = OpenTrackStoryAsync(bt);
            else
                ShowTrackStory(song.Core[CurrentIndex].TrackId, CurrentRow!);
            else
                ShowNoBackLabel(AutoMixCardKind.Optimisation); // some part, but not a track: there is no track story to open
            return;
        }
        // Skip suggestions: the Optimisation (tools) group skips wholesale, including the card
        // currently open inside it — a closed window opens at the group's top again either way.
        // The Rhythm and Alignment cards each have their own single keys, and only Return accepts.
        switch (e.Key)
        {
            case Key.Space:
                await JumpToNextStoryAsync();
                break;
            case Key.Right:
                // FindIndex returns -1 when no card is current, so Right lands on the first card.
                // Left gives -2, which MoveCard ignores.
                MoveCard(_cardOrder.FindIndex(x => x.Finding.Id == _currentCard) + 1);
                break;
            case Key.Left:
                MoveCard(_cardOrder.FindIndex(x => x.Finding.Id == _currentCard) - 1);
                break;
            case Key.Return:
                // Return accepts only when the current card has an item, and accepts it by that
                // item's id.
                if (_cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1: not null } current)
                    await AcceptAsync(current.Item1.Id);
                break;
            // Each case checks the kind of the current card, so one key means different things per
            // kind. In a switch the first matching case wins, so cases for the same key and kind
            // must not be reordered.
            case Key.E when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Timbre }:
                await ApplyTimbreRemedyAsync(_currentCard!);
                break;
            case Key.I when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Timbre }:
                _ = DisclosePanelAction(AutoMixCardKind.Timbre); // "Try it" — open the same panel the mouse does
                break;
            case Key.Q or Key.W or Key.S when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Rhythm }:
                // Q steps 7, S steps 1 and W steps 12.
                await ApplyRhythmPitchStepAsync(_currentCard!, e.Key == Key.Q ? 7 : e.Key == Key.S ? 1 : 12);
                break;
            case Key.T when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Rhythm }:
                await ShowTransientToolAsync(_currentCard!);
                break;
            case Key.T when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Alignment }:
                await TightenAlignmentAsync(_currentCard!);
                break;
            // Alignment: snap the lag six samples along the group's toward most-coherent walk;
            // w/q step by one sample — measured, never a guess; every step a heard preview.
            case Key.E or Key.C when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Alignment }:
                // E and C step six samples forward or back.
                await NudgeAlignmentAsync(_currentCard!, e.Key == Key.E ? +6 : -6);
                break;
            case Key.W or Key.Q when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Alignment }:
                // W and Q step one sample forward or back.
                await NudgeAlignmentAsync(_currentCard!, e.Key == Key.W ? +1 : -1);
                break;
            // Mix Core's own two-word memory (NDAW-223): `F`+`W` wide — soft-clip widen + nudge; a
            // third press has nothing further. `M`+`A` punchier. Preview when soloed, queue when not.
            case Key.W when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Widen }:
                await ApplyWidenACompactFixAsync(_currentCard!);
                break;
            case Key.A when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Widen }:
                await ApplyWidenAPunchierStepAsync(_currentCard!);
                break;
            case Key.D2 or Key.D3 or Key.D4 or Key.D5 or Key.D6 or Key.D7 when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Widen }:
                await TryWidenStrengthKeyAsync(_currentCard!, e.Key);
                break;
            case Key.D8 when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Widen }:
                await ApplyWidenASoftLinkFixAsync(_currentCard!);
                break;
            case Key.D3 or Key.D4 or Key.D5 or Key.D6 or Key.D7 when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Balance }:
                await ApplyTrimStepAsync(_currentCard!, e.Key);
                break;
            // Dynamics: `D`+`1` settle across the stage; `2`/`3`/`4` widen the stage window on this
            // master's section peaks (scope NDAW-247). The fix sets Stage Origin over that window.
            case Key.D1 or Key.D2 or Key.D3 or Key.D4 or Key.D5 or Key.D6 or Key.D7 or Key.D8 when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Dynamics }:
                await ApplyStageWindowFixAsync(_currentCard!, e.Key);
                break;
            // Dynamics (on this track): `T` = Mix Core's Take-control gesture. Not the group-level fix.
            case Key.T when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Dynamics }:
                _ = DisclosePanelAction(AutoMixCardKind.Dynamics); // "Take control" — open the same panel the mouse does
                break;
            // Loudness: `D`+5 glue the section floors; `S` Tidy moves; `V` Tame reduces.
            case Key.D5 when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Loudness }:
                await ApplyKickSnareSectionCompactFixAsync(_currentCard!);
                break;
            case Key.S when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Loudness }:
                // Tidy and Tame share the D5 trim step and differ only in direction.
                await ApplyTrimStepAsync(_currentCard!, Key.D5, direction: 1);
                break;
            case Key.V when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Loudness }:
                await ApplyTrimStepAsync(_currentCard!, Key.D5, direction: -1);
                break;
            // Tonal balance (on this track): `I` = Take control. Inline or the dark low-end panel.
            case Key.I when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.Tone }:
                await AnswerToneCardAsync(_currentCard!);
                break;
            // Low end: `X` Release someone else's; `D`+7 clean your grave. The low-end panel
            // also offers "Take control here" (Release, Clean, Level) — by mouse or `I`.
            case Key.X when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.LowEnd }:
                await ApplyLowReleaseFixAsync(_currentCard!);
                break;
            case Key.D7 when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.LowEnd }:
                await ApplyLowCompactFixAsync(_currentCard!);
                break;
            case Key.I when _cardOrder.FirstOrDefault(x => x.Finding.Id == _currentCard) is { Item1.Kind: AutoMixCardKind.LowEnd }:
                _ = DisclosePanelAction(AutoMixCardKind.LowEnd); // "Take control here" — open the same panel the mouse does
                break;
        }
    }

    /// <summary>
    /// Indexes out of range are ignored, so moving past either end leaves the current card
    /// unchanged.
    /// </summary>
    internal void MoveCard(int index)
    {
        if (index < 0 || index >= _cardOrder.Count)
            return;
        _currentCard = _cardOrder[index].Finding.Id;
        MarkCurrentCard();
        _cardOrder[index].Card.BringIntoView();
    }

    private void MarkCurrentCard()
    {
        foreach (var (finding, card) in _cardOrder)
        {
            var current = finding.Id == _currentCard;
            // Every card is reset to no border first, so only the current card shows one.
            card.BorderThickness = new Thickness(current ? 2 : 0);
            if (current)
                card.Bind(Border.BorderBrushProperty, this.GetResourceObservable("Nd.Brush.Accent"));
        }
    }
}
