/*
 * Builds the context menu for a session track header, wiring each entry to a view-model command, a
 * track method or a dialog. Entries for inserting channels, scenes and templates always appear.
 * When no track is given, the menu stops after them. With a track, rename, duplicate, delete,
 * activation, solo and clip entries follow, each bound to that track's id.
 */
using System;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>Shared context menu for a session-view track header: the insert/destructive
/// track ops common to every mode.</summary>
public static class SessionTrackMenu
{
    public static ContextMenu Build(MainViewModel vm, TrackViewModel? track, Window owner)
    {
        var menu = new ContextMenu();
        // Each pair maps a menu label to the "type" value sent with track.create, so another
        // channel type needs only another pair.
        foreach (var (label, type) in new[]
            {
                ("Add MIDI Channel", "midi"), ("Add Audio Channel", "audio"),
                ("Add Return Channel", "return"), ("Add Group Channel", "group"),
            })
            menu.Items.Add(Item(label, () =>
            {
                // The header's track is selected before the create command runs; with a null track
                // only the command runs.
                track?.Select();
                vm.Execute("track.create", new JsonObject { ["type"] = type });
            }));
        menu.Items.Add(Item("Add Scene", () => vm.Execute("session.addScene", null)));
        menu.Items.Add(TemplateMenus.Insert(vm, () => track?.Select()));
        // A null track leaves just the insert entries, since every entry below needs a track id or
        // track methods.
        if (track == null) return menu;

        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Rename Channel…", async () =>
        {
            if (owner is not null
                && await TextPrompt.ShowAsync(owner, "Rename Channel", "Name:", track.Name) is { } n)
                track.Rename(n);
        }));
        menu.Items.Add(Item("Auto-Name Channel by Content", () => vm.AutoNameTrackByContentAsync(track.Id)));
        menu.Items.Add(Item("Duplicate Channel", () => vm.Execute("track.duplicate",
            new JsonObject { ["trackId"] = track.Id })));
        menu.Items.Add(TemplateMenus.SaveTracks(vm, track.Id, owner));
        menu.Items.Add(Item("Delete Channel", track.Delete));

        menu.Items.Add(new Separator());
        // Labels are read from Mute and Solo when the menu is built, so after a toggle the text is
        // current only once the menu is built again.
        menu.Items.Add(Item(track.Mute ? "Activate Channel" : "Deactivate Channel", track.ToggleActivator));
        menu.Items.Add(Item(track.Solo ? "Unsolo Channel" : "Solo Channel", () => track.ToggleSolo(false)));

        if (track.HasClips)
        {
            menu.Items.Add(Item("Stop Channel Clips", () => vm.Execute("session.stopTrack",
                new JsonObject { ["trackId"] = track.Id })));
            if (vm.TrackHasAudioClips(track.Id, true))
                menu.Items.Add(Item("Match Session Clip Levels (RMS)",
                    () => vm.MatchClipLevelsOnTrackAsync(track.Id, true)));
            // Clip list ops shared with the header button's column of buttons.
            foreach (var item in TrackHeaderView.RenderItems(track))
                menu.Items.Add(item);
        }

        if (owner is not null)
            menu.Items.Add(Item("Channel Settings…",
                () => ChannelEditorWindow.ShowFor(owner, vm, track)));
        return menu;
    }

    internal static MenuItem Item(string name, Action action)
    {
        var mi = new MenuItem { Header = name };
        // Sender and event args are ignored, so each action runs with no arguments.
        mi.Click += (_, _) => action();
        return mi;
    }
}
