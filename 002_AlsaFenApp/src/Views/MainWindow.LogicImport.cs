using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;
using AlsaFen.Core.Interchange;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window
{
    /// <summary>Builds one track header.</summary>
    private static readonly FuncDataTemplate<object?> TrackHeaderTemplate = new((_, _) => new TrackHeaderView());

    /// <summary>
    /// Imports a Logic project. Without a path, a folder is browsed for. A folder holding several Logic
    /// projects, or a project holding several alternatives, asks which one among the five most recent.
    /// </summary>
    private async Task ImportLogicProjectAsync(string? path, bool confirmed)
    {
        if (ViewModel == null) return;
        if (path == null)
        {
            var folder = await HostWindow.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = "Import Logic Project", AllowMultiple = false });
            string? chosen = folder.Count == 0 ? null : folder[0].TryGetLocalPath();
            if (chosen == null) return;
            path = chosen;
        }

        // With no package found, path stays as given and goes on to the alternatives check
        // unchanged.
        var packages = LogicProjectReader.PackagesIn(path);
        if (packages.Count > 1)
        {
            string[] names = packages.Take(5).Select(p => Path.GetFileNameWithoutExtension(p)).ToArray();
            // For example, with 8 packages this reads " The 5 most recent of 8 are shown."
            string more = packages.Count > names.Length ? $" The {names.Length} most recent of {packages.Count} are shown." : "";
            string? pick = await MessageDialog.ShowAsync(HostWindow, "Import Logic Project",
                $"This folder holds several Logic projects. Which one?{more}", [.. names, "Cancel"]);
            // The dialog returns the chosen label, so its index in names matches packages because
            // names keeps the packages order. Packages are taken as already sorted newest first.
            int i = Array.IndexOf(names, pick);
            if (i < 0) return;                                   // Cancel (or a bare close)
            path = packages[i];
        }
        else if (packages.Count == 1)
            path = packages[0];

        // One project package can hold several project alternatives: ask which one was meant.
        string? chosenAlternative = null;
        var alternatives = LogicProjectReader.Alternatives(path);
        if (alternatives.Count > 1)
        {
            var newest = alternatives.OrderByDescending(a => a.SavedUtc).Take(5).ToList();
            // Distinct can make names shorter than newest, while the count shown in the message
            // still counts newest.
            string[] names = newest.Select(a => a.Name).Distinct().ToArray();
            string more = alternatives.Count > newest.Count ? $" The {newest.Count} most recent of {alternatives.Count} are shown." : "";
            string? pick = await MessageDialog.ShowAsync(HostWindow, "Import Logic Project",
                $"“{Path.GetFileNameWithoutExtension(path)}” has several project alternatives. Which one?{more}", [.. names, "Cancel"]);
            // A null pick or the Cancel label is not in names, so either one ends the import here.
            if (pick == null || Array.IndexOf(names, pick) < 0) return;   // Cancel (or a bare close)
            // Names were de-duplicated, so a repeated name resolves to the first match in newest
            // order, which is the most recently saved alternative with that name.
            chosenAlternative = newest.First(a => a.Name == pick).Folder;
        }

        // The alternative option is sent only when one was chosen, so a single-alternative project
        // imports without it.
        await ImportProjectFileAsync(path, "Import Logic Project", "Logic Pro project", "*.logicx", "project.importLogic", confirmed,
            chosenAlternative != null ? new JsonObject { ["alternative"] = chosenAlternative } : null, null);
    }
}
