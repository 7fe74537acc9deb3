using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public partial class BrowserView : UserControl
{
    private PointerPressedEventArgs? _press;
    private BrowserItem? _pressItem;
    private Point _pressPoint;
    private bool _syncing;

    public BrowserView()
    {
        InitializeComponent();

        // Accept only library clips as drops; other drags are left unhandled.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Drags without a library clip keep their default effect and stay unhandled, so other
            // drop targets can still take them.
            if (e.DataTransfer.TryGetValue(DragFormats.LibraryClip) is null) return;
            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
        });
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (Browser is null
                || e.DataTransfer.TryGetValue(DragFormats.LibraryClip) is not { } clip) return;
            // The drop target is resolved from the visual under the pointer upward, so the nearest
            // folder row wins over the section that contains it.
            var dirs = (e.Source as Visual)?.GetSelfAndVisualAncestors()
                .OfType<Control>().ToArray() ?? [];
            // Over a folder item → into it; otherwise into the Samples
            // section's folder (none when neither is under the pointer).
            var folder = dirs.Select(c => c.DataContext).OfType<BrowserItem>()
                .FirstOrDefault(i => i.Kind is BrowserItemKind.Folder or BrowserItemKind.Parent)?.Path
                ?? dirs.Select(c => c.DataContext).OfType<BrowserSection>()
                    .FirstOrDefault(s => s.Category == BrowserCategory.Samples)?.Key;
            // Ctrl during the drop is passed on as a flag. The save is not awaited, so the drop
            // completes at once.
            _ = Browser.SaveClipAsync(clip, folder, e.KeyModifiers.HasFlag(KeyModifiers.Control));
            e.Handled = true;
        });
        CategoryList.SelectionChanged += (_, _) =>
        {
            // _syncing suppresses this handler while the selection is being set from code, so the
            // view model's Section is not written back to itself.
            if (!_syncing && Browser is { } b && CategoryList.SelectedItem is BrowserSection s)
                b.Section = s;
        };
        CategoryList.AddHandler(PointerPressedEvent, OnCategoryPressed, RoutingStrategies.Tunnel);
        ClearSearchButton.Click += (_, _) => Browser?.ClearSearch();
        ClearSimilarityButton.Click += (_, _) => Browser?.ClearSimilarity();
        FitToggleButton.Click += (_, _) => Browser?.ToggleFit();

        // Tag filter chips (above the search bar). Toggling a chip reruns the
        // query live.
        TagChipList.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (Browser is { } b && e.Source is Control { DataContext: TagChip chip })
            {
                b.ToggleTag(chip.Tag);
                e.Handled = true;
            }
        });
        // Count the chips that don't fit on one line each time the row's
        // layout runs (window resize included) — the flyout lists the rest.
        TagChipList.LayoutUpdated += (_, _) => UpdateMoreTags();
        MoreTagsButton.Click += (_, _) => ShowMoreTags();

        // Keyboard: Esc clears the search, tag filter and similarity
        // reference; ↓/↑ move the list selection and focus the list; Enter
        // activates the selection (the first row when nothing is selected).
        SearchBox.KeyDown += (_, e) =>
        {
            // Esc is handled only when there is something to clear; otherwise it is left for other
            // handlers.
            if (e.Key == Key.Escape && Browser is { } b
                && (b.HasSearch || b.IsSimilarityActive || b.TagFilter.Count > 0))
            {
                // Esc clears the text query, the similarity reference and
                // any tag filter.
                b.ClearSearch();
                b.ClearSimilarity();
                // SetTagFilter is called only when a filter exists, which avoids an extra query
                // rerun.
                if (b.TagFilter.Count > 0) b.SetTagFilter([]);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Down)
            {
                // Step the selection, then focus the selected row (or the
                // list when the row has no container yet).
                if (ItemList.ItemCount > 0)
                {
                    NavigateDown();
                    // The container can be null when the row is virtualised out of view, so focus
                    // falls back to the list itself.
                    if (ItemList.ContainerFromIndex(ItemList.SelectedIndex) is { } c)
                        c.Focus();
                    else
                        ItemList.Focus();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Up)
            {
                // At index 0 ↑ does nothing here; from the list, ↑ on the top row hands focus back
                // to the search box.
                if (ItemList.ItemCount > 0 && ItemList.SelectedIndex > 0)
                {
                    NavigateUp();
                    if (ItemList.ContainerFromIndex(ItemList.SelectedIndex) is { } c)
                        c.Focus();
                    else
                        ItemList.Focus();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Enter)
            {
                // Enter with nothing selected picks the first row, so typing and then pressing
                // Enter opens the top match.
                if (ItemList.SelectedItem is null && ItemList.ItemCount > 0)
                    ItemList.SelectedIndex = 0;
                ActivateSelected();
                e.Handled = true;
            }
        };
        PlayStopPreviewButton.Click += (_, _) =>
        {
            if (Browser is not { } b) return;
            // The button toggles: while a preview plays it only stops it, and otherwise it
            // previews only when a sample row is selected.
            if (b.IsPreviewPlaying)
            {
                b.StopPreview();
                return;
            }
            if (ItemList.SelectedItem is BrowserItem { Kind: BrowserItemKind.Sample } item)
                _ = b.PreviewAsync(item);
        };
        PreviewLoopButton.Click += (_, _) =>
        {
            if (Browser is { } b) b.PreviewLoop = !b.PreviewLoop;
        };
        PreviewButton.Click += (_, _) =>
        {
            if (Browser is { } b) b.AutoPreview = !b.AutoPreview;
        };
        RescanButton.Click += (_, _) => Browser?.Rescan(true);
        PicturesButton.Click += (_, _) =>
        {
            if (Browser is { } b) b.PluginPictures = !b.PluginPictures;
        };
        GroupByMakerButton.Click += (_, _) =>
        {
            if (Browser is { } b) b.PluginsByCategory = false;
        };
        GroupByCategoryButton.Click += (_, _) =>
        {
            if (Browser is { } b) b.PluginsByCategory = true;
        };
        ItemList.LayoutUpdated += (_, _) => FitPictures();
        AddFolderButton.Click += async (_, _) => await AddFolderAsync();
        ItemList.DoubleTapped += (_, _) => ActivateSelected();
        ItemList.SelectionChanged += (_, _) =>
        {
            // Only plugin rows react to plain selection; samples wait for an explicit preview or
            // activation.
            if (Browser is { } b
                && ItemList.SelectedItem is BrowserItem { Kind: BrowserItemKind.Device or BrowserItemKind.VendorParent } item)
                _ = b.SelectAsync(item);
        };
        ItemList.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                ActivateSelected();
                e.Handled = true;
                return;
            }
            // This runs before the list moves its selection, so index 0 still means the top row.
            if (e.Key == Key.Up && ItemList.SelectedIndex == 0)
            {
                // Top row: hand focus back to the search box above the list.
                SearchBox.Focus();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Space && Browser is { } b
                && ItemList.SelectedItem is BrowserItem { Kind: BrowserItemKind.Sample } sample)
            {
                if (b.IsPreviewPlaying) b.StopPreview();
                else _ = b.PreviewAsync(sample);
                e.Handled = true;
            }
        };
        // ←/→ on the selected row, tunnelled so they run before the list's
        // own key handling. → expands the row, or steps onto its first child
        // when it is already open; ← collapses it, or collapses its parent
        // when there is nothing to collapse. Afterwards the row with the
        // same expand key is selected again.
        ItemList.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Modified arrows and rows that aren't BrowserItems fall through to the list's default
            // handling.
            if (e.Key is not (Key.Left or Key.Right)
                || e.KeyModifiers != KeyModifiers.None
                || Browser is not { } b
                || ItemList.SelectedItem is not BrowserItem item)
                return;

            var target = item;
            if (e.Key == Key.Right)
            {
                if (!item.CanExpand) return;
                if (item.Expanded)
                {
                    // Already expanded → select its first child row; no-op
                    // when there are no children (empty folder).
                    var idx = b.Items.IndexOf(item);
                    // The next row is a child only when ParentOf names this item; otherwise the
                    // folder is empty and the selection stays put.
                    if (idx + 1 < b.Items.Count && b.ParentOf(b.Items[idx + 1]) == item)
                        SelectOnly(b.Items[idx + 1]);
                    e.Handled = true;
                    return;
                }
            }
            else // Key.Left
            {
                // A row that is already collapsed, or that cannot expand, passes ← on to its
                // parent, and does nothing at the top level where there is no parent.
                if (!item.CanExpand || !item.Expanded)
                {
                    // This row has nothing to collapse → act on its parent.
                    if (b.ParentOf(item) is not { } parent) return;
                    target = parent;
                }
            }

            var expand = e.Key == Key.Right;
            // The key is captured before SetExpanded so the same row can be looked up after the
            // list changes.
            var key = target.ExpandKey;
            b.SetExpanded(target, expand);
            // SetExpanded rebuilds Items, so the old row instance may be gone; the row is found
            // again by its ExpandKey instead of by reference.
            if (b.Items.FirstOrDefault(i => i.CanExpand && i.ExpandKey == key) is { } host)
                SelectOnly(host);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        // Drag-resize the Places column; double-tapping the splitter resets
        // it to the default width.
        BrowserColumnSplitter.DragCompleted += (_, _) =>
        {
            if (Browser is { } b)
            {
                // The width is read from the laid-out column after the drag, then reapplied so the
                // stored value and the grid agree.
                b.PlacesWidth = BrowserColumns.ColumnDefinitions[0].ActualWidth;
                ApplyPlacesWidth();
            }
        };
        BrowserColumnSplitter.DoubleTapped += (_, e) =>
        {
            if (Browser is { } b)
            {
                // 132 is the default Places width that a double tap restores.
                b.PlacesWidth = 132;
                ApplyPlacesWidth();
                e.Handled = true;
            }
        };

        // Pointer gestures on the list body: press and move are handled in
        // OnItemPressed/OnItemMoved, release forgets the press. Tunnel, with
        // handled events too, so they run before any row consumes the press.
        ItemList.AddHandler(PointerPressedEvent, OnItemPressed,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        ItemList.AddHandler(PointerMovedEvent, OnItemMoved,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        // Releasing clears the press so a later move with no button down can't start a gesture.
        ItemList.AddHandler(PointerReleasedEvent, (_, _) => _press = null,
            RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private BrowserViewModel? Browser => DataContext as BrowserViewModel;

    /// Chips past the row's shown count — what the flyout lists. Read in
    /// ShowMoreTags, so it tracks the container's last measured overflow.
    public IReadOnlyList<TagChip> HiddenTagChips
        => Browser is { } b
            && TagChipList.ItemsPanelRoot is ChipRowPanel r
            ? [.. b.TagChips.Skip(r.ShownCount)]
            : [];

    private void UpdateMoreTags()
    {
        if (TagChipList.ItemsPanelRoot is not ChipRowPanel r) return;
        // ItemCount can fall below ShownCount while the panel still holds the last measured count,
        // so the difference is clamped to keep the label from going negative.
        var remaining = System.Math.Max(0, TagChipList.ItemCount - r.ShownCount);
        var show = remaining > 0;
        var label = $"+{remaining}";
        // Place the button right after the last chip shown in the row.
        var margin = r.ShownCount > 0
            ? new Avalonia.Thickness(r.ShownExtent + r.Spacing, 0, 0, 0)
            : new Avalonia.Thickness(0);
        // This runs on every LayoutUpdated of the chip row, so each property is written only when
        // it changes; unconditional writes could trigger another layout pass and loop.
        if (MoreTagsButton.IsVisible != show) MoreTagsButton.IsVisible = show;
        if (show && !Equals(MoreTagsButton.Content, label)) MoreTagsButton.Content = label;
        if (MoreTagsButton.Margin != margin) MoreTagsButton.Margin = margin;
    }

    /// Popup list of the chips the row can't fit.
    public WrapPanel? MoreTagsList { get; private set; }

    private void ShowMoreTags()
    {
        if (Browser is not { } b) return;
        // A new flyout and panel are built on each open, so the list shows the chips hidden at
        // that moment.
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var list = new WrapPanel
        {
            Name = "MoreTagsList",
            MaxWidth = 280,
            ItemSpacing = 3,
            LineSpacing = 3,
            Margin = new Avalonia.Thickness(2),
        };
        foreach (var chip in HiddenTagChips)
        {
            var button = new Button
            {
                Content = chip.Label,
                DataContext = chip,
                Padding = new Avalonia.Thickness(5, 0),
                MinHeight = 18,
                FontSize = 10,
            };
            button.Classes.Add("tb");
            button.Classes.Add("tagChip");
            if (chip.Selected) button.Classes.Add("on");
            button.Click += (_, _) =>
            {
                b.ToggleTag(chip.Tag);
                // Toggling reruns the query and may change which chips are hidden, so the flyout
                // closes instead of showing a stale list.
                flyout.Hide();
            };
            list.Children.Add(button);
        }
        flyout.Content = MoreTagsList = list;
        flyout.ShowAt(MoreTagsButton);
    }
}
