namespace AlsaFen.App.Views;

using Avalonia;
using Avalonia.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Modular;

/// <summary>
/// The "Generate" submenu: one item per patch category, grouped by family
/// (subtractive, West Coast), headed by an "Another …" item for the last
/// generated category once something has been generated.
/// </summary>
public static class ModularGenerateMenu
{
    /// <summary>
    /// Static, so the last category is shared by every menu built in the process and survives
    /// closing and reopening the menu; it is null until the first generation succeeds.
    /// </summary>
    private static ModularPatchCategory? _last;

    /// <summary>
    /// Fill the menu with the "Another …" item (when there is a last category)
    /// and one item per category of each family.
    /// </summary>
    public static void Fill(ItemsControl menu, MainViewModel vm, ulong trackId, ulong deviceId)
    {
        void Near(ModularPatchCategory category, string? header = null)
        {
            // The "Another" item gets a fixed name, so at most one item named GenerateAnother
            // exists per fill; category items are named after the enum value.
            var item = new MenuItem { Header = header ?? ModularGenerator.Title(category), Name = header is null ? $"Generate{category}" : "GenerateAnother" };
            item.Click += (_, _) => Generate(vm, trackId, deviceId, category);
            menu.Items.Add(item);
        }
        if (_last is { } last)
        {
            Near(last, $"Another {ModularGenerator.Title(last)}");
            menu.Items.Add(new Separator());
        }
        menu.Items.Add(new MenuItem { Header = "Subtractive", IsEnabled = false });
        foreach (var category in ModularGenerator.Subtractive)
        {
            Near(category);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "West Coast", IsEnabled = false });
        foreach (var category in ModularGenerator.WestCoast)
        {
            Near(category);
        }
    }

    public static void Generate(MainViewModel vm, ulong trackId, ulong deviceId, ModularPatchCategory category)
    {
        try
        {
            var report = vm.Execute("modular.generatePatch", new System.Text.Json.Nodes.JsonObject { ["trackId"] = trackId, ["deviceId"] = deviceId, ["category"] = category.ToString() });
            // A null report means the command failed and the status line already says why.
            if (report is null) return;
            // Set only after a report comes back, so a command that fails leaves the previous
            // "Another" category in place.
            _last = category;
            vm.SetInfo($"Generated “{report["name"]}” ({ModularGenerator.Title(category)}, seed {report["seed"]}). Undo returns the patch before.");
        }
        catch (CommandException failure)
        {
            // Only CommandException is caught and shown in the status line; any other exception
            // propagates to the click handler.
            vm.SetInfo(failure.Message);
        }
    }
}
