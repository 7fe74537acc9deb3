/*
 * Turns the mix space window's buttons, menus and key-table cells into named commands on the view
 * model, each with JSON arguments built from track ids, the current group or keyframe beats. Most
 * handlers call Execute, then set _note from a count in the result, or from InfoText when the
 * result is null, and redraw with Refresh or ShowKeyTable. Keyframes are identified only by their
 * beat, matched within 1e-6. The copy actions just store an id or a keyframe list in a field, and
 * the paste methods read that field later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Globalization;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views;

public sealed partial class MixSpaceWindow : Window
{
    /// <summary>Spread the group (or all tracks) wider, or draw it
    /// together when the factor is below one.</summary>
    void SpreadTracks(MainViewModel vm, double factor)
    {
        var args = new JsonObject { ["factor"] = factor };
        // Spreading needs at least two grouped tracks before trackIds is sent, while RotateTracks
        // sends any non-empty group; a group of one spreads as if there were no group.
        if (View.Group.Count > 1)
            args["trackIds"] = new JsonArray(View.Group.Select(t => (JsonNode)(long)t).ToArray());
        // The null-conditional makes moved null both when Execute fails and when the result has no
        // "moved" count, and both cases show InfoText.
        var moved = vm.Execute("mixspace.spread", args)?["moved"];
        _note = moved is null
            ? vm.InfoText
            : $"{(int)moved} tracks {(factor > 1 ? "spread wider" : "drawn together")}.";
        Refresh();
    }

    /// <summary>Rotate the group (or all tracks) around the listener.</summary>
    void RotateTracks(MainViewModel vm, int degrees)
    {
        var args = new JsonObject { ["degrees"] = degrees };
        if (View.Group.Count > 0)
            args["trackIds"] = new JsonArray(View.Group.Select(t => (JsonNode)(long)t).ToArray());
        vm.Execute("mixspace.rotate", args);
        Refresh();
    }

    void RunThenRefresh(Action run)
    {
        run();
        Refresh();
    }

    /// <summary>
    /// Copies the value into the field while it is still changing, so the box tracks a drag live.
    /// </summary>
    static void FollowNumber(DragNumberBox field, NumberChangingEventArgs e) => field.Value = e.Value;

    /// <summary>Show the tab's panel and hide all others; a second
    /// click on an open tab closes it.</summary>
    static void ToggleTab(IEnumerable<(Button Tab, WrapPanel Panel)> tabs, Button tab, WrapPanel panel)
    {
        // Read before the loop, because the loop also hides this panel; reading it afterwards
        // would always reopen the tab instead of letting a second click close it.
        bool show = !panel.IsVisible;
        foreach (var (otherTab, otherPanel) in tabs)
        {
            otherPanel.IsVisible = false;
            otherTab.Classes.Set("on", false);
        }
        panel.IsVisible = show;
        tab.Classes.Set("on", show);
    }

    void CopyMotion(MainViewModel vm, ulong id)
    {
        _copiedMotion = id;
        _note = "Movement of " + vm.Session.Project.FindTrack(id).Name + " copied.";
    }

    void PasteMotion(MainViewModel vm, ulong? copied, ulong id, bool mirror, double offset)
    {
        // copied.Value throws when nothing has been copied, so callers must pass an id.
        if (vm.Execute("mixspace.copyMotion", new JsonObject
            {
                ["from"] = copied.Value,
                ["to"] = id,
                ["mirror"] = mirror,
                ["offset"] = offset,
            }) is null)
            _note = vm.InfoText;
    }

    void QuantizeMotion(MainViewModel vm, ulong id, JsonNode grid)
    {
        vm.Execute("mixspace.quantizeMotion", new JsonObject { ["trackId"] = id, ["grid"] = grid });
    }

    void CopyPlace(MainViewModel vm, ulong id)
    {
        _copiedPlace = id;
        _note = "Place of " + vm.Session.Project.FindTrack(id).Name + " copied.";
    }

    /// <summary>Paste the copied place onto the group, or onto the
    /// track itself when there is no group.</summary>
    void PastePlace(MainViewModel vm, ulong id)
    {
        // With a group, the given id is ignored and the copied track is left out of the targets.
        // For example, group {3, 5} with place copied from 3 sends to = [5]; a group holding only
        // the source track sends an empty list.
        List<ulong> targets = View.Group.Count <= 0
            ? [id]
            : View.Group.Where(t => t != _copiedPlace).ToList();
        vm.Execute("mixspace.copyPlace", new JsonObject
        {
            ["from"] = _copiedPlace.Value,
            ["to"] = new JsonArray(targets.Select(t => (JsonNode)(long)t).ToArray()),
        });
    }

    void KeysToMarkers(MainViewModel vm, ulong id)
    {
        var moved = vm.Execute("mixspace.keysToMarkers", new JsonObject { ["trackId"] = id })?["moved"];
        _note = moved is not null ? $"{(int)moved} keyframes moved onto markers." : vm.InfoText;
    }

    /// <summary>Run a per-track command such as height or pan from
    /// notes; a failure shows the view model's message.</summary>
    void TrackCommand(MainViewModel vm, string command, ulong id)
    {
        if (vm.Execute(command, new JsonObject { ["trackId"] = id }) is null)
            _note = vm.InfoText;
    }

    MenuItem LearnItem(MainViewModel vm, ulong id, string param)
    {
        // Capitalises only the first letter, so "azimuth" becomes "Learn Azimuth"; param must not
        // be empty or param[0] throws.
        var item = new MenuItem
        {
            Header = $"Learn {char.ToUpperInvariant(param[0])}{param.Substring(1)}",
            Name = "MixSpaceMidi:" + param,
        };
        item.Click += (_, _) => LearnPlace(vm, id, param);
        return item;
    }

    void MoveTracksBy(MainViewModel vm, List<ulong> tracks, NumericUpDown az, NumericUpDown dist,
        NumericUpDown up, Flyout flyout)
    {
        // Returns before any command, updating only the status line, since there is nothing to
        // move and no redraw is needed.
        if (tracks.Count == 0)
        {
            _note = "Choose the tracks first: a group, or a selected track.";
            UpdateStatus();
            return;
        }
        var result = vm.Execute("mixspace.moveBy", new JsonObject
        {
            ["trackIds"] = TrackIdArray(tracks),
            ["azimuth"] = (double)az.Value.GetValueOrDefault(),
            ["distance"] = (double)dist.Value.GetValueOrDefault(decimal.One),
            ["height"] = (double)up.Value.GetValueOrDefault(),
        });
        // A non-null result is read as always carrying "moved".
        _note = result is null ? vm.InfoText : $"{(int)result["moved"]} tracks moved.";
        flyout.Hide();
        Refresh();
    }

    void AddKeyframe(ulong track)
    {
        _vm.Execute("mixspace.keyframe", new JsonObject { ["trackId"] = track });
        ShowKeyTable(true);
        Refresh();
    }

    /// <summary>
    /// True when no existing keyframe lies within 1e-6 beats of the given beat.
    /// </summary>
    static bool NoKeyAt(IReadOnlyList<MixSpaceKeyframe> keys, double beat) =>
        keys.All(k => Math.Abs(k.Beat - beat) > 1e-6);

    Button KeyButton(string name, string text, bool enabled, Action run)
    {
        var button = new Button { Content = text };
        button.Classes.Add("liveTab");
        button.Height = 22;
        button.Name = name;
        button.IsEnabled = enabled;
        // Every key button runs its action, then redraws both the key table and the view, so each
        // action needs no redraw of its own.
        button.Click += (_, _) =>
        {
            run();
            ShowKeyTable(true);
            Refresh();
        };
        return button;
    }

    /// <summary>
    /// Matches the stored beat exactly, with no tolerance.
    /// </summary>
    bool IsPicked(MixSpaceKeyframe k) => _keyPicked.Contains(k.Beat);

    void ShiftKeyframes(ulong track, List<MixSpaceKeyframe> picked, double by)
    {
        _vm.Execute("mixspace.shiftKeyframes", new JsonObject
        {
            ["trackId"] = track,
            ["beats"] = new JsonArray(picked.Select(k => (JsonNode)k.Beat).ToArray()),
            ["by"] = by,
        });
    }

    void ShiftPickedKeyframes(ulong track, List<MixSpaceKeyframe> picked, double by)
    {
        ShiftKeyframes(track, picked, by);
        // The picks are cleared after the shift, because the stored beats no longer match the
        // moved keys.
        _keyPicked.Clear();
    }

    void CopyKeyframes(List<MixSpaceKeyframe> picked)
    {
        _copiedKeys = picked;
        _note = $"{picked.Count} keyframes copied.";
    }

    void PasteKeyframes(ulong track)
    {
        // Each copied key keeps its own beat; _copiedKeys must have been set by CopyKeyframes, or
        // Select throws.
        _vm.Execute("mixspace.pasteKeyframes", new JsonObject
        {
            ["trackId"] = track,
            ["keyframes"] = new JsonArray(_copiedKeys.Select(k => (JsonNode)new JsonObject
            {
                ["beat"] = k.Beat,
                ["azimuth"] = k.Azimuth,
                ["distance"] = k.Distance,
                ["height"] = k.Height,
                ["width"] = k.Width,
            }).ToArray()),
        });
    }

    void PickKeyframe(CheckBox pick, double beat)
    {
        // An indeterminate (null) check state counts as unchecked and removes the beat.
        if (pick.IsChecked.GetValueOrDefault()) _keyPicked.Add(beat);
        else _keyPicked.Remove(beat);
        ShowKeyTable(true);
    }

    void DeleteKeyframe(ulong track, double at)
    {
        _vm.Execute("mixspace.deleteKeyframe", new JsonObject { ["trackId"] = track, ["beat"] = at });
        ShowKeyTable(true);
        Refresh();
    }

    /// <summary>Write an edited key table cell back; an unreadable
    /// entry just redraws the table, an unchanged one does nothing.</summary>
    void CommitKeyCell(ulong track, TextBox box, double beat, string field)
    {
        // A comma is turned into a point, so "1,5" reads as 1.5; NaN and infinities are rejected,
        // and the redraw puts the stored value back into the box.
        if (!double.TryParse(box.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value))
        {
            ShowKeyTable(true);
            return;
        }
        var key = _vm.Session.MixSpaceKeyframes(track).FirstOrDefault(k => Math.Abs(k.Beat - beat) < 1e-6);
        // The key may have vanished since the table was drawn; that case ends quietly.
        if (key is null) return;
        // Any field name not listed compares against Width, which may be null; a null current
        // value never counts as unchanged, so the edit is always sent.
        double? current = field switch
        {
            "newBeat" => key.Beat,
            "azimuth" => key.Azimuth,
            "distance" => key.Distance,
            "height" => key.Height,
            _ => key.Width,
        };
        // A value within 1e-6 of the current one sends no command and skips the redraw.
        if (current is { } c && Math.Abs(c - value) < 1e-6) return;
        _vm.Execute("mixspace.editKeyframe", new JsonObject
        {
            ["trackId"] = track,
            ["beat"] = beat,
            [field] = value,
        });
        ShowKeyTable(true);
        Refresh();
    }

    void CommitKeyCellOnEnter(KeyEventArgs e, ulong track, TextBox box, double beat, string field)
    {
        if (e.Key != Key.Enter) return;
        CommitKeyCell(track, box, beat, field);
        // Only Enter is marked handled, so every other key still reaches the TextBox.
        e.Handled = true;
    }
}
