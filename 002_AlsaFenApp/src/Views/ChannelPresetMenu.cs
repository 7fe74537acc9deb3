using System.Globalization;
using Avalonia.Controls;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Views;

/// <summary>
/// The “channel editor preset” context menu: a Load submenu of session presets, a Factory submenu,
/// Save / Save as Default…, the “Default for New Channels” submenu (None plus every preset), and Delete.
///
/// It reads the session preset list, and every action maps onto the shared `channel.*Preset` commands.
/// </summary>
public static class ChannelPresetMenu
{
    /// <summary>Builds the menu for <paramref name="trackId"/>’s channel. The caller sets it as the context menu.</summary>
    public static ContextMenu Build(Window owner, MainViewModel vm, ulong trackId)
    {
        // The list and default name are read once here, so the menu shows the store as it was when
        // built; rebuild it to see later saves or deletes.
        ChannelPresetStore store = vm.Session.ChannelPresets;
        IReadOnlyList<string> names = store.List();
        string? defaultName = store.DefaultName;

        var menu = new ContextMenu();

        // An empty list disables the submenu rather than leaving it without items.
        var load = new MenuItem { Header = "Load Preset", IsEnabled = names.Count > 0 };
        foreach (string name in names)
        {
            // The suffix only changes the label; the command still gets the bare name, because the
            // lambda captures `name`, not the header.
            load.Items.Add(Item(name == defaultName ? name + " (default)" : name,
                () => vm.Execute("channel.loadPreset", new() { ["trackId"] = trackId, ["name"] = name })));
        }

        menu.Items.Add(load);

        // The factory strip: a submenu per channel role (Drums / Drum Bus / Music / …), each preset timed for this
        // project’s tempo. (They are not in the session list, so they do not appear in the Default for New Channels
        // menu below.)
        var factory = new MenuItem { Header = "Factory Strip (Key · Project Tempo)" };
        // A disabled first item that only shows the tempo; "0.##" with the invariant culture turns
        // 120.5 into "120.5" and 120 into "120", whatever the user's locale.
        factory.Items.Add(new MenuItem { Header = $"Timed to {vm.Session.PresetTempo.ToString("0.##", CultureInfo.InvariantCulture)} BPM", IsEnabled = false });
        foreach (IGrouping<string, FactoryChannelPresets.Preset> role in FactoryChannelPresets.All.GroupBy(p => p.Role))
        {
            // A role group whose every key is a non-tonal one-shot (Drums, Drum Bus) reads flat; everything else gets a
            // per-role submenu.
            if (role.All(p => p.Key < 0))
            {
                foreach (FactoryChannelPresets.Preset preset in role)
                {
                    factory.Items.Add(FactoryItem(vm, trackId, preset));
                }
            }
            else
            {
                var group = new MenuItem { Header = role.Key };
                foreach (FactoryChannelPresets.Preset preset in role)
                {
                    group.Items.Add(FactoryItem(vm, trackId, preset));
                }

                factory.Items.Add(group);
            }
        }

        menu.Items.Add(factory);

        // Fire-and-forget: the click handler cannot await, so the returned task is discarded.
        menu.Items.Add(Item("Save Preset…", () => _ = SaveAsync(owner, vm, trackId, makeDefault: false)));
        menu.Items.Add(Item("Save as Default for New Channels…", () => _ = SaveAsync(owner, vm, trackId, makeDefault: true)));
        menu.Items.Add(new Separator());

        var defaultMenu = new MenuItem { Header = "Default for New Channels" };
        // A null argument clears the default, and the check mark sits on None only when no default
        // is set.
        defaultMenu.Items.Add(Item("None", () => vm.Execute("channel.setDefaultPreset", null), check: defaultName is null));
        foreach (string name in names)
        {
            defaultMenu.Items.Add(Item(name, () => vm.Execute("channel.setDefaultPreset", new() { ["name"] = name }),
                check: name == defaultName));
        }

        menu.Items.Add(defaultMenu);

        var delete = new MenuItem { Header = "Delete Preset", IsEnabled = names.Count > 0 };
        foreach (string name in names)
        {
            delete.Items.Add(Item(name, () => vm.Execute("channel.deletePreset", new() { ["name"] = name })));
        }

        menu.Items.Add(delete);

        return menu;
    }

    private static async Task SaveAsync(Window owner, MainViewModel vm, ulong trackId, bool makeDefault)
    {
        // Save as Default suggests "Default"; a plain save suggests the current default's name, or
        // "New Preset" when none is set.
        string suggested = makeDefault ? "Default" : vm.Session.ChannelPresets.DefaultName ?? "New Preset";
        string? name = await TextPrompt.ShowAsync(owner, makeDefault ? "Default Channel Preset" : "Save Channel Preset", "Name:", suggested);
        // Null means the prompt was cancelled, so nothing is saved and no message is shown.
        if (name is null)
        {
            return;
        }

        var p = new System.Text.Json.Nodes.JsonObject { ["trackId"] = trackId, ["name"] = name, ["default"] = makeDefault };
        // The status text is set when the command returns a result or the trimmed name now exists
        // in the store, so a save is reported even when Execute returns null.
        if (vm.Execute("channel.savePreset", p) is not null || vm.Session.ChannelPresets.Exists(name.Trim()))
        {
            vm.InfoText = makeDefault ? $"Saved “{name.Trim()}”; new channels start with it." : $"Saved channel preset “{name.Trim()}”.";
        }
    }

    /// <summary>
    /// Shared with other menus; `check` only shows the check icon and does not toggle anything.
    /// </summary>
    internal static MenuItem Item(string header, Action action, bool check = false)
    {
        var item = new MenuItem { Header = header, Icon = check ? Icons.Check() : null };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>One factory-preset item, headed by the preset's name, loading it on click.</summary>
    private static MenuItem FactoryItem(MainViewModel vm, ulong trackId, FactoryChannelPresets.Preset preset) =>
        Item(preset.Name, () => vm.Execute("channel.loadFactoryPreset",
            new System.Text.Json.Nodes.JsonObject { ["trackId"] = trackId, ["id"] = preset.Id }));
}
