/*
 * Builds the per-track and whole-mix parts of the Auto Mix report, and runs the check that
 * re-analyses an idle project. Each track row is built from the analysis, its plan move and the
 * project's track. Each control sends a named "automix.*" command through the view model and then
 * calls Rebuild, so the report is redrawn from the new session state. The shared _building flag
 * lets handlers ignore the check and selection events raised while rows are being built. Begin and
 * End bracket a long run: Begin disables the action buttons and starts the progress timer, and End
 * stops it, rebuilds and reports the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    /// <summary>
    /// Shows the track's partial locks as a flags value and opens a flyout of three boxes to change
    /// them. The label reads "Parts…" when nothing is locked and otherwise shows the flags' text.
    /// </summary>
    private Control LockPartsButton(ulong trackId)
    {
        var parts = _vm.Session.AutoMixLockedParts(trackId);
        var lockParts = new Button
        {
            Name = $"AutoMixLockParts{trackId}",
            Content = parts == 0 ? "Parts…" : $"Locked: {parts}",
        };
        lockParts.Classes.Add("tb");
        lockParts.Height = 22;
        ToolTip.SetTip(lockParts, "Lock only a part of this track from Auto Mix: its fader, its devices or its place; it may still change the rest.");
        lockParts.Click += (_, __) =>
        {
            Flyout? surface = null;
            var stack = new StackPanel { Spacing = 4, Margin = new Thickness(6) };
            CheckBox Part(string text, DawSession.MixLockPart part)
            {
                // IsChecked is set in the initializer, before the handler is attached, so opening
                // the flyout sends no command.
                var box = new CheckBox { Content = text, IsChecked = parts.HasFlag(part) };
                box.IsCheckedChanged += (_, __) =>
                {
                    // The command takes the whole set of locked parts, so this box's part is
                    // added to or taken from the parts locked now.
                    var now = box.IsChecked == true ? parts | part : parts & ~part;
                    // The set is sent as lowercase names in a fixed order. For example, with Fader
                    // locked, ticking "Place in the room" gives Fader|Place and sends ["fader",
                    // "place"], while unticking Fader sends an empty array.
                    var names = new[] { DawSession.MixLockPart.Fader, DawSession.MixLockPart.Devices, DawSession.MixLockPart.Place }
                        .Where(p => now.HasFlag(p)).Select(p => (JsonNode)p.ToString().ToLowerInvariant()).ToArray();
                    // Execute returns null when the command fails, and then the view model's info
                    // text is shown instead of the success message.
                    _status.Text = _vm.Execute("automix.lockParts", new JsonObject
                    {
                        ["trackId"] = trackId, ["parts"] = new JsonArray(names),
                    }) is null ? _vm.InfoText : "Changed what Auto Mix may change on this track.";
                    // The flyout closes and the report is rebuilt after each change because
                    // `parts` was read when the button was made; the rebuilt button reads the new
                    // set, so a second change never starts from the old one. `surface` is assigned
                    // after the boxes are made, but this handler runs only once it holds the
                    // flyout.
                    surface?.Hide();
                    Rebuild();
                };
                return box;
            }
            stack.Children.Add(Part("Fader level", DawSession.MixLockPart.Fader));
            stack.Children.Add(Part("Plugins", DawSession.MixLockPart.Devices));
            stack.Children.Add(Part("Place in the room", DawSession.MixLockPart.Place));
            // Both inserts go to index 0, so the heading added last ends up above the explanation,
            // which sits above the three boxes.
            stack.Children.Insert(0, new TextBlock
            {
                Text = "Lock only what the suggestion is about: its level, its devices or its place. "
                    + "Auto Mix may still change the rest. Locking the whole track is the Lock box per track in the report.",
                TextWrapping = TextWrapping.Wrap, MaxWidth = 320, FontSize = 10,
            });
            stack.Children.Insert(0, new TextBlock { Text = "Lock parts", FontWeight = FontWeight.SemiBold, FontSize = 11 });
            surface = new Flyout { Placement = PlacementMode.Bottom, Content = stack };
            surface.ShowAt(lockParts);
        };
        return lockParts;
    }

    /// <summary>
    /// The track name is what the report opens the track's story with (DAW-997): role and why, loudness,
    /// bands, width, place, what each suggested move would change and what is already applied.
    /// </summary>
    private Control StoryLink(AutoMixStem stem)
    {
        var link = new Button
        {
            Name = $"AutoMixStory{stem.TrackId}",
            Content = stem.Name,
        };
        link.Classes.Add("tb");
        link.Height = 22;
        link.Padding = new Thickness(4, 0);
        link.HorizontalAlignment = HorizontalAlignment.Left;
        link.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(link, "What Auto Mix knows of this track: role and why, loudness, bands, width, place, its suggestions and accepted fixes.");
        // The story opens anchored to this button.
        link.Click += (_, __) => ShowTrackStory(stem.TrackId, link);
        return link;
    }

    /// <summary>
    /// Builds one report row of nine cells for a track: the include, lock and parts controls; the
    /// story link; the role and plane pickers; the reason for the role; level; fader; wanted place;
    /// and the device rack with Keep Chain. Guesses is read by index, so the analysis is expected
    /// to hold a guess for every stem it lists.
    /// </summary>
    private Control TrackRow(AutoMixAnalysis analysis, AutoMixPlan plan, AutoMixStem stem)
    {
        var move = plan.Move(stem.TrackId);
        var guess = analysis.Listening.Guesses[stem.TrackId];
        var chosen = analysis.RolesByUser.Contains(stem.TrackId);

        var include = new CheckBox
        {
            Name = $"AutoMixInclude{stem.TrackId}",
            IsChecked = !_excluded.Contains(stem.TrackId),
            VerticalAlignment = VerticalAlignment.Center,
        };
        include.IsCheckedChanged += (_, __) =>
        {
            // Skipped while the report is being built, so setting IsChecked there does not change
            // the excluded set.
            if (_building) return;
            if (include.IsChecked == true) _excluded.Remove(stem.TrackId);
            else _excluded.Add(stem.TrackId);
        };
        ToolTip.SetTip(include, "Include this track when applying.");

        // The role is selected by its numeric value, and a picked index is mapped back through
        // AutoMixRoles.All. The two line up only while All lists the roles in enum order.
        var role = new ComboBox
        {
            Name = $"AutoMixRole{stem.TrackId}",
            Height = 22, MinHeight = 22, FontSize = 10,
            ItemsSource = AutoMixRoles.All.Select(AutoMixRoles.Name).ToList(),
            SelectedIndex = (int)analysis.Roles[stem.TrackId],
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        role.SelectionChanged += (_, __) =>
        {
            if (_building || role.SelectedIndex < 0) return;
            SetRole(stem.TrackId, AutoMixRoles.All[role.SelectedIndex]);
        };

        // A track with its own MixPlane shows that plane; a track without one shows the first
        // entry, "Auto", which names the plane the plan chose. For example, a set plane with value
        // 2 selects index 3, since index 0 is the Auto entry.
        var placedHere = _vm.Session.Project.FindTrack(stem.TrackId)?.MixPlane is not null;
        var plane = new ComboBox
        {
            Name = $"AutoMixPlane{stem.TrackId}",
            Height = 22, MinHeight = 22, FontSize = 10,
            ItemsSource = new[] { $"Auto: {move.Plane}" }
                .Concat(AutoMixPlanes.All.Select(p => p.ToString())).ToList(),
            SelectedIndex = placedHere ? (int)move.Plane + 1 : 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        ToolTip.SetTip(plane, move.PlaneBecause);
        plane.SelectionChanged += (_, __) =>
        {
            if (_building || plane.SelectedIndex < 0) return;
            // Choosing Auto sends null, which SetPlane turns into "auto" so the plan picks the
            // plane again.
            SetPlane(stem.TrackId,
                plane.SelectedIndex == 0 ? (AutoMixPlane?)null : AutoMixPlanes.All[plane.SelectedIndex - 1]);
        };

        // A role the user chose shows the detected role and the sound features beside it. A
        // detected role shows its confidence instead, so 0.87 reads "87 % sure", followed by the
        // reasons joined by semicolons.
        var basis = chosen ? $"Your choice (detected: {AutoMixRoles.Name(guess.Role)}). " + AutoMixRoleDetector.Sound(stem.Features)
            : $"{guess.Confidence * 100:0} % sure: {string.Join("; ", guess.Reasons)}";
        var because = Dim(basis);
        ToolTip.SetTip(because, basis + "\n" + move.PlaneBecause + "\n" + move.LevelBecause + "\n" + move.PlaceBecause);

        var place = move.Place;
        // A plan move without a place leaves the track where it is.
        var wants = place is null ? "unchanged" : N(place.Azimuth, "0") + "°  " + N(place.Distance, "0.0") + " m";

        // Chains from the last applied result are preferred over the analysis, so after applying,
        // the rack shows what was put on the track. Names are shortened for the narrow cell: "Auto
        // Mix Compressor" becomes "Comp".
        var chain = (_vm.Session.AutoMixLastResult?.Chains ?? analysis.Chains).FirstOrDefault(c => c.TrackId == stem.TrackId);
        var rack = Value(chain is null || chain.Devices.Count == 0 ? "none"
            : string.Join(", ", chain.Devices.Select(d => d.Name.Replace("Auto Mix ", "").Replace("Compressor", "Comp"))));
        rack.Name = $"AutoMixRack{stem.TrackId}";
        if (chain?.Why is { Count: > 0 })
            ToolTip.SetTip(rack, string.Join("\n", chain.Why));

        // The whole-track lock is read from the project track, so it is kept with the project; a
        // track that is not found reads as unlocked.
        var coordinatingLock = _vm.Session.Project.FindTrack(stem.TrackId)?.MixLocked == true;
        var lockBox = new CheckBox
        {
            Name = $"AutoMixLock{stem.TrackId}",
            IsChecked = coordinatingLock,
            Content = "Lock",
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(lockBox, "Leave this track alone: no suggestion about it, no move in the plan, no rack from Apply All. Kept with the project.");
        lockBox.IsCheckedChanged += (_, __) =>
        {
            if (_building) return;
            _status.Text = _vm.Execute("automix.lockTrack", new JsonObject
            {
                ["trackId"] = stem.TrackId, ["locked"] = lockBox.IsChecked == true,
            }) is null ? _vm.InfoText : $"{(lockBox.IsChecked == true ? "Locked" : "Unlocked")} '{stem.Name}' for Auto Mix.";
            Rebuild();
        };

        // Enabled only when the track has at least one device whose type is not "mixspace", since
        // otherwise there is nothing to keep as a chain.
        var keepChain = new Button
        {
            Name = $"AutoMixKeepChain{stem.TrackId}", Content = "Keep Chain",
            Height = 20, Padding = new Thickness(4, 0),
            IsEnabled = _vm.Session.Project.FindTrack(stem.TrackId)?.Devices
                .Any(d => d.Type != "mixspace") == true,
        };
        keepChain.Classes.Add("tb");
        ToolTip.SetTip(keepChain, "Keep this track's devices as your own chain for "
            + AutoMixRoles.Id(analysis.Roles[stem.TrackId]) + ": Apply All puts it on the tracks of that role in every project.");
        keepChain.Click += (_, __) =>
        {
            var kept = _vm.Execute("automix.saveRoleChain", new JsonObject { ["trackId"] = stem.TrackId });
            // On success the command's "devices" count is reported. A null result, or a result
            // without that count, falls back to the view model's info text.
            _status.Text = kept?["devices"] is { } count
                ? $"Kept {(int)count} devices as your {AutoMixRoles.Id(analysis.Roles[stem.TrackId])} chain." : _vm.InfoText;
        };

        // The fader cell shows "automated" when the move has no fader target.
        return Row(new Control?[] { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { include, lockBox, LockPartsButton(stem.TrackId) } },
            StoryLink(stem), role, plane, because, Value(N(move.LevelNow, "0.0") + " → " + N(move.LevelTarget, "0.0")),
            Value(move.Fader is { } d ? N(move.FaderNow, "0.0") + " → " + N(d, "0.0") : "automated"),
            Value(wants), new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { rack, keepChain } } });
    }

    /// <summary>
    /// Fills the whole-mix grid. Before is the applied result's measurement or, without a result,
    /// the analysis' listening measurement. The After column stays empty until a result exists.
    /// </summary>
    private void ShowMix(AutoMixAnalysis analysis, AutoMixResult? result)
    {
        _mixReport.Children.Clear();
        _mixReport.RowDefinitions.Clear();
        if (analysis is null) return;

        var now = result?.Before ?? analysis.Listening.Mix;
        // The "≈ " mark appears only before any result, and only when the listening pass estimated
        // the mix; the range row is never marked.
        var estimated = result is null && analysis.Listening.MixEstimated ? "≈ " : "";
        var rows = new[]
        {
            ("", "Before", "Target", "After"),
            ("Loudness, LUFS", estimated + N(now.Lufs), N(analysis.Plan.MixLufs), result is null ? "" : N(result.After.Lufs)),
            ("True peak, dBTP", estimated + N(now.TruePeakDb), "", result is null ? "" : N(result.After.TruePeakDb)),
            ("Headroom, dB", estimated + N(now.HeadroomDb), N(analysis.Plan.HeadroomDb) + " min", result is null ? "" : N(result.After.HeadroomDb)),
            ("Range, LU", N(now.LoudnessRange), "", result is null ? "" : N(result.After.LoudnessRange)),
        };
        for (var i = 0; i < rows.Length; i++)
        {
            _mixReport.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Cell(_mixReport, i, 0, Dim(rows[i].Item1));
            // Row 0 is the header and is drawn dim; the other rows draw values.
            Cell(_mixReport, i, 1, i == 0 ? Dim(rows[i].Item2) : Value(rows[i].Item2));
            Cell(_mixReport, i, 2, i == 0 ? Dim(rows[i].Item3) : Value(rows[i].Item3));
            Cell(_mixReport, i, 3, i == 0 ? Dim(rows[i].Item4) : Value(rows[i].Item4));
        }
    }

    /// <summary>
    /// Fills the per-role grid with one row per role in the Before levels. A role's After cell is
    /// filled only when the result holds a level for that role.
    /// </summary>
    private void ShowRoles(AutoMixAnalysis analysis, AutoMixResult? result)
    {
        _roleReport.Children.Clear();
        _roleReport.RowDefinitions.Clear();
        if (analysis is null) return;
        var before = result?.RolesBefore ?? analysis.RoleLevels;

        // Row 0 holds only the column headers, leaving column 0 blank above the role names.
        _roleReport.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Cell(_roleReport, 0, 1, Dim("Before"));
        Cell(_roleReport, 0, 2, Dim("Target"));
        Cell(_roleReport, 0, 3, Dim("After"));
        var row = 1;
        foreach (var level in before)
        {
            _roleReport.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Cell(_roleReport, row, 0, Dim(AutoMixRoles.Name(level.Role)));
            Cell(_roleReport, row, 1, Value(N(level.Level)));
            Cell(_roleReport, row, 2, Value(N(level.Target)));
            var afterLevel = result?.RolesAfter.FirstOrDefault(a => a.Role == level.Role);
            if (afterLevel is not null) Cell(_roleReport, row, 3, Value(N(afterLevel.Level)));
            row++;
        }
    }

    /// <summary>
    /// Lists track pairs that fight in a band. Without a result, the After side is the analysis'
    /// prediction for the plan and reads "with the plan"; with a result, it is the measured outcome
    /// and reads "after".
    /// </summary>
    private void ShowConflicts(AutoMixAnalysis analysis, AutoMixResult? result)
    {
        _conflicts.Children.Clear();
        if (analysis is null) return;
        var before = result?.ConflictsBefore ?? analysis.Conflicts;
        var after = result?.ConflictsAfter ?? analysis.ConflictsAfterPlan;
        var note = result is null ? "with the plan" : "after";
        if (before.Count == 0 && after.Count == 0)
        {
            _conflicts.Children.Add(Dim("No two tracks fight."));
            return;
        }
        foreach (var conflict in before)
        {
            // Pairs match only when A and B are equal in the same order. A match reports its new
            // score and band; otherwise the conflict is reported as gone.
            var later = after.FirstOrDefault(l => l.A == conflict.A && l.B == conflict.B);
            var line = Value($"{conflict.NameA} and {conflict.NameB}: {conflict.BandName} ({conflict.BandRange}), " +
                             $"{conflict.Score * 100:0} %, together {conflict.TimeShare * 100:0} % of the time; "
                             + $"{note} {(later is null ? "gone" : $"{later.Score * 100:0} % in {later.BandName}")}");
            line.TextWrapping = TextWrapping.Wrap;
            _conflicts.Children.Add(line);
        }
        // Conflicts found only on the After side are listed after those that were there before.
        foreach (var later in after.Where(l => !before.Any(n => n.A == l.A && n.B == l.B)))
        {
            var line = Value($"{later.NameA} and {later.NameB}: {later.BandName} ({later.BandRange}), {note} {later.Score * 100:0} %");
            line.TextWrapping = TextWrapping.Wrap;
            _conflicts.Children.Add(line);
        }
    }

    /// <summary>
    /// The command's result is not checked here; Rebuild redraws the report from whatever the
    /// session now holds.
    /// </summary>
    public void SetRole(ulong trackId, AutoMixRole role)
    {
        _vm.Execute("automix.setRole", new JsonObject
        {
            ["trackId"] = trackId, ["role"] = AutoMixRoles.Id(role),
        });
        Rebuild();
    }

    public void SetPlane(ulong trackId, AutoMixPlane? plane)
    {
        _vm.Execute("automix.setPlane", new JsonObject
        {
            ["trackId"] = trackId, ["plane"] = plane is { } p ? AutoMixPlanes.Id(p) : "auto",
        });
        Rebuild();
    }

    /// <summary>
    /// Marks the start of a long run: the progress bar restarts at zero and the timer drives it.
    /// The five action buttons are disabled so no second run starts from them, and Cancel is shown
    /// meanwhile.
    /// </summary>
    private void Begin(string text)
    {
        _progress.Value = 0;
        _progress.IsVisible = true;
        _timer.Start();
        _status.Text = text;
        _analyze.IsEnabled = _apply.IsEnabled = _applyAll.IsEnabled
            = _compare.IsEnabled = _remove.IsEnabled = false;
        _cancel.IsVisible = true;
    }

    /// <summary>
    /// A null result means the run failed, and the view model's info text says why. A cancelled run
    /// that left the Auto Mix state stale had already applied its change; otherwise nothing
    /// changed.
    /// </summary>
    private void End(JsonNode? result)
    {
        _timer.Stop();
        _progress.IsVisible = false;
        Rebuild();
        if (result is null) _status.Text = _vm.InfoText;
        else if (result["cancelled"] is not null)
            _status.Text = _vm.Session.AutoMix is { Stale: true }
                ? "Cancelled during the check: the change is applied (one Undo step), the render after it did not finish."
                : "Cancelled: nothing has changed.";
        else _status.Text = "Finished.";
    }

    /// <summary>
    /// One timer that follows the project (DAW-992): while the project is idle (not playing, nothing
    /// running, no comparison or preview in progress) and Keep Listening is on, a project that has
    /// changed and stayed still for three seconds is analysed again. A different project object
    /// resets the observation and waits out the pause.
    /// </summary>
    internal async Task<bool> ListenIfIdleAsync()
    {
        // Returns true only when it started an analysis; every skip returns false.
        var session = _vm.Session;
        if (session.IsDisposed) return false;
        // A project object not seen before only records the time, so the three-second wait counts
        // from the switch.
        if (!ReferenceEquals(_seen, session.Project))
        {
            _seen = session.Project;
            _changed = Clock();
            return false;
        }
        // Stale marks that the project changed since the last analysis; without it there is
        // nothing to listen for.
        if (_keepListening.IsChecked != true
            || session.IsAutoMixRunning || session.IsMasteringRunning
            || session.AutoMix is not { Stale: true } || session.ComparingBeforeAutoMix
            || session.AutoMixPreviewing is not null || session.GetTransportState().Playing
            || (Clock() - _changed).TotalSeconds < 3)
            return false;
        // The time is reset before the analysis starts, so the next re-analysis waits at least
        // three seconds from the start of this one.
        _changed = Clock();
        await AnalyzeAsync(true);
        return true;
    }
}
