/*
 * A window that drives the Auto Mix commands: the constructor connects each button and list to
 * `_vm.Execute` or `ExecuteAsync` with a `JsonObject` of arguments, then turns the returned JSON
 * into a sentence in `_status`. Most toggles read the current session flag and send its opposite.
 * Selection handlers check `_building` so that changes raised while the window refills its lists
 * are not sent back as commands. Three sources keep the window current without clicks: the
 * progress timer, the idle and live timers, and the session's `Changed` event. Mark the Problems
 * runs and clears through one command, whose marker count is positive when markers are added and
 * negative when they are removed.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.App.Views;

public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    /// <summary>
    /// Sets the window's size and title first, so a window opened without a view model still has
    /// them when it shows only its message.
    /// </summary>
    public AutoMixWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        Title = "Auto Mix";
        Width = 980;
        Height = 600;

        // With no view model the content becomes a plain message and the constructor returns
        // early: no handlers, timers or session subscription are set up.
        if (vm is null)
        {
            Content = new TextBlock { Text = "No window context.", Padding = new(12) };
            return;
        }

        _template.SelectionChanged += (_, _) =>
        {
            // Ignores changes raised while `_building` is set, and indexes outside `_templates`
            // (-1 when the selection is cleared), so filling the list never sends
            // `automix.setTemplate`.
            if (_building || _template.SelectedIndex < 0 || _template.SelectedIndex >= _templates.Count)
            {
                return;
            }

            _vm.Execute("automix.setTemplate", new JsonObject { ["template"] = _templates[_template.SelectedIndex].Id });
            Rebuild();
        };
        _useGenre.Click += (_, _) =>
        {
            // The genre travels in the button's `Tag`; any other `Tag` value makes the click do
            // nothing.
            if (_useGenre.Tag is string genre)
            {
                _vm.Execute("automix.setTemplate", new JsonObject { ["template"] = genre });
                Rebuild();
            }
        };
        _analyze.Click += async (_, _) =>
        {
            await AnalyzeAsync();
            Show(Tab.Suggestions);
        };
        _preview.Click += async (_, _) =>
        {
            _status.Text = "Rendering a preview.";
            var result = await vm.ExecuteAsync("automix.preview", null);
            // A null result is reported as an empty render; the tab switches either way, so the
            // status stays in view.
            _status.Text = result is null
                ? "The preview didn't render (empty output)."
                : "Preview A/B ready: the mix again vs your template (uncalibrated, no peak guard; the true render comes at Render Auto Mix). Compare to carry it — it stays on the render list.";
            Show(Tab.Suggestions);
        };
        _saveTemplate.Click += (_, _) => SaveTilt();
        _apply.Click += (_, _) => StartApply();
        _render.Click += async (_, _) =>
        {
            // The suggested name is the project name plus ".wav", or "Song.wav" when the project
            // has no name.
            var file = await StorageProvider.SaveFilePickerAsync(new() { Title = "Render Auto Mix", SuggestedFileName = (vm.Session.ProjectName ?? "Song") + ".wav", DefaultExtension = "wav" });
            // A cancelled picker, or a file with no local path, returns before the status changes.
            if (file?.TryGetLocalPath() is not { } path) return;
            // The export below runs from beat 0 to `MasteringEnd` but never covers less than one
            // bar; for example, `MasteringEnd` 0 in 4/4 still renders beats 0–4.
            _status.Text = "Rendering the finished file.";
            // The whole song as a 24-bit WAV, brought to the loudness target (−14 LUFS) under the
            // true-peak ceiling and measured.
            var result = await vm.ExecuteAsync("project.exportAudio", new JsonObject
            {
                ["path"] = path, ["start"] = 0, ["end"] = Math.Max(vm.Session.MasteringEnd, vm.Timeline.Signature.BeatsPerBar),
                ["normalize"] = "loudness", ["analyze"] = true,
            });
            // The gain format has three sections: positive values get a "+", negatives get a
            // typographic minus, and zero prints "0". For example, 1.84 shows "+1.8" and -0.46
            // shows "−0.5".
            _status.Text = result is null ? vm.InfoText
                : $"Finished file: {(string?)result["path"]} at {(double?)result["loudness"]?["integrated"]:0.0} LUFS. It came up {(double?)result["loudness"]?["gain"]:+0.0;−0.0;0} dB. More versions: Deliverables…, then File → Render Queue.";
            Show(Tab.Suggestions);
        };
        _deleteTemplate.Click += (_, _) =>
        {
            // Only a user template whose id matches the current template is deleted; when the
            // current template is not a user one, nothing is sent.
            var template = _vm.Session.AutoMixUserTemplates.FirstOrDefault(t => t.Id == _vm.Session.AutoMixTemplateId);
            if (template is null)
            {
                return;
            }

            _vm.Execute("automix.deleteTemplate", new JsonObject { ["template"] = template.Id });
            Rebuild();
        };
        // Sends the opposite of `AutoMixRacksOff`, so each click flips the Auto Mix racks between
        // off and on.
        _compare.Click += (_, _) => _vm.Execute("automix.compare",
            new JsonObject { ["off"] = !_vm.Session.AutoMixRacksOff });
        _remove.Click += (_, _) =>
            _vm.Execute("automix.remove", null);
        _cancel.Click += (_, _) => _vm.Execute("automix.cancel", null);
        _mixSpace.Click += (_, _) =>
        {
            // The mix space window is shown for the owner window, so a window without an owner
            // ignores the click.
            if (Owner is Window owner)
            {
                MixSpaceWindow.ShowFor(owner, vm);
            }
        };
        _returnTo.Click += (_, _) => _vm.Execute("view.masteringToReference", null);
        _compareBefore.Click += (_, _) => _vm.Execute("automix.compareBefore",
            new JsonObject { ["on"] = !_vm.Session.ComparingBeforeAutoMix });
        _showMix.Click += (_, _) => ShowCards(_vm.Session.AutoMix);
        _saveSnapshot.Click += (_, _) =>
        {
            var taken = _vm.Session.MixSnapshots;
            // Picks the first letter from A to Z that is not taken; with "A" and "B" taken it
            // gives "C". The `taken[0]` fallback is reached only when all 26 letters exist, so the
            // list is never empty there.
            var name = Enumerable.Range(0, 26).Select(i => ((char)('A' + i)).ToString())
                .FirstOrDefault(n => !taken.Contains(n)) ?? taken[0];   // A–Z, then reuse A
            _vm.Execute("automix.saveSnapshot", new JsonObject { ["name"] = name });
            ShowSnapshots(name);
            _status.Text = $"Snapshot {name} kept.";
        };
        _recallSnapshot.Click += (_, _) =>
        {
            if (_snapshot.SelectedItem is string name)
            {
                _vm.Execute("automix.recallSnapshot", new JsonObject { ["name"] = name });
                _status.Text = $"Snapshot {name} is back (Undo returns the mix before it).";
            }
        };
        _deleteSnapshot.Click += (_, _) =>
        {
            if (_snapshot.SelectedItem is string name)
            {
                _vm.Execute("automix.deleteSnapshot", new JsonObject { ["name"] = name });
                ShowSnapshots(null);
            }
        };
        _hearSnapshot.Click += (_, _) =>
        {
            // Toggles hearing: while a snapshot is heard, the name is null and an empty object
            // returns to the mix. The same empty object is sent when nothing is selected.
            var name = _vm.Session.HearingMixSnapshot is not null ? null : _snapshot.SelectedItem as string;
            var result = _vm.Execute("automix.hearSnapshot", name is not null ? new JsonObject { ["name"] = name } : new JsonObject());
            // `matchDb` is present only when the Master was moved to match loudness; otherwise the
            // snapshot is heard unmatched.
            _status.Text = name is not null
                ? (result?["matchDb"] is { } db
                    ? $"Hearing snapshot {name}, the Master moved {(double)db:+0.0;−0.0;0} dB to the mix's loudness."
                    : $"Hearing snapshot {name} as it is (analyze to match the loudness).")
                : "The mix again.";
            ShowSnapshots(_snapshot.SelectedItem as string);
        };
        _diffSnapshot.Click += (_, _) =>
        {
            ShowSnapshotDifferences();
        };
        _snapshotSection.Click += (_, _) =>
        {
            if (_snapshot.SelectedItem is not string name)
            {
                return;
            }

            // Asks for one section, starting at the transport's current beat and using the
            // selected snapshot.
            var result = _vm.Execute("automix.snapshotsToSections",
                new JsonObject
                {
                    ["parts"] = new JsonArray(new JsonObject
                    {
                        ["at"] = _vm.Session.GetTransportState().Beat, ["snapshot"] = name,
                    }),
                });
            // Reports the first returned section's beat range with "0.#", so 16 shows "16" and
            // 16.5 shows "16.5"; with no sections, the view model's info text is shown.
            _status.Text = result?["sections"] is JsonArray { Count: > 0 } sections && sections[0] is JsonObject first
                ? $"Snapshot {name} on beats {(double)first["start"]:0.#}–{(double)first["end"]:0.#}."
                : _vm.InfoText;
        };
        _autoFix.Click += (_, _) => ShowAutoFix();
        _build.Click += async (_, _) =>
        {
            // When there is no analysis, the `trackIds` array below is empty rather than missing.
            Begin("Running the pipeline and the gates.");
            // The command's defaults, spelled out: faders and places on every track of the plan.
            End(await vm.ExecuteAsync("automix.apply", new JsonObject
            {
                ["levels"] = true, ["space"] = true,
                ["trackIds"] = new JsonArray([.. (vm.Session.AutoMix?.Plan.Moves ?? []).Select(m => (JsonNode)m.TrackId)]),
            }));
            Show(Tab.Plan);
        };

        _references.SelectionChanged += (_, _) => ShowCards(_vm.Session.AutoMix);
        _templateReference.SelectionChanged += (_, _) => ShowCards(_vm.Session.AutoMix);
        // Show lists All and the kinds by their enum names, which the card filter compares; Show
        // from lists the thresholds of ShowFromValues in order. Show and Order re-show the cards.
        _cardFilter.ItemsSource = new[] { "All" }.Concat(Enum.GetNames<AutoMixFindingKind>()).ToList();
        // Index 0 is "All", the first entry of the filter list.
        _cardFilter.SelectedIndex = 0;
        // A threshold of 0 is labelled "Every severity"; any other value is labelled through
        // `Share`.
        _showFrom.ItemsSource = ShowFromValues.Select(v => v == 0 ? "Every severity" : "Severity from " + Share(v)).ToList();
        _cardFilter.SelectionChanged += (_, _) => ShowCards(_vm.Session.AutoMix);
        _cardSort.SelectionChanged += (_, _) => ShowCards(_vm.Session.AutoMix);
        _preflight.Click += (_, _) => ShowPreflight();
        _referenceLibrary.Click += (_, _) =>
        {
            // Each reference becomes a submenu with Use and Forget. Use is disabled while the
            // reference file is missing, but Forget stays available so a missing entry can be
            // removed.
            var options = _vm.Session.AutoMixReferenceLibrary.Select(r =>
            {
                var use = new MenuItem
                {
                    Header = "Use",
                    Name = "AutoMixUseReference:" + r.Name,
                    IsEnabled = r.Exists,
                };
                use.Click += (_, _) =>
                {
                    _vm.Execute("automix.useReference", new JsonObject { ["path"] = r.Path });
                    _status.Text = "Reference: " + r.Name + ". Analyze again to compare.";
                };
                var forget = new MenuItem
                {
                    Header = "Forget",
                    Name = "AutoMixForgetReference:" + r.Name,
                };
                forget.Click += (_, _) =>
                    _vm.Execute("automix.forgetReference", new JsonObject { ["path"] = r.Path });
                return (object)new MenuItem
                {
                    Header = r.Exists ? r.Name : r.Name + " (missing)",
                    ItemsSource = new[] { use, forget },
                };
            }).ToList();
            // A disabled placeholder keeps the menu from opening empty.
            if (options.Count == 0)
            {
                options.Add(new MenuItem { Header = "No references yet: load one into a Loudness Meter on the Master.", IsEnabled = false });
            }

            new ContextMenu { ItemsSource = options }.Open(_references);
        };
        _colorByRole.Click += (_, _) =>
        {
            var result = _vm.Execute("automix.colorByRole", null);
            // A `changed` count means the colouring ran; without it, the view model's info text
            // explains why.
            _status.Text = result?["changed"] is { } n
                ? $"{(int)n} tracks coloured by role."
                : _vm.InfoText;
        };
        _deliverables.Click += (_, _) =>
        {
            new ContextMenu
            {
                // "All Six Versions" sends an empty object with no `versions`; each other item
                // sends a one-element array holding its deliverable key.
                ItemsSource = new[] { Make("AutoMixDeliverAll", "All Six Versions", null) }
                    .Concat(DawSession.Deliverables.Select(d => Make("AutoMixDeliver:" + d.Key, d.Label,
                        new JsonArray((JsonNode)d.Key))))
                    .ToList(),
            }.Open(_deliverables);
        };
        // Builds one deliverables menu item; `versions` null means no list is sent.
        MenuItem Make(string name, string header, JsonArray? versions)
        {
            var item = new MenuItem { Header = header, Name = name };
            item.Click += (_, _) =>
            {
                var result = _vm.Execute("automix.deliverables",
                    versions is not null ? new JsonObject { ["versions"] = versions } : new JsonObject());
                // Lists the queued job names returned by the command.
                _status.Text = result?["jobs"] is JsonArray jobs
                    ? "Added to the render queue: " + string.Join(", ", jobs.Select(j => (string?)j)) + ". Render them from File → Render Queue."
                    : _vm.InfoText;
            };
            return item;
        }
        _revert.Click += (_, _) =>
        {
            _vm.Execute("automix.revert", null);
            _status.Text = "Back to the mix before Auto Mix (Undo brings Auto Mix's work back).";
        };
        // Points A at the given source and B at the last one, and only when B's list holds at
        // least two sources.
        void CompareSources(int index)
        {
            if (_compareB.ItemsSource is not List<string> sources || sources.Count <= 1)
            {
                return;
            }

            _compareA.SelectedIndex = index;
            _compareB.SelectedIndex = sources.Count - 1;
        }
        _glideSnapshot.Click += (_, _) => ShowGlide();
        _speaker.SelectionChanged += (_, _) =>
        {
            if (_building || _speaker.SelectedIndex < 0)
            {
                return;
            }

            // `SpeakerKeys` runs parallel to the speaker list, and a null key means the plain mix.
            // Choosing the speaker the session already hears sends nothing.
            var speaker = SpeakerKeys[_speaker.SelectedIndex];
            if (_vm.Session.HearingSpeaker == speaker)
            {
                return;
            }

            var result = _vm.Execute("automix.speaker", speaker is not null ? new JsonObject { ["speaker"] = speaker } : new JsonObject());
            if (speaker is null)
            {
                _status.Text = "The mix as it is.";
                return;
            }

            // Shows at most the first four losses, each as "name (dB)".
            var top = result?["losses"] is JsonArray losses
                ? losses.OfType<JsonObject>().Take(4).Select(l => (string)l["name"] + $" ({(double)l["db"]:0} dB)").ToList()
                : [];
            _status.Text = $"On the {_speaker.SelectedItem}: " + (top.Count > 0
                ? "lost most — " + string.Join(", ", top) + "."
                : _vm.Session.AutoMix is null
                    ? "analyze to see what it loses."
                    : "nothing heard drops 6 dB more than the mix.");
        };
        _compareA.SelectionChanged += (_, _) => ShowComparison();
        _compareB.SelectionChanged += (_, _) => ShowComparison();
        _streaming.SelectionChanged += (_, _) =>
        {
            // Index 0, -1 and any unknown index all map to "off". A session value of null also
            // counts as "off", so choosing Off while unset sends nothing.
            var platform = _streaming.SelectedIndex switch { 1 => "spotify", 2 => "apple", 3 => "youtube", _ => "off" };
            if ((_vm.Session.AutoMixStreaming ?? "off") == platform)
            {
                return;
            }

            var result = _vm.Execute("automix.streaming",
                new JsonObject { ["platform"] = platform });
            var gain = result?["gainDb"];
            // The playback gain is reported only for a real platform that returned `gainDb`.
            if (gain is not null && platform != "off")
            {
                _status.Text = $"{_streaming.SelectedItem}: the mix plays {(double)gain:+0.0;−0.0;0} dB.";
            }
        };
        // The device bar (no project profile hides it: the project model has none).
        _devicesBar.IsVisible = true;
        // Flips `AutoMixDevicesOff` by sending its opposite.
        _devices.Click += (_, _) => _vm.Execute("automix.devicesOff",
            new JsonObject { ["off"] = !_vm.Session.AutoMixDevicesOff });
        _refCompare.Click += (_, _) =>
        {
            // Flips reference listening, then re-shows the cards, which read
            // `AutoMixHearingReference`.
            _vm.Execute("automix.listenReference",
                new JsonObject { ["on"] = !_vm.Session.AutoMixHearingReference });
            ShowCards(_vm.Session.AutoMix);
        };
        // Sets the range and visibility once; the timer tick below updates only the value, and
        // only while a fraction exists.
        ShowProgress();
        _timer.Tick += (_, _) =>
        {
            if (vm.Session.AutoMixProgress is { } fraction)
            {
                _progress.Value = fraction;
            }
        };
        _markProblems.Click += async (_, _) =>
        {
            _status.Text = "Asking the Mixer where the problems are.";
            var result = await vm.ExecuteAsync("automix.markProblems", new JsonObject());
            // A positive `markers` count is reported. Otherwise "noproblems" gets its own
            // sentence, any other reason is quoted, and a missing result falls back to the info
            // text.
            _status.Text = (int?)result?["markers"] is > 0 and var m
                ? $"{m} places marked for polishing — the clock stops there on the way past, and Undo takes the marks away."
                : (string?)result?["reason"] switch
                {
                    "noproblems" => "The Mixer found nothing worth marking — nothing changed.",
                    _ => result?["reason"] is { } r ? "Nothing marked: " + (string)r + "." : vm.InfoText,
                };
        };
        _parts.Click += (_, _) => ShowPartsOptions();
        _partsTable.Click += (_, _) => ShowPartsTable();
        _scoreNow.Click += (_, _) => ShowCards(_vm.Session.AutoMix);
        _roleNames.Click += (_, _) => ShowRoleNames();
        _markProblemsMenu.Click += (_, _) =>
        {
            var analysis = _vm.Session.AutoMix;
            // Running is offered only for an analysis that exists and is not stale.
            var run = new MenuItem
            {
                Header = "Mark the Problems",
                Name = "AutoMixMarkProblemsRun",
                IsEnabled = analysis is not null && !analysis.Stale,
            };
            run.Click += RunProblemMarkers;
            // Clearing is offered only while at least one marker carries the problem prefix.
            var clear = new MenuItem
            {
                Header = "Take the Markers Away",
                Name = "AutoMixMarkProblemsClear",
                IsEnabled = _vm.Session.Project.Markers.Any(IsProblemMarker),
            };
            clear.Click += ClearProblemMarkers;
            new ContextMenu { ItemsSource = new[] { run, clear } }.Open(_markProblems);
        };

        // The idle timer re-analyses a project that changed and then stayed still (ListenIfIdle);
        // the live timer keeps the "here" loudness line current while the song plays.
        _idle.Tick += (_, _) => ListenIfIdle();
        // The handlers are attached before the timers start and before the session subscription,
        // so no tick or change is missed.
        _idle.Start();
        _liveTimer.Tick += LiveTick;
        _liveTimer.Start();
        _vm.Session.Changed += OnSessionChanged;
        BuildStemCompare();

        // `Rebuild` comes last, after every handler and list source is in place.
        Rebuild();
    }

    /// <summary>The progress bar reads the session's run fraction (0…1) and shows while a run goes.</summary>
    private void ShowProgress()
    {
        // The bar spans 0 to 1; a null fraction shows as 0.
        _progress.Minimum = 0;
        _progress.Maximum = 1;
        _progress.Value = _vm.Session.AutoMixProgress ?? 0;
        _progress.IsVisible = _vm.Session.IsAutoMixRunning;
    }

    /// <summary>The markers Mark the Problems writes are named "Auto Mix: " and the card's title.</summary>
    private static bool IsProblemMarker(AlsaFen.Core.Model.ArrangementMarker marker) =>
        marker.Name.StartsWith("Auto Mix: ", System.StringComparison.Ordinal);

    /// <summary>
    /// Runs the same command as the button, but synchronously and without the "noproblems" and
    /// reason messages.
    /// </summary>
    private void RunProblemMarkers(object? sender, RoutedEventArgs e)
    {
        var result = _vm.Execute("automix.markProblems", new JsonObject());
        // A non-null result without a positive count means the command ran and marked nothing.
        _status.Text = (int?)result?["markers"] is > 0 and var n
            ? $"{n} places marked for polishing (Undo takes the marks away)."
            : result is null ? _vm.InfoText : "Nothing to mark.";
    }

    private void ClearProblemMarkers(object? sender, RoutedEventArgs e)
    {
        // The `clear` flag removes the markers; the command reports the removed count as a
        // negative number, so -3 reads "3 problem markers taken away".
        var result = _vm.Execute("automix.markProblems", new JsonObject { ["clear"] = true });
        _status.Text = (int?)result?["markers"] is < 0 and var n
            ? $"{-n} problem markers taken away."
            : result is null ? _vm.InfoText : "No problem markers to take away.";
    }
}
