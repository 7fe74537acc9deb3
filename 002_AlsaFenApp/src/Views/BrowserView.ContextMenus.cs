/*
 * Builds the browser's right-click menus and handles presses in the Places pane and the results
 * list, keeping the picture layout and Places width in step with the attached Browser view model.
 * Category presses lead to CategoryMenu, and result presses lead to ItemMenu, which adds TagMenu
 * and IntoProjectMenu for samples. Menu entries are built by Item, and actions that may throw
 * ArgumentException run through Try, which reports the error on the status line. OnItemPressed
 * clears _press on every press and sets _press, _pressItem and _pressPoint again when a left press
 * lands on a draggable result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;

namespace AlsaFen.App.Views;

public partial class BrowserView : UserControl
{
    /// <summary>
    /// Null when the view is not hosted in a Window, so every prompt below is skipped.
    /// </summary>
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    /// <summary>The Places width and the picture fitting follow a new browser (from OnDataContextChanged).</summary>
    private void OnBrowserAttached()
    {
        var browser = Browser;
        if (browser == null)
            return;
        // Only PlacesWidth changes re-apply the column width; other property notifications are
        // ignored.
        browser.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(BrowserViewModel.PlacesWidth))
                ApplyPlacesWidth();
        };
        ApplyPlacesWidth();
        // Posting at Background priority lets higher-priority work, such as layout, run first, so
        // FitPictures reads the list's updated bounds.
        browser.FitResultsShown += () => Dispatcher.UIThread.Post(FitPictures, DispatcherPriority.Background);
        FitPictures();
    }

    public void FocusSearch()
    {
        // Focusing and then selecting all lets typing replace the previous query.
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void ActivateSelected()
    {
        // Does nothing without a browser or when the selected item is not a BrowserItem.
        if (Browser is { } browser && ItemList.SelectedItem is BrowserItem item)
            browser.ActivateFromList(item);
    }

    /// The left-hand Places pane's width is held in the <see cref="BrowserViewModel"/>
    private void ApplyPlacesWidth()
    {
        // Column 0 of the browser grid is the Places pane.
        if (Browser is { } vm)
            BrowserColumns.ColumnDefinitions[0].Width = new GridLength(vm.PlacesWidth);
    }

    /// Sizes the picture view's tiles so that a whole number of them fills the list's width.
    private void FitPictures()
    {
        // Only the picture view uses a WrapPanel; in any other layout the tiles are left alone.
        if (ItemList.ItemsPanelRoot is not WrapPanel panel)
            return;
        var inner = ItemList.Bounds.Width - 14; // the list's vertical scrollbar
        // Narrower than 40 pixels, the list is too small to fit tiles, so the current sizes stay.
        if (inner < 40)
            return;
        const double targetTwix = 150, offsetTwix = 14;
        const double proportionality = 0.62, addedHeight = 44;
        // Example: a list 634 wide gives inner 620, columns (int)(620/150) = 4, width floor(620/4)
        // = 155, and height round((155−14)·0.62+44) = round(131.42) = 131.
        var columns = Math.Max(1, (int)(inner / targetTwix));
        var width = Math.Floor(inner / columns); // whole thumbnails filling the width
        var height = Math.Round((width - offsetTwix) * proportionality + addedHeight);
        // An unset (NaN) size is always assigned; otherwise a size is reassigned only if it moved
        // by more than half a pixel, so refits at the same size change nothing.
        if (double.IsNaN(panel.ItemWidth) || Math.Abs(panel.ItemWidth - width) > 0.5)
            panel.ItemWidth = width;
        if (double.IsNaN(panel.ItemHeight) || Math.Abs(panel.ItemHeight - height) > 0.5)
            panel.ItemHeight = height;
    }

    internal static MenuItem IntoProjectMenu(MainViewModel vm, string path)
    {
        var menu = new MenuItem { Header = "Into the Project" };
        // While stems are being separated, every entry in this submenu is disabled.
        var stems = vm.IsSeparatingStems;
        foreach (var (label, what, avail) in new[]
        {
            ("Deconstruct Track", "deconstruct", true),
            ("Separate Stems", "stems", true),
            ("Drums to Drum Rack (from the mix)", "drums", true),
            // It needs no stem separation, so it is offered even without the models installed.
            ("Drum Loop to Drum Rack", "drums-clip", false),
            ("Bass to MIDI (Psy Bass)", "bass", true),
            ("Chords to MIDI (Chord Track)", "chords", true),
        })
        {
            // avail marks entries that need stem separation. Example: when not separating and
            // CanSeparateStems is false, only "Drum Loop to Drum Rack" is enabled.
            var entry = new MenuItem { Header = label, IsEnabled = !stems && (!avail || vm.CanSeparateStems) };
            // Entries disabled for lack of stem separation show the session's reason as a tooltip.
            if (avail && !vm.CanSeparateStems)
                ToolTip.SetTip(entry, vm.Session.StemsUnavailableReason);
            // The action key string tells AnalyseBrowserFile what to do with the file at path.
            entry.Click += (_, _) => vm.AnalyseBrowserFile(path, what);
            menu.Items.Add(entry);
        }
        return menu;
    }

    /// Select a result's row, clearing any other selection
    private void SelectOnly(BrowserItem item)
    {
        // Clearing the multi-selection first leaves the given row as the only selected one.
        ItemList.SelectedItems?.Clear();
        ItemList.SelectedItem = item;
        ItemList.ScrollIntoView(item);
        // Forcing layout after scrolling gives the row a container to focus; without one, the list
        // itself takes focus.
        ItemList.UpdateLayout();
        (ItemList.ContainerFromItem(item) ?? (Control)ItemList).Focus();
    }

    private async Task AddFolderAsync()
    {
        if (Browser is not { } browser)
            return;
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        // Returns quietly when the platform cannot pick folders.
        if (provider is not { CanPickFolder: true })
            return;
        // Every picked folder with a local path becomes a sample place; folders without one are
        // skipped, and a cancelled picker adds nothing.
        foreach (var folder in await provider.OpenFolderPickerAsync(
                     new FolderPickerOpenOptions { Title = "Add Sample Folder", AllowMultiple = true }))
            if (folder.TryGetLocalPath() is { } path)
                browser.AddSamplePlace(path);
    }

    /// <summary>
    /// Wraps an action as a menu entry, optionally disabled.
    /// </summary>
    private static MenuItem Item(string header, Action action, bool enabled = true)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    private void OnCategoryPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Browser is not { } browser)
            return;
        // Walks up from the pressed visual to the first control whose DataContext is a
        // BrowserSection; null when the press is outside any section.
        var section = (e.Source as Avalonia.Visual)?.GetSelfAndVisualAncestors()
            .OfType<Control>().Select(c => c.DataContext).OfType<BrowserSection>().FirstOrDefault();
        // A press that is not a right-click only acts when it lands on the already open section.
        if (!e.GetCurrentPoint(CategoryList).Properties.IsRightButtonPressed)
        {
            // Clicking the open category returns to its folder root
            if (section != null && Equals(section, browser.Section))
                browser.ShowSectionRoot();
            return;
        }
        // Marking the press handled keeps the list from also acting on the right-click.
        e.Handled = true;
        CategoryMenu(browser, section).Open(CategoryList);
    }

    /// The Places-pane menu: a new Favorites group, renaming or deleting the pressed Favorites
    /// group, and adding sample folders or removing the pressed one.
    public ContextMenu CategoryMenu(BrowserViewModel browser, BrowserSection? section)
    {
        var menu = new ContextMenu();
        menu.Items.Add(Item("New Favorites Group…", async () =>
        {
            // A cancelled prompt yields null and creates nothing; Try reports an ArgumentException
            // from CreateGroup, for example for a rejected name.
            if (Owner is { } owner && await TextPrompt.ShowAsync(
                    owner, "New Favorites Group", "Name:", "New Group") is { } name)
                Try(() => browser.CreateGroup(name));
        }));
        // Rename and delete are offered only when the pressed section is a Favorites group with a
        // key.
        if (section?.Category == BrowserCategory.Favorites && section.Key is { } group)
        {
            menu.Items.Add(Item($"Rename “{group}”…", async () =>
            {
                if (Owner is { } owner && await TextPrompt.ShowAsync(
                        owner, "Rename Group", "Name:", group) is { } name)
                    Try(() => browser.RenameGroup(group, name));
            }));
            // Deletes at once, without a confirmation prompt.
            menu.Items.Add(Item($"Delete “{group}”", () => browser.DeleteGroup(group)));
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Add Sample Folder…", () => _ = AddFolderAsync()));
        // The menu label uses the section's Name, while removal uses its Key.
        if (section?.Category == BrowserCategory.Samples && section.Key is { } place)
            menu.Items.Add(Item($"Remove “{section.Name}” from Browser", () => browser.RemoveSamplePlace(place)));
        return menu;
    }

    /// The right-click menu for results rows. Right-clicking a row outside the current selection
    /// acts on that row alone, like a desktop icon view
    public ContextMenu ItemMenu(BrowserViewModel browser, BrowserItem item)
    {
        // A snapshot of the selection's BrowserItems; empty when nothing is selected.
        var selectedItems = ItemList.SelectedItems?.OfType<BrowserItem>().ToList() ?? [];
        if (!selectedItems.Contains(item))
            selectedItems = [item];
        var favorite = new MenuItem { Header = "Add to Favorites" };
        foreach (var group in browser.FavoriteGroups)
        {
            // Computed when the menu is built, so a selection change afterwards does not update
            // it.
            var allInGroup = selectedItems.All(i => browser.IsFavorite(i, group));
            var capturedGroup = group;
            var capturedItems = selectedItems;
            // A group holding every selected item is shown checked and disabled here
            var entry = Item(group, () =>
            {
                if (allInGroup)
                    browser.RemoveFavorites(capturedItems, capturedGroup);
                else
                    browser.AddFavorites(capturedItems, capturedGroup);
            }, !allInGroup);
            entry.ToggleType = MenuItemToggleType.CheckBox;
            entry.IsChecked = allInGroup;
            favorite.Items.Add(entry);
        }
        favorite.Items.Add(new Separator());
        favorite.Items.Add(Item("New Group…", async () =>
        {
            if (Owner is { } owner && await TextPrompt.ShowAsync(
                    owner, "New Favorites Group", "Name:", "New Group") is { } name)
                Try(() =>
                {
                    browser.CreateGroup(name);
                    // The selection is added under the trimmed name.
                    browser.AddFavorites(selectedItems, name.Trim());
                });
        }));
        var menu = new ContextMenu();
        menu.Items.Add(favorite);
        // Offered only while a Favorites group is being browsed, and it removes the selection from
        // that group.
        if (browser.Section is { Category: BrowserCategory.Favorites } section
            && section.Key is { } current)
            menu.Items.Add(Item($"Remove from “{current}”", () => browser.RemoveFavorites(selectedItems, current)));
        menu.Items.Add(new Separator());
        // Load or add is disabled for a missing device.
        if (item.IsDevice)
        {
            menu.Items.Add(Item(
                item.IsInstrument ? "Load on Selected Track" : "Add to Selected Track",
                () => browser.Activate(item), enabled: !item.Missing));
            if (browser.IsPluginSection)
            {
                menu.Items.Add(new Separator());
                // Flips the view model's PluginPictures flag; the check mark shows its value when
                // the menu is built.
                var pictures = Item("Plug-ins as Pictures", () => browser.PluginPictures = !browser.PluginPictures);
                pictures.ToggleType = MenuItemToggleType.CheckBox;
                pictures.IsChecked = browser.PluginPictures;
                menu.Items.Add(pictures);
            }
        }
        else if (item.Kind is BrowserItemKind.Sample or BrowserItemKind.Clip)
        {
            if (item.CanFindSimilar)
            {
                menu.Items.Add(Item("Find Similar Samples (≈)", () => browser.FindSimilar(item)));
                menu.Items.Add(Item("Find Samples That Fit", () => browser.FindFit(item)));
                menu.Items.Add(new Separator());
            }
            // Offered only for a sample with a path while a kick designer is shown.
            if (item is { Kind: BrowserItemKind.Sample, Path: { } samplePath }
                && browser.Owner.ShownKickDesigner() != null)
            {
                menu.Items.Add(Item("Deconstruct into Kick Designer",
                    () => browser.Owner.DeconstructBrowserSample(samplePath)));
                menu.Items.Add(new Separator());
            }
            if (item is { Kind: BrowserItemKind.Sample, Path: { } p })
                menu.Items.Add(IntoProjectMenu(browser.Owner, p));
            if (item.Kind == BrowserItemKind.Sample)
            {
                // Tags apply to the whole selection, while Preview and Insert act on the clicked
                // item alone.
                menu.Items.Add(TagMenu(browser, selectedItems));
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(Item("Preview", () => _ = browser.PreviewAsync(item)));
            menu.Items.Add(Item("Stop Preview", browser.StopPreview));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Insert into Project", () => browser.Activate(item)));
        }
        return menu;
    }

    /// The Tags submenu for the selected samples, with a reset to their automatic tags
    private MenuItem TagMenu(BrowserViewModel browser, IReadOnlyList<BrowserItem> items)
    {
        // Selected items that are not samples, or that have no path, are dropped.
        var paths = items.Where(i => i.Kind == BrowserItemKind.Sample && i.Path != null).Select(i => i.Path!).ToList();
        // One tag set per path, in the same order as paths.
        var all = paths.Select(browser.TagsOf).ToList();
        var tags = new MenuItem { Header = "Tags", Name = "SampleTagsMenu" };
        // The union of the selection's tags plus the first suggested categories; a tag is
        // checked when every selected sample has it
        foreach (var tag in all.SelectMany(t => t).Distinct(StringComparer.OrdinalIgnoreCase)
                     .Concat(SampleTags.Categories.Take(25))
                     .Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            // The Count check matters because All over an empty list would be true and would check
            // every tag.
            var isAll = all.Count > 0 && all.All(t => t.Contains(tag, StringComparer.OrdinalIgnoreCase));
            // The first list is added and the second removed, as "Add Tag…" also passes new tags
            // first.
            var entry = Item(tag, () => browser.TagSamples(paths, isAll ? [] : [tag], isAll ? [tag] : []));
            entry.ToggleType = MenuItemToggleType.CheckBox;
            entry.IsChecked = isAll;
            tags.Items.Add(entry);
        }
        tags.Items.Add(new Separator());
        tags.Items.Add(Item("Add Tag…", async () =>
        {
            if (Owner is { } owner && await TextPrompt.ShowAsync(
                    owner, "Add Tag", "Tags (comma-separated):") is { } text)
                Try(() => browser.TagSamples(paths, text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), []));
        }));
        // Enabled only when at least one selected path has edited tags in the TagStore.
        tags.Items.Add(Item("Reset to Automatic Tags", () => browser.ResetSampleTags(paths),
            paths.Any(browser.TagStore.HasEdits)));
        return tags;
    }

    /// Runs a menu action, showing an argument error in the status line rather than letting it
    /// escape the menu handler.
    private void Try(Action action)
    {
        try
        {
            // Only ArgumentException is caught; any other exception escapes.
            action();
        }
        catch (ArgumentException e)
        {
            (TopLevel.GetTopLevel(this)?.DataContext as MainViewModel)?.SetInfo(e.Message);
        }
    }

    /// Handles a press on a result: a right-click opens its menu, the expander and similarity
    /// gadgets act at once, and otherwise the press on a draggable result is recorded.
    private void OnItemPressed(object? sender, PointerPressedEventArgs e)
    {
        // Cleared first so that a press ending in a menu, a gadget or a non-draggable row leaves
        // no recorded press.
        _press = null;
        var item = (e.Source as Avalonia.Visual)?.GetSelfAndVisualAncestors()
            .OfType<Control>().Select(c => c.DataContext).OfType<BrowserItem>().FirstOrDefault();
        var point = e.GetCurrentPoint(ItemList);
        if (point.Properties.IsRightButtonPressed && item != null && Browser is { } rightBrowser)
        {
            // A pressed row outside the selection becomes selected before the menu is built, so the
            // menu reflects the pressed row; a row inside it keeps the whole selection.
            if (ItemList.SelectedItems?.Contains(item) != true)
                ItemList.SelectedItem = item;
            // Handled so the list does not act on the right-click itself.
            ItemMenu(rightBrowser, item).Open(ItemList);
            e.Handled = true;
            return;
        }
        // Presses with neither the right nor the left button do nothing more.
        if (!point.Properties.IsLeftButtonPressed)
            return;
        // An expandable row acts at once when the press lands inside a control of class
        // browserExpander.
        if (item is { CanExpand: true } && Browser is { } browser
            && (e.Source as Avalonia.Visual)?.GetSelfAndVisualAncestors().OfType<Control>()
                .Any(t => t.Classes.Contains("browserExpander")) == true)
        {
            // The key is read before toggling because the toggle replaces the rows.
            var key = item.ExpandKey;
            browser.ToggleExpanded(item);
            // toggling rebuilt the rows, so re-find the toggled row and select it
            if (browser.Items.FirstOrDefault(i => i.CanExpand && i.ExpandKey == key) is { } expanded)
                SelectOnly(expanded);
            e.Handled = true;
            return;
        }
        // A press inside a control of class browserSimilarity starts a similarity search for the
        // row.
        if (item is { CanFindSimilar: true } && Browser is { } similarTab
            && (e.Source as Avalonia.Visual)?.GetSelfAndVisualAncestors().OfType<Control>()
                .Any(t => t.Classes.Contains("browserSimilarity")) == true)
        {
            similarTab.FindSimilar(item);
            e.Handled = true;
            return;
        }
        // _pressItem is set for every other left press, even when no row was hit, but _press is
        // set only for samples, devices and clips.
        _pressItem = item;
        if (_pressItem is not { Kind:
            BrowserItemKind.Sample or BrowserItemKind.Device or
            BrowserItemKind.Clip })
            return;
        _press = e;
        // The press position in list coordinates, as the start point of a drag.
        _pressPoint = e.GetPosition(ItemList);
    }
}
