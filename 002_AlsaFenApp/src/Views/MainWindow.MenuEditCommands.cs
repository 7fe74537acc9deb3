/*
 * Builds edit-menu entries and the handlers behind them. Item turns a header and an action into a
 * clickable MenuItem, and SnapTab does the same for grid tabs that close their enclosing context
 * menu. Most handlers turn the current track, selection or timeline flags into a command id with
 * JSON arguments and pass it to vm.Execute. Grid and snap toggles change timeline properties
 * directly instead. AddCrossfadeMenu builds a nested submenu for one clip pair. It records the
 * project generation at build time, and its setters use that value to ignore clicks once the
 * project has changed.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using Avalonia.LogicalTree;

namespace AlsaFen.App.Views;

public partial class MainWindow
{
    // Builds one MenuItem with an optional check icon and the command's shortcut hint.
    private MenuItem Item(string header, Action action, bool check = false, string? commandId = null, bool enabled = true)
    {
        // The shortcut hint is only looked up when a command id is given. Otherwise the item shows
        // no gesture.
        var item = new MenuItem
        {
            Header = header,
            Icon = check ? Icons.Check() : null,
            InputGesture = commandId is null ? null : keys.Gesture(commandId),
            IsEnabled = enabled,
        };
        item.Click += (_, _) => action();
        return item;
    }

    private void NewAudioTrack()
    {
        // If a track exists, it is selected before the create command runs.
        track?.Select();
        vm.Execute("track.create", new JsonObject { ["type"] = "audio" });
    }

    private void NewMidiTrack()
    {
        track?.Select();
        vm.Execute("track.create", new JsonObject { ["type"] = "midi" });
    }

    private void CreateAudioClip()
    {
        // The length is the span of the selection. For example, From 4 and To 8 give start 4 and
        // length 4. A track must be present.
        vm.Execute("clip.create", new JsonObject { ["trackId"] = track!.Id, ["start"] = selection.From, ["length"] = selection.To - selection.From });
    }

    private void CutTime()
    {
        vm.Execute("edit.cutTime");
        // The shared clip clipboard is cleared after the time-range command. This step is skipped
        // when Workspace is null.
        Workspace?.ClearSharedClipClipboard();
    }

    private void CopyRange()
    {
        vm.Execute("edit.copyRange");
        Workspace?.ClearSharedClipClipboard();
    }

    private void PasteTime()
    {
        vm.Execute("edit.pasteTime");
    }

    private void DuplicateTime()
    {
        vm.Execute("edit.duplicateTime");
    }

    private void DeleteTime()
    {
        vm.Execute("edit.deleteTime");
    }

    private void Consolidate()
    {
        vm.Execute("clip.consolidate", new JsonObject { ["trackId"] = track!.Id });
    }

    private void PunchToggle()
    {
        vm.Execute("song.setPunch", new JsonObject { ["punchIn"] = !timeline.Loop.PunchIn, ["punchOut"] = !timeline.Loop.PunchIn });
    }

    private void Skip()
    {
        vm.Execute("song.setLoopSkip", new JsonObject { ["skip"] = !timeline.Loop.Skip });
    }

    private void SnapToGrid()
    {
        timeline.SnapToGrid = !timeline.SnapToGrid;
    }

    private void SnapToZero()
    {
        // The timeline toggles first, and its new value is then copied into the session so both
        // hold the same setting.
        timeline.ToggleSnapToZeroCrossing();
        vm.Session.SnapToZeroCrossing = timeline.SnapToZeroCrossing;
    }

    private Button SnapTab(string name, string id, bool on, double width, Action pick)
    {
        var b = new Button
        {
            Name = id,
            Content = name,
            Classes = { "tb" },
            Height = 20,
            Padding = new Thickness(6, 0),
            MinWidth = width,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        b.Classes.Set("on", on);
        // Marking the click handled and closing the nearest ContextMenu ancestor happens after
        // pick runs. The close is skipped when the button is not inside a context menu.
        b.Click += (_, e) => { pick(); e.Handled = true; b.FindLogicalAncestorOfType<ContextMenu>()?.Close(); };
        return b;
    }

    private void TripletGrid()
    {
        timeline.TripletGrid = !timeline.TripletGrid;
    }

    // Adds one crossfade entry (length presets, shape, curve, remove) for a pair of clips.
    private void AddCrossfadeMenu(MenuItem fadeMenu, TrackViewModel track, ClipModel[] ordered, string label, ulong left, ulong right, double length)
    {
        // The pair counts as audio only when exactly two of the ordered clips match the left or
        // right id and are AudioClipModel.
        bool bothAudio = ordered.Where(c => c.Id == left || c.Id == right).OfType<AudioClipModel>().ToArray().Length == 2;
        var pairMenu = new MenuItem { Header = label };
        // The entry is disabled for frozen tracks and while MIDI or transport recording is active.
        // Its submenu is still built either way.
        pairMenu.IsEnabled = bothAudio && !track.IsFrozen && !vm.Session.IsRecordingMidi && !vm.Session.GetTransportState().Recording;
        fadeMenu.Items.Add(pairMenu);
        // Captured once here and compared in SetCrossfade and SetShape, so a menu left open across
        // a project change does nothing when clicked.
        long generation = vm.Session.ProjectGeneration;

        foreach (var value in new[] { 0.0625, 0.125, 0.25, 0.5, 1d })
        {
            // The format drops trailing zeros. For example, 0.0625 reads "0.0625 beats" and 1
            // reads "1 beats".
            var preset = new MenuItem { Header = value.ToString("0.####", CultureInfo.InvariantCulture) + " beats" };
            preset.Click += (_, _) => SetCrossfade(value);
            pairMenu.Items.Add(preset);
        }

        var lengthItem = new MenuItem { Header = "Length…" };
        lengthItem.Click += async (_, _) =>
        {
            // The prompt is prefilled with the current length, or with 0.125 when there is no
            // crossfade yet. A cancelled prompt returns null and changes nothing.
            var text = await TextPrompt.ShowAsync(HostWindow, "Crossfade", "Length in beats (0 removes):", (length > 0 ? length : 0.125).ToString("0.####", CultureInfo.InvariantCulture));
            if (text is null) return;
            // Commas become dots before invariant parsing, so "0,25" is read as 0.25.
            if (double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var beats))
                SetCrossfade(beats);
            else
                vm.SetInfo("Enter a numeric crossfade length in beats.");
        };
        pairMenu.Items.Add(lengthItem);

        // Shape, curve and remove entries appear only when the pair already has a crossfade.
        if (length > 0)
        {
            // Single requires exactly one crossfade matching this left and right id. It throws on
            // none or on several.
            var pair = track.Crossfades.Single(f => f.LeftId == left && f.RightId == right);

            var shapeMenu = new MenuItem { Header = "Shape" };
            foreach (var shape in new[] { AudioFadeShape.Linear, AudioFadeShape.EqualPower })
            {
                var shapeItem = new MenuItem
                {
                    Header = shape == AudioFadeShape.EqualPower ? "Equal Power" : "Linear",
                    ToggleType = MenuItemToggleType.Radio,
                    IsChecked = pair.Shape == shape,
                };
                shapeItem.Click += (_, _) => SetShape(shape);
                shapeMenu.Items.Add(shapeItem);
            }
            pairMenu.Items.Add(shapeMenu);

            var curveMenu = new MenuItem { Header = "Curve" };
            foreach (var value in new[] { -1d, -0.5, 0d, 0.5, 1d })
            {
                var curveItem = new MenuItem
                {
                    Header = $"{value * 100:0}%",
                    ToggleType = MenuItemToggleType.Radio,
                    IsChecked = Math.Abs(pair.Curve - value) < 1e-9,
                };
                curveItem.Click += (_, _) => SetCurve(value);
                curveMenu.Items.Add(curveItem);
            }
            var customCurve = new MenuItem { Header = "Curve…" };
            customCurve.Click += async (_, _) =>
            {
                var text = await TextPrompt.ShowAsync(HostWindow, "Crossfade", "Curve (-1 to 1):", pair.Curve.ToString("0.####", CultureInfo.InvariantCulture));
                if (text is null) return;
                if (double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var curve))
                    SetCurve(curve);
                else
                    vm.SetInfo("Enter a numeric crossfade curve.");
            };
            curveMenu.Items.Add(customCurve);
            pairMenu.Items.Add(curveMenu);

            var remove = new MenuItem { Header = "Remove" };
            remove.Click += (_, _) => SetCrossfade(0);
            pairMenu.Items.Add(remove);
        }

        void SetCrossfade(double value)
        {
            if (generation != vm.Session.ProjectGeneration) return;
            // A length of 0 is what both the Remove entry and the prompt send to clear the
            // crossfade.
            vm.Execute("clip.setCrossfade", new JsonObject { ["trackId"] = track.Id, ["leftClipId"] = left, ["rightClipId"] = right, ["length"] = value });
        }

        void SetShape(AudioFadeShape shape, double? curve = null)
        {
            if (generation != vm.Session.ProjectGeneration) return;
            var args = new JsonObject
            {
                ["trackId"] = track.Id,
                ["leftClipId"] = left,
                ["rightClipId"] = right,
                ["shape"] = shape == AudioFadeShape.EqualPower ? "equalPower" : "linear",
            };
            // The curve is sent only when given, so a plain shape change leaves the curve argument
            // out.
            if (curve.HasValue) args["curve"] = curve.Value;
            vm.Execute("clip.setCrossfadeShape", args);
        }

        void SetCurve(double value)
        {
            // The current shape is looked up at click time, not taken from when the menu was
            // built. If the crossfade no longer exists, the curve change is dropped. The
            // generation check happens inside SetShape.
            var current = track.Crossfades.FirstOrDefault(f => f.LeftId == left && f.RightId == right);
            if (current is not null) SetShape(current.Shape, value);
        }
    }
}
