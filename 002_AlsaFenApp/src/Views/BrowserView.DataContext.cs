/*
 * Mirrors the view model's section into the category list when the data context becomes a
 * BrowserViewModel, and refreshes it whenever the section, category or favorite groups change. A
 * change to the places width reapplies the layout width instead. Right-clicking the item list
 * builds a context menu over the selected samples for adding, toggling or clearing tags. Entries
 * that are not samples or lack a path are ignored, and no menu opens when none remain.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public partial class BrowserView : UserControl
{
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is BrowserViewModel browser)
        {
            void SyncSection()
            {
                // _syncing stays true only for the duration of this model-driven assignment to the
                // selection.
                _syncing = true;
                CategoryList.SelectedItem = browser.Section;
                _syncing = false;
            }

            void FocusFirstItem() => Dispatcher.UIThread.Post(() =>
            {
                ((Layoutable)ItemList).UpdateLayout();
                ((InputElement?)ItemList.ContainerFromIndex(0))?.Focus();
            }, DispatcherPriority.Loaded);

            SyncSection();
            browser.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName is nameof(BrowserViewModel.Section)
                    or nameof(BrowserViewModel.Category)
                    or nameof(BrowserViewModel.FavoriteGroups))
                    SyncSection();
                else if (args.PropertyName == nameof(BrowserViewModel.PlacesWidth))
                    ApplyPlacesWidth();
            };
        }
        // Runs on every data context change, including ones that are not a BrowserViewModel.
        OnBrowserAttached();
    }

    void OnItemContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (DataContext is not BrowserViewModel browser) return;

        var paths = ItemList.SelectedItems?
            .OfType<BrowserItem>()
            .Where(i => i.Kind == BrowserItemKind.Sample && i.Path is not null)
            .Select(i => i.Path!)
            .ToList();
        if (paths is not { Count: > 0 }) return;

        var flyout = new MenuFlyout();

        var countLabel = paths.Count == 1 ? "1 sample"
            : $"{paths.Count} samples";
        flyout.Items.Add(ActionItem($"Add tag to {countLabel}…", async () =>
        {
            if (Owner is not { } owner) return;
            // A null result leaves tags unchanged; otherwise the text is split on commas with
            // blanks trimmed and dropped, so "kick, ,loop" adds "kick" and "loop".
            var text = await TextPrompt.ShowAsync(owner, "Add Tag", "Tags (comma-separated):");
            if (text is not null)
                Try(() => browser.TagSamples(paths, text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), Array.Empty<string>()));
        }));

        var tagLists = paths.Select(browser.TagsOf).ToList();
        // Comparison ignores case, so "Drum" and "drum" yield a single menu entry.
        var tags = tagLists.SelectMany(t => t).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (tags.Count > 0)
        {
            flyout.Items.Add(new Separator());
            foreach (var tag in tags)
            {
                // A tag held by every selected sample is offered for removal, otherwise for adding
                // to all; with samples tagged {drum} and {drum, loop}, "drum" gets Remove and
                // "loop" gets Add to all.
                var all = tagLists.All(t => t.Contains(tag, StringComparer.OrdinalIgnoreCase));
                flyout.Items.Add(ActionItem(all ? $"Remove “{tag}”" : $"Add “{tag}” to all", () =>
                    browser.TagSamples(paths, all ? Array.Empty<string>() : [tag], all ? [tag] : Array.Empty<string>())));
            }
        }

        flyout.Items.Add(new Separator());
        flyout.Items.Add(ActionItem("Clear tags", () => browser.ResetSampleTags(paths)));

        if (flyout.Items.Count > 0)
            flyout.ShowAt((Control)sender!);
    }

    /// <summary>
    /// Each menu action runs through Try when its item is clicked.
    /// </summary>
    MenuItem ActionItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => Try(action);
        return item;
    }
}
