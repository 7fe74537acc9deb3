/*
 * Builds the reference-stem parts of the automix window: a command that splits the opened
 * reference into stems and reports the resulting suggestions, and a picker row per stem added to
 * _rows. Each row's controls take their starting state from the analysis and the session's
 * project, and their handlers write changes back through _excluded, SetRole, SetPlane or
 * view-model commands. Every handler except Save chain returns early while _building is set, so
 * filling in controls does not send changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.App.Views;

public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    /// <summary>
    /// Splits the opened reference into stems, renders the parts, and reports how many of the analysis's suggestions
    /// came from comparing them. An error comes back through End.</summary>
    async Task CompareStems()
    {
        Begin("Splitting the reference into stems and rendering the parts…");
        // Starts as null so that End gets null when ExecuteAsync throws. The finally pairs Begin
        // with End before the exception leaves the method.
        JsonNode? result = null;
        try
        {
            result = await _vm.ExecuteAsync("automix.compareStems", new JsonObject());
        }
        finally
        {
            End(result);
        }
        // The status is written here only when the reply carries a stems array.
        if (result?["stems"] is JsonArray)
        {
            // Counts findings whose Id starts with "refstem:" (ordinal match). With no AutoMix in
            // the session, n is 0. For example, n = 1 shows "1 suggestion" and n = 3 shows "3
            // suggestions".
            int n = _vm.Session.AutoMix?.Findings.Count(f => f.Id.StartsWith("refstem:", StringComparison.Ordinal)) ?? 0;
            _status!.Text = n > 0
                ? $"Stems compared: {n} suggestion{(n == 1 ? "" : "s")} in Suggestions."
                : "Stems compared: each part is close to the reference's.";
        }
    }

    /// <summary>Adds one stem's picker row: a checkbox (in the mix or out), its role with the reason in its tip, the plane
    /// it aims at, a lock to pin its hand-made chain, and a button that keeps that chain for its role.</summary>
    private void AddStemRow(AutoMixStem stem, Dictionary<ulong, AutoMixChain> chainByTrack, AutoMixAnalysis analysis)
    {
        // True when chainByTrack has an entry for this track. It picks both the 🎧/✋ icon and the
        // help text.
        bool hearing = chainByTrack.ContainsKey(stem.TrackId);
        // The plane the plan aims the track at.
        AutoMixPlane? aimed = analysis.Plan.Moves.FirstOrDefault(m => m.TrackId == stem.TrackId)?.Plane;
        // Ticked unless the track is already in _excluded.
        CheckBox include = new() { IsChecked = !_excluded.Contains(stem.TrackId) };
        ToolTip.SetTip(include, "Untick to keep this track out of the mix");
        include.Click += (_, _) =>
        {
            // Ignores clicks raised while rows are being built.
            if (_building)
            {
                return;
            }
            if (include.IsChecked == true)
            {
                _excluded.Remove(stem.TrackId);
            }
            else
            {
                _excluded.Add(stem.TrackId);
            }
        };
        StackPanel name = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { include, new TextBlock { Text = stem.Name ?? "", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis } },
        };
        ComboBox role = new()
        {
            ItemsSource = AutoMixRoles.All.Select(AutoMixRoles.Name).ToArray(),
            SelectedIndex = AutoMixRoles.All.ToList().IndexOf(analysis.Roles[stem.TrackId]),
        };
        ToolTip.SetTip(role, analysis.RolesByUser.Contains(stem.TrackId) ? "The role you chose" : "The stem's guessed role");
        role.SelectionChanged += (_, _) =>
        {
            if (_building || role.SelectedIndex < 0)
            {
                return;
            }
            SetRole(stem.TrackId, AutoMixRoles.All[role.SelectedIndex]);
        };
        // Slot 0 is "Role default" and means no plane. Every other slot is one past its index in
        // AutoMixPlanes.All. For example, a plane at index 2 shows in slot 3. No move for the
        // track, or a null plane, shows slot 0.
        ComboBox planeBox = new() { ItemsSource = new[] { "Role default" }.Concat(AutoMixPlanes.All.Select(p => p.ToString())).ToArray(), SelectedIndex = aimed is AutoMixPlane pl ? AutoMixPlanes.All.ToList().IndexOf(pl) + 1 : 0 };
        ToolTip.SetTip(planeBox, "The plane this track aims at: its own pull, a director's chair to aim the heroes, or Neutral. Attach an indexed curve to steer the pull over time");
        planeBox.SelectionChanged += (_, _) =>
        {
            if (!_building && planeBox.SelectedIndex >= 0)
            {
                // Undoes the one-slot offset, and sends null for "Role default".
                SetPlane(stem.TrackId, planeBox.SelectedIndex == 0 ? null : AutoMixPlanes.All[planeBox.SelectedIndex - 1]);
            }
        };
        // Pins the track's hand-made chain, so Run & Apply uses exactly these devices until it is unlocked.
        CheckBox lockBox = new() { IsChecked = _vm.Session.Project.FindTrack(stem.TrackId)?.MixLocked == true, Content = "🔒", FontSize = 11, Padding = new Thickness(4, 1) };
        ToolTip.SetTip(lockBox, "Lock this track's hand-made chain: keep it as this song's chain for the role, and let Run & Apply use exactly these devices");
        lockBox.Click += (_, _) =>
        {
            if (!_building)
            {
                // Sends the box's new tick state, so a cleared box unlocks the track.
                _vm.Execute("automix.lockTrack", new JsonObject { ["trackId"] = stem.TrackId, ["locked"] = lockBox.IsChecked == true });
            }
        };
        Button saveChain = new() { Content = "Save chain", FontSize = 11, Padding = new Thickness(4, 1) };
        saveChain.Click += (_, _) =>
        {
            // Unlike the other handlers, this one has no _building check. On success the status
            // shows the device count read as an int. Otherwise it falls back to _vm.InfoText.
            JsonNode? saved = _vm.Execute("automix.saveRoleChain", new JsonObject { ["trackId"] = stem.TrackId });
            _status!.Text = saved?["devices"] is JsonNode devices
                ? $"Kept {(int)devices} devices as your {AutoMixRoles.Id(analysis.Roles[stem.TrackId])} chain."
                : _vm.InfoText;
        };
        // 🎧: a chain was read on the track as its role; ✋: the role came from the name or the signal.
        var heard = new TextBlock { Text = hearing ? "🎧" : "✋", VerticalAlignment = VerticalAlignment.Center };
        // Local helper that makes a small "?" whose tooltip carries the given text.
        Control Help(string text)
        {
            var help = new TextBlock { Text = "?", FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(help, text);
            return help;
        }
        // The seven column definitions match the seven cells in order: name, role, plane, lock,
        // icon, help, Save chain. Each cell sits in row 0 at its own column.
        _rows.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2.4*,*,1.1*,Auto,Auto,Auto,Auto"), ColumnSpacing = 6,
            Children = { SetCell(name, 0, 0), SetCell(role, 0, 1), SetCell(planeBox, 0, 2), SetCell(lockBox, 0, 3), SetCell(heard, 0, 4), SetCell(Help(hearing ? "The 🎧 column reports how the app heard this track: the devices it saw and the role it read from them." : "The 🎧 column is the app's read of the role. 🎧 means the chain on it was read as its role; ✋ means it was not, and the role came from the name or the signal instead. The chain comboBox picks a role's chain"), 0, 5), SetCell(saveChain, 0, 6) },
        });
    }
}
