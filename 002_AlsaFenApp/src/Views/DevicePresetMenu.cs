using System.Linq;
using Avalonia.Controls;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Views;

/// <summary>
/// Factory for constructing the DevicePreset context menu on DeviceBox header icons.
/// </summary>
public static class DevicePresetMenu
{
    /// <summary>
    /// Constructs a ContextMenu instance populated with categorized native presets,
    /// custom user snapshots, preset management actions and the hot-swap entry.
    /// </summary>
    /// <param name="owner">The parent window used for native modal dialog ownership and focus routing.</param>
    /// <param name="box">The device box view model instantiating the context menu.</param>
    /// <returns>A detached, attach-ready ContextMenu instance.</returns>
    public static ContextMenu Build(Window owner, DeviceBoxViewModel box)
    {
        var menu = new ContextMenu();

        // 1. Bundled native presets organized by category groups
        var bundled = box.Presets.Where(p => !p.IsUser);
        // GroupBy keeps groups in the order each category first shows up in Presets, so submenus
        // follow the source list order.
        foreach (var group in bundled.GroupBy(p => p.Category))
        {
            var sub = new MenuItem { Header = group.Key };
            foreach (var preset in group)
            {
                sub.Items.Add(MakePresetItem(preset));
            }
            menu.Items.Add(sub);
        }

        // 2. Custom user snapshots grouped at the bottom
        var userPresets = box.Presets.Where(p => p.IsUser).ToList();
        if (userPresets.Count > 0)
        {
            // The separator goes in only when factory groups sit above, so a device with only user
            // presets doesn't get a leading divider.
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
            foreach (var preset in userPresets)
            {
                menu.Items.Add(MakePresetItem(preset));
            }
        }

        // This separator only appears when presets are listed, so the menu never opens with a bare
        // divider above Save.
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());

        // 3. Always-present controls
        var save = new MenuItem { Header = "Save Preset…" };
        save.Click += async (_, _) =>
        {
            var name = await TextPrompt.ShowAsync(owner, $"Save {DeviceTypeName(box)} Preset", "Name:", box.Name);
            // A null name means the prompt was cancelled; a null result from SavePreset means
            // nothing was saved, so no message is shown.
            if (name == null) return;
            if (box.SavePreset(name) != null)
                box.Owner.InfoText = $"Saved preset “{name.Trim()}”. It is listed under the device in the browser.";
        };
        menu.Items.Add(save);

        var tempo = box.TempoPreset;
        if (tempo != null)
        {
            var resync = new MenuItem
            {
                Header = $"Re-sync “{tempo.Name}” to Tempo ({box.Owner.Session.PresetTempoHint(tempo)})",
            };
            resync.Click += (_, _) => box.ResyncTempo();
            menu.Items.Add(resync);
        }
        if (userPresets.Count > 0)
        {
            var delete = new MenuItem { Header = "Delete Preset" };
            foreach (var preset in userPresets)
            {
                var item = new MenuItem { Header = preset.Name };
                // Deletion uses the preset Id rather than the name, because user presets can share
                // a name.
                item.Click += (_, _) => box.DeletePreset(preset.Id);
                delete.Items.Add(item);
            }
            menu.Items.Add(delete);
        }
        var hotSwap = new MenuItem { Header = "Browse Presets (Hot-Swap)" };
        hotSwap.Click += (_, _) =>
        {
            // Drum racks have no sample hot-swap, so device-swap mode is armed first to make the
            // click open the browser at once instead of needing a second click.
            if (box.IsDrumRack && !box.IsHotSwap) box.ToggleHotSwap(); // arms device-swap mode
            if (box.IsSampleHotSwap || box.IsHotSwap)
            {
                // Hot-swap mode: open the browser straight to presets; clicking one
                // replaces this device in place instead of inserting a copy.
                box.Owner.ShowBrowser = true;
                box.Owner.Browser.ShowPresets(box.Type);
            }
            else
            {
                // With neither hot-swap mode armed, the first click only arms device swap; the
                // browser opens on the next click.
                box.ToggleHotSwap();
            }
        };
        menu.Items.Add(hotSwap);

        return menu;

        MenuItem MakePresetItem(DevicePreset preset)
        {
            var hint = box.Owner.Session.PresetTempoHint(preset);
            var item = new MenuItem
            {
                Header = hint == null ? preset.Name : $"{preset.Name} — {hint}",
                Icon = preset.Name == box.Name ? Icons.Check() : null,
            };
            item.Click += (_, _) => box.ApplyPreset(preset.Id);
            return item;
        }
    }

    private static string DeviceTypeName(DeviceBoxViewModel box) => DeviceTypes.DefaultName(box.Type);
}
