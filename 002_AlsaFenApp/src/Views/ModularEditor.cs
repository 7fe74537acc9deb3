using Avalonia.Controls;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>The Modular device panel's doors to its patch editor and its patch generator.</summary>
public static class ModularEditor
{
    /// <summary>Opens (or brings forward) the patch editor of the panel's device.</summary>
    public static ModularEditorWindow Open(DeviceBoxViewModel box, Control anchor) =>
        ModularEditorWindow.ShowFor(TopLevel.GetTopLevel(anchor) as Window, box.Owner, box.TrackId, box.DeviceId);

    /// <summary>Closes the device's patch editor, if one is open.</summary>
    public static void Close(DeviceBoxViewModel box) =>
        ModularEditorWindow.CloseFor(box.Owner.Session, box.TrackId, box.DeviceId);

    /// <summary>The generate menu (one patch per category, "Another …" first) under the button.</summary>
    public static void Generate(DeviceBoxViewModel box, Control anchor)
    {
        var menu = new ContextMenu();
        ModularGenerateMenu.Fill(menu, box.Owner, box.TrackId, box.DeviceId);
        menu.Open(anchor);
    }
}
