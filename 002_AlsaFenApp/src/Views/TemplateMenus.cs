using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Views;

/// <summary>Track template menu pieces: the "Save as Track Template" item for one or many
/// tracks, and the Insert Track Template submenu.</summary>
public static class TemplateMenus
{
    /// <summary>Save-as menu item for the given track (or, when it is part of a selection,
    /// for the whole selection). Asks for a name first.</summary>
    public static MenuItem SaveTracks(MainViewModel vm, ulong trackId, Window? owner)
    {
        // Without an owner window the name dialog cannot be shown, so the item starts disabled.
        MenuItem menuItem = new()
        {
            Header = "Save as Track Template…",
            IsEnabled = owner is not null,
        };
        menuItem.Click += async (_, _) =>
        {
            // Clicking a track inside the selection saves the whole selection; clicking any other
            // track saves only that one.
            var selected = vm.SelectedTrackIds.Contains(trackId) ? vm.SelectedTrackIds :
                           [trackId];
            // The first chosen track's name is the suggested template name, with "Track" when the
            // lookup finds nothing.
            var suggest = vm.Session.Project.FindTrack(selected[0])?.Name ?? "Track";
            if (owner is not { } host) return;
            var choice = await TemplateSaveDialog.ShowAsync(
                host, "Save as Track Template", suggest, project: false);
            // A null choice means the dialog was cancelled or closed, so nothing is saved.
            if (choice is null) return;
            // Ids are narrowed from ulong to int for the JSON array, so an id above int.MaxValue
            // would not keep its value.
            if (vm.Execute("template.saveTracks", new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = choice.Name,
                ["includeClips"] = choice.IncludeClips,
                ["trackIds"] =
                    new System.Text.Json.Nodes.JsonArray(
                        selected.Select(id => (System.Text.Json.Nodes.JsonNode)(int)id).ToArray()),
            }) is not null)
            {
                // A non-null result from Execute counts as success; only then is the browser
                // refreshed to list the new template.
                vm.InfoText = $"Saved track template “{choice.Name}”";
                vm.Browser.Refresh();
            }
        };
        return menuItem;
    }

    /// <summary>Insert Track Template submenu. <paramref name="before"/> runs before a
    /// template is inserted.</summary>
    public static MenuItem Insert(MainViewModel vm, System.Action? before = null)
    {
        MenuItem root = new() { Header = "Insert Track Template" };
        // The list is read once, when the submenu is built, so templates saved later appear only
        // in a newly built menu.
        var templates = vm.Session.ListTemplates(TemplateKind.Track);
        foreach (var template in templates)
        {
            MenuItem item = new() { Header = template.Name };
            ToolTip.SetTip(item, Describe(template));
            item.Click += (_, _) =>
            {
                // The callback runs before the insert command on every click.
                before?.Invoke();
                vm.Execute("template.insertTracks", new System.Text.Json.Nodes.JsonObject
                    { ["id"] = template.Id });
            };
            root.Items.Add(item);
        }
        // An empty library gets a disabled placeholder so the submenu is never empty.
        if (templates.Count == 0)
            root.Items.Add(new MenuItem { Header = "(no track templates)", IsEnabled = false });
        return root;
    }

    /// <summary>One-line description for a library entry's tooltip.</summary>
    public static string Describe(TemplateInfo template) =>
        $"{(template.Description.Length > 0 ? template.Description + "\n" : "")}" +
        $"{template.Tracks} track{(template.Tracks == 1 ? "" : "s")}" +
        $"{(template.IncludesClips ? ", with clips" : "")}" +
        $"{(template.IsFactory ? " · Factory" : "")}";
}
