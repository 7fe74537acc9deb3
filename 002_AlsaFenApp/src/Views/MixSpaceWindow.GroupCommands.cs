/*
 * Turns the Mix Space window's group, saved-selection, scene and camera actions into named session
 * commands. Each command goes through vm.Execute with JSON arguments, and the handler builds a
 * short status note in _note from the JSON result, or from vm.InfoText when the result is null.
 * Commands act on View.Group, on the selected track through GroupOrSelected when no group exists,
 * or on every track through GroupArgs. The factory methods build menu items and buttons whose
 * Click calls back into these handlers. The timer starts when the window opens, polls hands and
 * refreshes on each tick, and stops on close along with the session subscription and hand control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>The Mix Space window's group, selection, scene and camera commands.</summary>
public sealed partial class MixSpaceWindow : Window
{
    /// The tracks a group command acts on: the group, or else the selected track.
    private List<ulong> GroupOrSelected(MainViewModel vm) =>
        View.Group.Count > 0 ? View.Group.ToList() : vm.Session.SelectedTrackId is { } s ? [s] : [];

    private void DistributeGroup(MainViewModel vm)
    {
        // Only the explicit group is sent here, with no fallback to the selected track; the
        // result's "tracks" count is read with !, so a non-null result is expected to carry it.
        var result = vm.Execute("mixspace.distribute", new JsonObject { ["trackIds"] = TrackIdArray(View.Group) });
        _note = result == null ? vm.InfoText : $"{(int)result["tracks"]!} tracks spaced evenly.";
        Refresh();
    }

    private void SameDistance(MainViewModel vm)
    {
        var result = vm.Execute("mixspace.sameDistance", new JsonObject { ["trackIds"] = TrackIdArray(View.Group) });
        // The "0.##" format trims trailing zeros, so 3.456 reads "3.46" and 2.0 reads "2".
        _note = result == null ? vm.InfoText : $"All at {(double)result["distance"]!:0.##} m.";
        Refresh();
    }

    private void SelectionChosen(MainViewModel vm)
    {
        // Nothing happens, not even a note, unless the list item is a string naming a selection
        // the session still holds.
        if (_selections.SelectedItem is string name && vm.Session.MixSpaceSelections.TryGetValue(name, out var ids))
        {
            View.SetGroup(ids);
            _note = $"{name}: {ids.Count} tracks.";
            UpdateStatus();
        }
    }

    private async void SaveSelection(MainViewModel vm)
    {
        var ids = GroupOrSelected(vm);
        if (ids.Count == 0)
        {
            _note = "Choose the tracks first: a group, or a selected track.";
            UpdateStatus();
            return;
        }
        // The suggested name counts the existing selections, so with two saved it offers
        // "Selection 3".
        var name = await TextPrompt.ShowAsync(this, "Save Mix Space Selection", "Name", $"Selection {vm.Session.MixSpaceSelections.Count + 1}");
        // A cancelled prompt or a blank name returns without saving and without any note.
        if (string.IsNullOrWhiteSpace(name)) return;
        vm.Execute("mixspace.saveSelection", new JsonObject { ["name"] = name, ["trackIds"] = TrackIdArray(ids) });
        Refresh();
    }

    private void DeleteSelection(MainViewModel vm)
    {
        if (_selections.SelectedItem is string name)
        {
            vm.Execute("mixspace.deleteSelection", new JsonObject { ["name"] = name });
            Refresh();
        }
    }

    /// Groups the placed tracks the session finds for the arguments; <paramref name="what"/> says what they are.
    private void GroupTracksOf(MainViewModel vm, JsonObject args, string what)
    {
        // A null result and a result without a "trackIds" array both take this branch, and the
        // note falls back to the session's info text.
        if (vm.Execute("mixspace.tracksOf", args)?["trackIds"] is not JsonArray ids)
        {
            _note = vm.InfoText;
            UpdateStatus();
            return;
        }
        // Each node is cast to ulong; an empty array leaves the group empty.
        View.SetGroup(ids.Select(n => (ulong)n!));
        // With 4 ids and what "panned left" the note reads "4 tracks: panned left.", and with none
        // it reads "No placed track is panned left.".
        _note = ids.Count == 0 ? "No placed track is " + what + "." : $"{ids.Count} tracks: {what}.";
        UpdateStatus();
    }

    /// <summary>
    /// True as soon as any placed track has the given role in the session.
    /// </summary>
    private static bool HasRole(MainViewModel vm, AutoMixRole role) =>
        vm.Session.MixSpaceTracks.Any(t => vm.Session.MixSpaceRole(t.Id) == role);

    private static MenuItem RoleItem(AutoMixRole role, Action<AutoMixRole> choose)
    {
        // The control name carries the role id so each role's item has a distinct name.
        var item = new MenuItem { Header = AutoMixRoles.Name(role), Name = "MixSpaceSelectRole:" + AutoMixRoles.Id(role) };
        item.Click += (_, _) => choose(role);
        return item;
    }

    private static MenuItem PlaneItem(int i, Action<int> choose)
    {
        // i indexes PlaneNames directly, so it must lie within that array's bounds.
        var item = new MenuItem { Header = MixSpaceLayout.PlaneNames[i], Name = $"MixSpaceSelectPlane:{i}" };
        item.Click += (_, _) => choose(i);
        return item;
    }

    private static MenuItem ColorItem(string color, int i, Action<string> choose)
    {
        // A color string that does not parse leaves the swatch with no background, while the
        // header still shows the raw string.
        var swatch = new Border
        {
            Width = 12, Height = 12, CornerRadius = new CornerRadius(2),
            Background = Color.TryParse(color, out var c) ? new SolidColorBrush(c) : null
        };
        var item = new MenuItem { Header = color, Icon = swatch, Name = $"MixSpaceSelectColor:{i}" };
        item.Click += (_, _) => choose(color);
        return item;
    }

    private static MenuItem GroupItem((ulong Id, string Name) group, Action<(ulong Id, string Name)> choose)
    {
        var item = new MenuItem { Header = group.Name, Name = $"MixSpaceSelectGroup:{group.Id}" };
        item.Click += (_, _) => choose(group);
        return item;
    }

    private static MenuItem CommandItem(string header, string name, string key, Action pick)
    {
        // The key text is parsed into a gesture when the item is built; InputGesture shows it
        // beside the header.
        var item = new MenuItem { Header = header, Name = name, InputGesture = KeyGesture.Parse(key) };
        item.Click += (_, _) => pick();
        return item;
    }

    /// <summary>
    /// With the group empty, later commands fall back to the selected track or to every track.
    /// </summary>
    private void ClearGroup() => View.SetGroup(Array.Empty<ulong>());

    private void SameHeight(MainViewModel vm)
    {
        var result = vm.Execute("mixspace.sameHeight", new JsonObject { ["trackIds"] = TrackIdArray(View.Group) });
        _note = result == null ? vm.InfoText : $"All at {(double)result["height"]!:0.##} m up.";
        Refresh();
    }

    private void SameWidth(MainViewModel vm)
    {
        var result = vm.Execute("mixspace.sameWidth", new JsonObject { ["trackIds"] = TrackIdArray(View.Group) });
        // Width arrives as a fraction and is shown as a percentage, so 0.75 reads "75 % wide".
        _note = result == null ? vm.InfoText : $"All {(double)result["width"]! * 100:0} % wide.";
        Refresh();
    }

    private void CentreGroup(MainViewModel vm)
    {
        var result = vm.Execute("mixspace.centreGroup", new JsonObject { ["trackIds"] = TrackIdArray(GroupOrSelected(vm)) });
        // The three-part format signs the shift: 12.34 reads "+12.3", -5 reads "−5", and zero
        // reads "0".
        _note = result == null ? vm.InfoText : $"Moved {(double)result["shift"]!:+0.#;−0.#;0}°.";
        Refresh();
    }

    private void KeyframeGroup(MainViewModel vm)
    {
        var result = vm.Execute("mixspace.keyframeGroup", new JsonObject { ["trackIds"] = TrackIdArray(GroupOrSelected(vm)) });
        _note = result == null ? vm.InfoText : $"Keyframes for {(int)result["tracks"]!} tracks.";
        Refresh();
    }

    private void FitToView()
    {
        // FitView returns the zoom factor it chose, which the note shows, such as "Zoom 1.5×."
        _note = $"Zoom {View.FitView():0.##}×.";
        UpdateStatus();
    }

    private static Button FactorButton(string name, string text, double factor, string hint, Action<double> apply)
    {
        // Both button factories give the same height, centring, "liveTab" class and hint; this one
        // also captures the factor passed to apply.
        var button = new Button
        {
            Content = text, Height = 22, Name = name,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        button.Classes.Add("liveTab");
        Hint.SetText(button, hint);
        button.Click += (_, _) => apply(factor);
        return button;
    }

    private static Button ActionButton(string name, string text, string hint, Action run)
    {
        var button = new Button
        {
            Content = text, Height = 22, Name = name,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        button.Classes.Add("liveTab");
        Hint.SetText(button, hint);
        button.Click += (_, _) => run();
        return button;
    }

    private void MakeWay(MainViewModel vm)
    {
        // Unlike the group commands, this handler does not refresh; it only sets the note, and
        // "moved" here is an array of tracks.
        var moved = vm.Execute("mixspace.makeWay", null)?["moved"] as JsonArray;
        _note = moved != null ? $"{moved.Count} tracks make way for the vocal." : vm.InfoText;
    }

    private void DepthByTone(MainViewModel vm)
    {
        // Here "moved" is a number, not an array, so it is cast straight to int.
        var moved = vm.Execute("mixspace.depthByTone", null)?["moved"];
        _note = moved != null ? $"{(int)moved} tracks placed by tone." : vm.InfoText;
    }

    /// The group as command arguments; with no group, the command acts on every track.
    private JsonObject GroupArgs() =>
        View.Group.Count > 0 ? new JsonObject { ["trackIds"] = TrackIdArray(View.Group) } : new JsonObject();

    private void WidthBySound(MainViewModel vm)
    {
        // GroupArgs sends no track list when the group is empty, so the command then covers every
        // track.
        var changed = vm.Execute("mixspace.widthBySound", GroupArgs())?["changed"];
        _note = changed != null ? $"{(int)changed} widths set by sound." : vm.InfoText;
    }

    private void HeightByTone(MainViewModel vm)
    {
        var changed = vm.Execute("mixspace.heightByTone", GroupArgs())?["changed"];
        _note = changed != null ? $"{(int)changed} heights set by tone." : vm.InfoText;
    }

    private void CompareWithScene(MainViewModel vm)
    {
        // Without a chosen scene only the note is set and no command is sent.
        if (_scenes.SelectedItem is not string scene)
        {
            _note = "Choose a scene to compare.";
            return;
        }
        // The command gets only the scene name as "a"; at most six moves are listed, each showing
        // either the scene a track is missing from, or a whole-degree signed azimuth change and a
        // distance factor, such as "Bass +15°, ×1.2".
        var moves = vm.Execute("mixspace.compareScenes", new JsonObject { ["a"] = scene })?["moves"] as JsonArray;
        _note = moves == null ? vm.InfoText
            : moves.Count == 0 ? "Nothing moved since " + scene + "."
            : "Since " + scene + ": " + string.Join("; ", moves.OfType<JsonObject>().Take(6).Select(m =>
                m["missing"] is { } missing
                    ? (string?)m["track"] + " not in " + (string?)missing
                    : $"{(string?)m["track"]} {(double)m["azimuth"]!:+0;−0}°, ×{(double)m["distance"]!:0.##}"));
    }

    private void MakeAlternatives(MainViewModel vm)
    {
        // The names of the new scenes are joined with commas into the note.
        var scenes = vm.Execute("mixspace.alternatives", null)?["scenes"] as JsonArray;
        _note = scenes != null
            ? "Scenes " + string.Join(", ", scenes.Select(n => (string?)n)) + " made: choose one and A/B it."
            : vm.InfoText;
    }

    private void ShowMeasured()
    {
        // The view's measurement text becomes the status note as it stands.
        _note = View.Measured;
        UpdateStatus();
    }

    /// Each scene in the list shows its placement in small as its tooltip.
    private void SceneContainerPrepared(MainViewModel vm, ContainerPreparedEventArgs e)
    {
        // Containers whose data is not a scene name string get no tooltip; a name the session no
        // longer lists gets an empty thumbnail.
        if (e.Container is not { DataContext: string name } container) return;
        var thumb = new AutoMixMiniScene
        {
            Dots = vm.Session.MixSpaceScenes.Any(x => x.Name == name)
                ? vm.Session.MixSpaceSceneDots(name)
                : Array.Empty<DawSession.MixSpaceDot>()
        };
        ToolTip.SetTip(container, thumb);
    }

    private void HandsClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        SetHandControl(_handsBox.IsChecked ?? false);

    private void CamerasChanged(object? sender, EventArgs e) => FillCameras();

    private void CameraSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The flag is set while FillCameras repopulates the list, so selection changes caused by
        // refilling do not choose a camera.
        if (!_fillingCameras) ChooseCamera();
    }

    private IReadOnlyList<MixSpaceOverlap> CurrentOverlaps() => View.Overlaps;

    private static double CurrentBeat(MainViewModel vm) =>
        vm.Session.IsDisposed ? double.NaN : vm.Session.GetTransportState().Beat;

    private void TimerTick(object? sender, EventArgs e)
    {
        // Hands are polled and the latch ticked before Refresh, so the redraw reflects both.
        PollHands();
        View.TickLatch();
        Refresh();
    }

    private void WindowOpened(object? sender, EventArgs e) => _timer.Start();

    private void WindowClosed(MainViewModel vm)
    {
        // Stopping the timer and unhooking Changed keeps the session and ticks from calling into
        // the closed window.
        _timer.Stop();
        vm.Session.Changed -= OnSessionChanged;
        SetHandControl(false);
    }

    private async void SaveImageAs()
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Mix Space Image",
            SuggestedFileName = "Mix Space.png",
            DefaultExtension = ".png",
            FileTypeChoices =
            [
                new FilePickerFileType("PNG image") { Patterns = ["*.png"] },
                new FilePickerFileType("SVG drawing") { Patterns = ["*.svg"] }
            ]
        });
        // A cancelled picker or a file with no local path gives null, and nothing is saved.
        var path = file?.TryGetLocalPath();
        if (path == null) return;
        SaveSceneImage(path);
        _note = "Saved " + Path.GetFileName(path) + ".";
        UpdateStatus();
    }
}
