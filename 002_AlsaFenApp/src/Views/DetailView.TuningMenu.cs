/*
 * Builds the clip toolbar's Tuning context menu and a MIDI track's Tuning Retune submenu. Each
 * choice becomes a named command sent through the view model's Execute with a JSON argument
 * object, so the menus never change the project themselves. The checked item is read from the
 * session once, when the menu is built, so a menu has to be rebuilt to show a later change. Import
 * and Concert Pitch open a picker or a prompt over an owner window and are disabled without one.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>
/// The clip toolbar's Tuning menu: standard tuning, the factory tunings by category (tuning.set),
/// importing a Scala file (tuning.importScala) and the concert pitch (tuning.setConcertPitch).
/// The project's current tuning is checked.
/// </summary>
internal static class TuningMenu
{
    public static ContextMenu Build(MainViewModel vm, Window? owner)
    {
        var menu = new ContextMenu();
        // Captured once for the whole menu; null stands for standard tuning and checks the
        // Standard item.
        var current = vm.Session.ProjectTuning;

        // Local factory for one radio item: a click sends tuning.set with the id, while the check
        // mark comes only from the caller's comparison.
        MenuItem Choice(string header, string id, bool isChecked)
        {
            var item = new MenuItem { Header = header, ToggleType = MenuItemToggleType.Radio, IsChecked = isChecked };
            item.Click += (_, _) => vm.Execute("tuning.set", new JsonObject { ["id"] = id });
            return item;
        }

        menu.Items.Add(Choice("Standard (12-TET, A4 = 440 Hz)", "standard", current is null));
        // GroupBy keeps categories in the order of their first entry in FactoryTunings.All, one
        // submenu per category.
        foreach (var group in FactoryTunings.All.GroupBy(e => e.Category))
        {
            var sub = new MenuItem { Header = group.Key };
            // A factory entry is checked by comparing tuning names, not ids, so every entry whose
            // name equals the project tuning's name is checked.
            foreach (var entry in group)
                sub.Items.Add(Choice(entry.Tuning.Name, entry.Id, current is not null && current.Name == entry.Tuning.Name));
            menu.Items.Add(sub);
        }
        menu.Items.Add(new Separator());

        // Disabled without an owner, because the file picker comes from the owner's storage
        // provider.
        var import = new MenuItem { Header = "Import Scala Tuning…", IsEnabled = owner is not null };
        import.Click += async (_, _) =>
        {
            if (owner is null) return;
            var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Scala Tuning",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("Scala scale") { Patterns = ["*.scl"] }],
            });
            // The list pattern matches exactly one picked file that also has a local path; a
            // cancelled picker returns an empty list, so nothing is sent.
            if (files is [{ } file] && file.TryGetLocalPath() is { } path)
                vm.Execute("tuning.importScala", new JsonObject { ["path"] = path });
        };
        menu.Items.Add(import);

        // Shows the current concert A, 440 under standard tuning, with up to two decimals in
        // invariant format: 442.5 reads "442.5 Hz", 440 reads "440 Hz".
        var pitch = new MenuItem
        {
            Header = $"Concert Pitch ({(current?.ConcertA ?? 440).ToString("0.##", CultureInfo.InvariantCulture)} Hz)…",
            IsEnabled = owner is not null,
        };
        pitch.Click += async (_, _) =>
        {
            if (owner is null) return;
            var text = await TextPrompt.ShowAsync(owner, "Concert Pitch", "A4 in Hz",
                (current?.ConcertA ?? 440).ToString("0.##", CultureInfo.InvariantCulture));
            // A null answer means the prompt was cancelled, so nothing is sent and no hint is
            // shown.
            if (text is null) return;
            // Commas become points before the invariant parse, so "432,5" is read as 432.5; text
            // that still fails to parse shows a hint instead of a command.
            if (double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var hz))
                vm.Execute("tuning.setConcertPitch", new JsonObject { ["hz"] = hz });
            else
                vm.SetInfo("Enter the concert pitch in Hz, for example 440.");
        };
        menu.Items.Add(pitch);
        return menu;
    }

    /// <summary>A MIDI track's Tuning Retune submenu: how its plug-in or External Instrument plays
    /// the project tuning (off, MPE with a channel per note, or pitch bend on one channel).</summary>
    public static MenuItem Retune(MainViewModel vm, ulong trackId)
    {
        // A track that cannot be found reads as Off, which checks the Off item.
        var current = vm.Session.Project.FindTrack(trackId)?.TuningRetune ?? TuningRetune.Off;
        var menu = new MenuItem { Header = "Tuning Retune" };
        // Each tuple pairs a header, the mode string the command takes and the enum value that
        // decides the check mark.
        foreach (var (header, mode, value) in new[]
                 {
                     ("Off", "off", TuningRetune.Off),
                     ("MPE (a channel per note)", "mpe", TuningRetune.Mpe),
                     ("Pitch Bend (one channel)", "pitchbend", TuningRetune.PitchBend),
                 })
        {
            var item = new MenuItem { Header = header, ToggleType = MenuItemToggleType.Radio, IsChecked = current == value };
            item.Click += (_, _) => vm.Execute("track.setTuningRetune", new JsonObject { ["trackId"] = trackId, ["mode"] = mode });
            menu.Items.Add(item);
        }
        return menu;
    }
}
