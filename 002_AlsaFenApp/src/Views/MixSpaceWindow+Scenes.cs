/*
 * Adds the Mix Space window's scene and motion actions; each sends one mixspace.* command through
 * the view model and then sets _note, the status text this window shows. Scene actions read the
 * scene from the _scenes list and stop with a prompt note when none is chosen. The motion and MIDI
 * menus need a selected track before they open, while the move and rotate actions work on what
 * their helpers return. The CSV pair moves the command's text to or from a file chosen in the
 * platform's file picker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;

namespace AlsaFen.App.Views;

/// <summary>The Mix Space window's scene buttons and small menus, each run through the session's
/// mixspace.* commands (one Undo step each).</summary>
public sealed partial class MixSpaceWindow
{
    /// Shows a command's failure message, else the given note, then redraws.
    private void Done(JsonNode? result, string? note)
    {
        // A null result counts as a failure, and the note becomes the view model's InfoText;
        // otherwise the given note is used, and a null note leaves the status without a note.
        _note = result is null ? _vm.InfoText : note;
        Refresh();
    }

    private string? ChosenScene()
    {
        // Only a string selection counts as a chosen scene; otherwise the prompt note is shown
        // through UpdateStatus alone, without a full Refresh.
        if (_scenes.SelectedItem is string scene) return scene;
        _note = "Choose a scene first.";
        UpdateStatus();
        return null;
    }

    private async void SaveScene()
    {
        // The suggested name is one past the stored scene count, so with 2 scenes it offers Scene
        // 3. A blank or cancelled answer saves nothing.
        var name = await TextPrompt.ShowAsync(this, "Save Mix Space Scene", "Name", $"Scene {_vm.Session.MixSpaceScenes.Count + 1}");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The name is trimmed for the command, the note and the list selection alike, so the
        // selected entry matches the name that was sent.
        var result = _vm.Execute("mixspace.saveScene", new JsonObject { ["name"] = name.Trim() });
        // The note reports the tracks count the command returns, or 0 when that field is missing
        // or the command failed.
        Done(result, $"Scene {name.Trim()} kept: {(int?)result?["tracks"] ?? 0} tracks.");
        _scenes.SelectedItem = name.Trim();
    }

    private void RecallScene()
    {
        if (ChosenScene() is not { } scene) return;
        var result = _vm.Execute("mixspace.recallScene", new JsonObject { ["name"] = scene });
        Done(result, $"Scene {scene}: {(int?)result?["tracks"] ?? 0} tracks placed.");
    }

    /// Only the group (else the selected track) goes where the scene has it.
    private void RecallPartOfScene()
    {
        if (ChosenScene() is not { } scene) return;
        // An empty id list stops here with a prompt, so the command always receives at least one
        // track id.
        var ids = GroupOrSelected(_vm);
        if (ids.Count == 0)
        {
            _note = "Choose the tracks first: a group, or a selected track.";
            UpdateStatus();
            return;
        }
        var result = _vm.Execute("mixspace.recallScene", new JsonObject { ["name"] = scene, ["trackIds"] = TrackIdArray(ids) });
        Done(result, $"Scene {scene}: {(int?)result?["tracks"] ?? 0} tracks placed.");
    }

    /// Four bars from the playhead into the chosen scene.
    private void MorphScene()
    {
        if (ChosenScene() is not { } scene) return;
        // The end is four bars in beats: in 4/4 with the playhead at beat 8, the morph runs from
        // beat 8 to beat 24.
        var start = CurrentBeat(_vm);
        var result = _vm.Execute("mixspace.morphScene", new JsonObject
        {
            ["to"] = scene, ["start"] = start, ["end"] = start + 4 * _vm.Session.Project.TimeSignature.BeatsPerBar,
        });
        Done(result, $"Morphing into {scene} over four bars.");
    }

    /// A/B: hear the chosen scene, or go back to the mix while one is heard.
    private void HearScene()
    {
        // While a scene is heard, the command goes out with an empty name and no scene choice is
        // needed; otherwise ChosenScene has confirmed that SelectedItem is a string before the
        // cast below.
        var back = _vm.Session.HearingMixSpaceScene is not null;
        if (!back && ChosenScene() is null) return;
        var result = _vm.Execute("mixspace.hearScene", new JsonObject { ["name"] = back ? "" : (string)_scenes.SelectedItem! });
        Done(result, null);
    }

    /// The chosen scene on the section the playhead is in.
    private void SceneToSection()
    {
        if (ChosenScene() is not { } scene) return;
        // The command takes a list of parts; this sends a single part that pairs the playhead beat
        // with the chosen scene.
        var result = _vm.Execute("mixspace.scenesToSections", new JsonObject
        {
            ["parts"] = new JsonArray(new JsonObject { ["at"] = CurrentBeat(_vm), ["scene"] = scene }),
        });
        Done(result, $"{scene} on this section.");
    }

    private void ShowMotionMenu(Control anchor)
    {
        if (_vm.Session.SelectedTrackId is not { } id)
        {
            _note = "Select a track first.";
            UpdateStatus();
            return;
        }
        // Beats per bar, used as the offset for Paste a Bar Later and as the grid for Quantize to
        // Bars.
        var bar = _vm.Session.Project.TimeSignature.BeatsPerBar;
        MenuItem Item(string header, string name, bool enabled, Action run)
        {
            var item = new MenuItem { Header = header, Name = "MixSpaceMotion:" + name, IsEnabled = enabled };
            // Entries are named MixSpaceMotion: plus a key, and each click hands its action to
            // RunThenRefresh.
            item.Click += (_, _) => RunThenRefresh(run);
            return item;
        }
        // The paste entries are enabled only when a movement was copied from a track other than
        // the selected one, so pasting onto the source track stays greyed out.
        var copied = _copiedMotion is { } from && from != id;
        var items = new List<object>
        {
            Item("Copy Movement", "copy", true, () => CopyMotion(_vm, id)),
            Item("Paste Movement", "paste", copied, () => PasteMotion(_vm, _copiedMotion, id, false, 0)),
            Item("Paste Mirrored", "pasteMirrored", copied, () => PasteMotion(_vm, _copiedMotion, id, true, 0)),
            Item("Paste a Bar Later", "pasteLater", copied, () => PasteMotion(_vm, _copiedMotion, id, false, bar)),
            new Separator(),
            Item("Copy Place", "copyPlace", true, () => CopyPlace(_vm, id)),
            Item("Paste Place", "pastePlace", _copiedPlace is not null, () => PastePlace(_vm, id)),
            new Separator(),
            Item("Quantize to Beats", "quantizeBeat", true, () => QuantizeMotion(_vm, id, 1)),
            Item("Quantize to Bars", "quantizeBar", true, () => QuantizeMotion(_vm, id, bar)),
            Item("Keyframes to Markers", "markers", true, () => KeysToMarkers(_vm, id)),
            new Separator(),
            Item("Reverse", "reverse", true, () => TransformMotion(id, "reverse")),
            Item("Stretch ×2", "stretch", true, () => TransformMotion(id, "stretch", 2)),
            Item("Squeeze ×½", "squeeze", true, () => TransformMotion(id, "stretch", 0.5)),
            Item("Repeat", "repeat", true, () => TransformMotion(id, "repeat")),
        };
        new ContextMenu { ItemsSource = items }.Open(anchor);
    }

    private void ShowRotateMenu(Control anchor)
    {
        // Fixed rotation steps whose headers always show a sign, with a typographic minus for
        // negatives: +45°, −90°, +180°.
        var items = new[] { -90, -45, -15, 15, 45, 90, 180 }.Select(degrees =>
        {
            var item = new MenuItem { Header = $"{degrees:+0;−0}°", Name = $"MixSpaceRotate:{degrees}" };
            item.Click += (_, _) => RotateTracks(_vm, degrees);
            return (object)item;
        }).ToList();
        new ContextMenu { ItemsSource = items }.Open(anchor);
    }

    private void ShowMidiMenu(Control anchor)
    {
        if (_vm.Session.SelectedTrackId is not { } id)
        {
            _note = "Select a track first.";
            UpdateStatus();
            return;
        }
        var items = NumberParams.Select(param => (object)LearnItem(_vm, id, param)).ToList();
        new ContextMenu { ItemsSource = items }.Open(anchor);
    }

    /// Degrees, times as far and metres up for the group, else the selected track.
    private void ShowMoveByMenu(Control anchor)
    {
        // Ranges: −180 to 180 degrees in steps of 5, 0.1 to 10 times the distance starting at 1,
        // and −6 to 6 metres of height starting at 0, so the defaults move nothing.
        var az = new NumericUpDown { Name = "MixSpaceMoveAzimuth", Minimum = -180, Maximum = 180, Increment = 5, Value = 0, Width = 120 };
        var dist = new NumericUpDown { Name = "MixSpaceMoveDistance", Minimum = 0.1m, Maximum = 10, Increment = 0.1m, Value = 1, FormatString = "0.##", Width = 120 };
        var up = new NumericUpDown { Name = "MixSpaceMoveHeight", Minimum = -6, Maximum = 6, Increment = 0.1m, Value = 0, FormatString = "0.##", Width = 120 };
        var ok = new Button { Content = "Move", Name = "MixSpaceMoveOk", Height = 22, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("liveTab");
        var flyout = new Flyout
        {
            Content = new StackPanel
            {
                Spacing = 6, Margin = new Thickness(8),
                Children = { LabeledRow("Degrees", az), LabeledRow("Times as far", dist), LabeledRow("Metres up", up), ok },
            },
        };
        // The target tracks and the three values are read when Move is pressed, not when the
        // flyout opened; the flyout itself is passed along too.
        ok.Click += (_, _) => MoveTracksBy(_vm, GroupOrSelected(_vm), az, dist, up, flyout);
        flyout.ShowAt(anchor);
    }

    private static readonly FilePickerFileType CsvFiles = new("CSV table") { Patterns = new[] { "*.csv" } };

    private async Task ExportSceneCsvAsync()
    {
        // The CSV is asked for before the file dialog: when the command returns no csv value, the
        // status shows InfoText and no picker opens.
        if (_vm.Execute("mixspace.exportCsv")?["csv"] is not JsonValue csv) { _note = _vm.InfoText; UpdateStatus(); return; }
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Mix Space Places",
            SuggestedFileName = _vm.Session.ProjectName + " Mix Space.csv",
            DefaultExtension = ".csv",
            FileTypeChoices = new[] { CsvFiles },
        });
        // A cancelled picker or a file without a local path ends without writing; otherwise the
        // command's text replaces the file's content.
        if (file?.TryGetLocalPath() is not { } path) return;
        await File.WriteAllTextAsync(path, (string)csv!);
        _note = "Saved " + Path.GetFileName(path) + ".";
        UpdateStatus();
    }

    private async Task ImportSceneCsvAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Mix Space Places",
            AllowMultiple = false,
            FileTypeFilter = new[] { CsvFiles },
        });
        // Only the first picked file is used, and only if it has a local path; its whole text is
        // sent as the csv argument.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        var result = _vm.Execute("mixspace.importCsv", new JsonObject { ["csv"] = await File.ReadAllTextAsync(path) });
        var unknown = result?["unknown"] as JsonArray;
        // The note gives the placed count and any names in the unknown array, for example "3
        // tracks placed; not found: Bass, Pad."
        Done(result, $"{(int?)result?["placed"] ?? 0} tracks placed"
            + (unknown is { Count: > 0 } ? "; not found: " + string.Join(", ", unknown.Select(n => (string?)n)) : "") + ".");
    }
}
