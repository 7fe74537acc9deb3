/*
 * Builds the mix-space window's sound list and keyframe table, redraws the whole window, and
 * writes its place and masking lines. ShowSoundList and ShowKeyTable each build a signature string
 * of what they would display. They rebuild their controls only when that signature differs from
 * the last one or when forced. Row handlers change session or view state and then call Refresh or
 * ShowKeyTable(true), so each edit runs a redraw. Refresh calls every part in turn and ends with
 * UpdateStatus.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Views;

public sealed partial class MixSpaceWindow : Window
{
    /// <summary>The sound list: every track, with its select, show / hide switch and status.</summary>
    internal void ShowSoundList(bool force = false)
    {
        if (!_soundPanel.IsVisible) return;            // the tab is not open: nothing to draw
        var session = _vm.Session;
        var find = _soundSearch.Text?.Trim() ?? "";
        // An empty search lists every track; otherwise the name must contain the text, ignoring
        // case.
        var listed = session.MixSpaceTracks.Where(t =>
            find.Length == 0 || t.Name.Contains(find, StringComparison.OrdinalIgnoreCase)).ToList();
        // One entry per listed track holds everything a row shows. The search text goes after the
        // "|" so that changing only the filter, even with the same tracks matching, still counts
        // as a change.
        var shown = string.Join(";", listed.Select(t =>
            $"{t.Id}/{t.Name}/{session.SelectedTrackId == t.Id}/{View.HiddenIds.Contains(t.Id)}/" +
            $"{session.MixSpaceRole(t.Id)}/{t.SpacePinned}/{t.MixLocked}/" +
            $"{session.MixSpaceDevice(t.Id) == null}/{MixSpaceLayout.PlaneOf(session.MixSpacePlacementOf(t.Id).Distance)}")) +
            "|" + find;
        if (!force && shown == _soundsShown) return;   // nothing visible changed: leave the controls alone
        _soundsShown = shown;

        if (_soundPanel.Children.Count == 0)           // first fill: the fixed controls above the list
        {
            // This branch runs only while the panel is empty, so the handler is attached once;
            // forcing makes every keystroke redraw the rows.
            _soundSearch.TextChanged += (_, _) => ShowSoundList(true);
            _soundPanel.Children.Add(_soundSearch);
            _soundPanel.Children.Add(_soundRows);
        }
        // Rows are never patched in place: each redraw throws them all away and builds them again
        // from the session.
        _soundRows.Children.Clear();
        foreach (var track in listed)
        {
            var id = track.Id;                         // frozen per row, the rule for a refreshed window
            var visible = new CheckBox
            {
                IsChecked = !View.HiddenIds.Contains(id), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Name = $"MixSpaceSoundShow:{id}",
            };
            Hint.SetText(visible, "Untick to fade this track out of the scene (it still plays).");
            // Hiding only edits View.HiddenIds; the following Refresh redraws the list, and the
            // new hidden state is part of the signature.
            visible.IsCheckedChanged += (_, _) =>
            {
                if (visible.IsChecked == true) View.HiddenIds.Remove(id);
                else View.HiddenIds.Add(id);
                Refresh();
            };
            // A plane name is given only to a track that has a mix-space device; any other track
            // reads "not placed".
            var plane = session.MixSpaceDevice(id) != null
                ? MixSpaceLayout.PlaneNames[MixSpaceLayout.PlaneOf(session.MixSpacePlacementOf(id).Distance)]
                : "not placed";
            var status = string.Join(", ", new[]      // a short line: the role, the flags, and where it sits
                { session.MixSpaceRole(id) is { } role ? AutoMixRoles.Name(role) : null, plane,
                  track.SpacePinned ? "pinned" : null, track.MixLocked ? "locked" : null }.OfType<string>());
            var select = new Button
            {
                Height = 34, Name = $"MixSpaceSound:{id}", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Content = new StackPanel { Spacing = 0, Children =
                    { new TextBlock { Text = track.Name, FontSize = 10,
                          FontWeight = session.SelectedTrackId == id
                              ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal },
                      new TextBlock { Text = status, FontSize = 9 } } },
            };
            select.Classes.Add("liveTab");
            // Refresh afterwards redraws the list, so the semibold name moves to the new
            // selection.
            select.Click += (_, _) => { session.SelectTrack(id); Refresh(); };
            // One row per sound: show / hide on the left, select as the wide button beside it.
            _soundRows.Children.Add(new DockPanel { Children = { DockLeft(visible), select } });
        }
    }

    /// <summary>
    /// Sets the attached dock and returns the same control so it can sit inside a collection
    /// initializer; the select button, added last, takes the rest of the row.
    /// </summary>
    private static Control DockLeft(Control control)
    {
        DockPanel.SetDock(control, Dock.Left);
        return control;
    }

    /// <summary>The selected track's keyframes: every row a list entry, every cell a box.</summary>
    internal void ShowKeyTable(bool force = false)
    {
        if (!_keyTable.IsVisible) return;
        // There is no track when nothing is selected, the id is not found or the track is a return
        // track.
        var track = _vm.Session.SelectedTrackId is { } id &&
            _vm.Session.Project.FindTrack(id) is { IsReturn: false } t ? (ulong?)t.Id : null;
        // An unplaced track has no device, so it shows an empty key list rather than its
        // keyframes.
        var keys = track is { } sel && _vm.Session.MixSpaceDevice(sel) != null
            ? (IReadOnlyList<MixSpaceKeyframe>)_vm.Session.MixSpaceKeyframes(sel)
            : [];
        var shown = string.Join(";", keys.Select(k => $"{k.Beat}/{k.Azimuth}/{k.Distance}/{k.Height}/{k.Width}/{k.Ease}"));
        // Keep an open edit alive: only rebuild when the data or the track really changed.
        if (!force && _keyTableShown is { } old && old.Item1 == (track ?? 0) && old.Item2 == shown) return;
        // While any cell has focus, unforced redraws are skipped so the value being typed is not
        // wiped.
        if (!force && _keyTable.GetVisualDescendants().OfType<TextBox>().Any(b => b.IsFocused)) return;
        _keyTableShown = (track ?? 0, shown);
        _keyTable.Children.Clear();
        if (track is not { } selected)
        {
            _keyTable.Children.Add(new TextBlock { Text = "Select a track to see its keyframes.", FontSize = 10 });
            return;
        }
        var add = new Button
        {
            Content = "Add at Playhead", Height = 22, Name = "MixSpaceKeyAdd",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        };
        add.Classes.Add("liveTab");
        add.Click += (_, _) =>
        {
            AddKeyframe(selected);
        };
        // Picks are kept by beat, so a beat that no longer has a key is dropped and a later key at
        // that beat starts unticked.
        _keyPicked.RemoveWhere(beat => !keys.Any(k => k.Beat == beat));            // a removed key is forgotten
        var picked = keys.Where(k => _keyPicked.Contains(k.Beat)).ToList();
        // The bar buttons move by BeatsPerBar beats, for example ±4 in a 4-beat bar.
        var bar = _vm.Session.Project.TimeSignature.BeatsPerBar;
        _keyTable.Children.Add(new WrapPanel { ItemSpacing = 4, LineSpacing = 4, Children = { add,
            KeyButton("MixSpaceKeyCopy", "Copy", picked.Count > 0, () => CopyKeyframes(picked)),
            KeyButton("MixSpaceKeyPaste", "Paste at Playhead", _copiedKeys.Count > 0, () => PasteKeyframes(selected)),
            KeyButton("MixSpaceKeyEarlierBar", "−1 bar", picked.Count > 0, () => ShiftPickedKeyframes(selected, picked, -bar)),
            KeyButton("MixSpaceKeyEarlier", "−1 beat", picked.Count > 0, () => ShiftPickedKeyframes(selected, picked, -1)),
            KeyButton("MixSpaceKeyLater", "+1 beat", picked.Count > 0, () => ShiftPickedKeyframes(selected, picked, 1)),
            KeyButton("MixSpaceKeyLaterBar", "+1 bar", picked.Count > 0, () => ShiftPickedKeyframes(selected, picked, bar)),
        } });
        // The button bar is already added at this point, so Add and Paste stay available for a
        // track with no keys.
        if (keys.Count == 0)
        {
            _keyTable.Children.Add(new TextBlock
                { Text = "No movement: the place stays.", FontSize = 10 });
            return;
        }

        // The columns are the pick box (24), five value cells (54 each) and an Auto column, index
        // 6, for Delete.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,54,54,54,54,54,Auto"),
        };
        // The first header is blank because it sits above the pick checkboxes.
        var columns = new[] { "", "Beat", "Az °", "Dist m", "Height", "Width" };
        for (var i = 0; i < columns.Length; i++)
        {
            var label = new TextBlock { Text = columns[i], FontSize = 10 };
            Grid.SetColumn(label, i);
            header.Children.Add(label);
        }
        _keyTable.Children.Add(header);
        foreach (var key in keys)
        {
            var keyBeat = key.Beat;                    // frozen per row, the rule for a refreshed window
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("24,54,54,54,54,54,Auto") };
            var pick = new CheckBox
            {
                Name = $"MixSpaceKeyPick:{keyBeat.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}",
                IsChecked = _keyPicked.Contains(keyBeat), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            pick.IsCheckedChanged += (_, _) =>
            {
                if (pick.IsChecked == true) _keyPicked.Add(keyBeat);
                else _keyPicked.Remove(keyBeat);
                ShowKeyTable(true);                    // the bulk buttons follow the ticks
            };
            grid.Children.Add(pick);
            // The beat is edited as "newBeat": the row is still found by keyBeat, and the typed
            // value gives the new beat. Null values show as an empty box.
            double?[] values = [key.Beat, key.Azimuth, key.Distance, key.Height, key.Width];
            string[] fields = ["newBeat", "azimuth", "distance", "height", "width"];
            for (var i = 0; i < values.Length; i++)
            {
                var field = fields[i];
                var box = new TextBox
                {
                    Text = values[i]?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    Height = 22, MinHeight = 22, FontSize = 10, Padding = new Thickness(3, 1),
                    Margin = new Thickness(0, 0, 3, 0),
                    Name = $"MixSpaceKey:" +
                           $"{keyBeat.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}:{field}",
                };
                // Enter commits using the frozen keyBeat to find the key and the field name to
                // pick which value changes.
                box.KeyDown += (_, e) => CommitKeyCellOnEnter(e, selected, box, keyBeat, field);
                box.LostFocus += (_, _) =>          // leaving the field without Enter: put the real value back
                ShowKeyTable(true);
                Grid.SetColumn(box, i + 1);
                grid.Children.Add(box);
            }
            var delete = new Button { Content = "Delete", Height = 22, Name = $"MixSpaceKeyDelete:{keyBeat.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}" };
            delete.Classes.Add("liveTab");
            delete.Click += (_, _) =>
            {
                DeleteKeyframe(selected, keyBeat);
            };
            Grid.SetColumn(delete, 6);
            grid.Children.Add(delete);
            _keyTable.Children.Add(grid);
        }
    }

    /// <summary>
    /// View.Refresh runs first so the view's state, such as overlaps, is current before the
    /// numbers, table, list and status read it.
    /// </summary>
    public void Refresh()
    {
        View.Refresh();
        ShowNumbers();
        ShowKeyTable();
        ShowSoundList();
        ShowPlanes();
        // The motion graph is repainted only while it is shown.
        if (_motionGraph is { IsVisible: true } graph) graph.InvalidateVisual();
        Timeline.Refresh();
        SideView.InvalidateVisual();
        // While a saved scene is being heard, the A/B button names it and takes the "on" class.
        _hearScene.Content = _vm.Session.HearingMixSpaceScene is { } mixspace
            ? $"Back from {mixspace}" : "A/B";
        _hearScene.Classes.Set("on", _vm.Session.HearingMixSpaceScene != null);
        var names = _vm.Session.MixSpaceScenes.Select(x => x.Name).ToList();
        // The scene list is reassigned only when the names differ. The old choice is kept if it
        // still exists; otherwise the last scene is chosen.
        if (_scenes.ItemsSource is not List<string> shown || !shown.SequenceEqual(names))
        {
            var kept = _scenes.SelectedItem as string;
            _scenes.ItemsSource = names;
            _scenes.SelectedItem = kept is not null && names.Contains(kept) ? kept : names.LastOrDefault();
        }
        var parked = _vm.Session.MixSpaceSelections.Keys.ToList();
        if (_selections.ItemsSource is not List<string> got || !got.SequenceEqual(parked))
        {
            var kept = _selections.SelectedItem as string;
            _selections.ItemsSource = parked;
            // Unlike scenes, a vanished selection leaves nothing chosen.
            _selections.SelectedItem = kept is not null && parked.Contains(kept) ? kept : null;
        }
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        var session = _vm.Session;
        // Place All stays enabled while at least one track has no device.
        var unplaced = session.MixSpaceTracks.Count(t => session.MixSpaceDevice(t.Id) == null);
        _placeAll.IsEnabled = unplaced > 0;
        _place.Text = session.SelectedTrackId is { } selected
            && session.Project.FindTrack(selected) is { IsReturn: false } name
            ? MixSpaceView.PlaceText(name.Name, session.MixSpacePlacementOf(selected), session.MixSpaceDevice(selected) != null)
            : unplaced > 0
                ? $"{unplaced} track{(unplaced == 1 ? "" : "s")} not placed yet: drag a sound or Place All Tracks."
                : "Select a sound to see its place.";
        if (_note != null)
            _place.Text = _note + "   " + _place.Text;   // a transient line: gone at the next refresh
        var masking = View.Overlaps;
        // "Now: " is added only when there are overlaps and playback is running. IsDisposed is
        // tested first, so a disposed session is never asked for its transport state.
        var now = session.IsDisposed || masking.Count <= 0 || !session.GetTransportState().Playing
            ? "" : "Now: ";
        // The masking line is empty when masking is off. Otherwise it lists at most three
        // overlaps, so five overlaps show three and then "+2 more".
        _masking.Text = !View.ShowMasking ? ""
            : masking.Count == 0 ? "No masking: no two tracks share a place and a band."
            : now + string.Join("   ",
                masking.Take(3).Select(o => $"{o.NameA} ↔ {o.NameB}: {MixSpaceLayout.BandNames[o.Band]} ({MixSpaceLayout.BandRanges[o.Band]})"))
                + (masking.Count > 3 ? $"   +{masking.Count - 3} more" : "");
    }
}
