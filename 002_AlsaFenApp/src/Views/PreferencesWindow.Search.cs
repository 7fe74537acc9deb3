namespace AlsaFen.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.External;
using System;
using System.Linq;

/// <summary>
/// Preferences dialog: a category list on the left, one page per category.
/// A search box at the top filters settings live; categories without a
/// match are hidden (see <see cref="ApplySearch"/>).
/// </summary>
public partial class PreferencesWindow
{
    /// <summary>
    /// Rebuilds the device rows only when the device list has changed, and never while a name box
    /// in the panel has focus.
    /// </summary>
    private void SyncRemoteDevices(ExternalControlViewModel external)
    {
        var devices = external.RemoteDevices.Devices;
        RemoteNoDevicesText.IsVisible = devices.Count == 0;

        // Identity, name and last-seen time are folded into one string, so a rename or a new
        // connection time forces a rebuild. Two devices give "a:Desk:…|b:Pad:…".
        var signature = string.Join('|', devices.Select(d => $"{d.Id}:{d.Name}:{d.LastSeenUtc:O}"));
        // Rebuilding during an edit would discard the TextBox the user is typing in. The signature
        // is not stored in that case, so the next sync tries again.
        if (signature == _remoteDevicesSignature
            || RemoteDevicesPanel.GetLogicalDescendants().OfType<TextBox>().Any(t => t.IsFocused))
            return;

        _remoteDevicesSignature = signature;
        RemoteDevicesPanel.Children.Clear();
        foreach (var device in devices)
        {
            var name = new TextBox
            {
                Name = "RemoteDeviceName_" + device.Id,
                Text = device.Name, MaxLength = 40,
                MinWidth = 160, MaxWidth = 280,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // Renames are committed on blur and on Enter. Enter followed by leaving the box calls
            // RenameRemote twice with the same text. A null Text is sent as an empty string.
            name.LostFocus += (_, _) => external.RemoteDevices.Rename(device.Id, name.Text ?? "");
            name.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                external.RemoteDevices.Rename(device.Id, name.Text ?? "");
                e.Handled = true;
            };

            var seen = new TextBlock
            {
                Text = $"Last connected {device.LastSeenUtc.ToLocalTime():g}",
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Bound as a resource observable, so the dim brush follows theme changes after the row
            // is built.
            seen.Bind(TextBlock.ForegroundProperty,
                seen.GetResourceObservable("Nd.Brush.TextDim"));

            var remove = new Button
            {
                Name = "RemoteDeviceRemove_" + device.Id,
                Content = "Remove",
            };
            remove.Click += (_, _) =>
            {
                try { external.RemoteDevices.Revoke(device.Id); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SaveStatusText.Text = ex.Message; }
            };

            // Column 0 (Auto) holds the name box, column 1 (*) takes the spare width for the
            // last-seen text, and column 2 (Auto) holds the button.
            Grid.SetColumn(seen, 1);
            Grid.SetColumn(remove, 2);
            RemoteDevicesPanel.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 10,
                Children = { name, seen, remove },
            });
        }
    }

    /// <summary>
    /// Wire up the search box, its shortcuts, and the hint footer.
    /// </summary>
    private void InitSearch()
    {
        SearchBox.TextChanged += (_, _) => ApplySearch(SearchBox.Text);
        // Classic search behaviour: Esc clears the query rather than closing the
        // dialog, so the list is back and closing takes a second press.
        SearchBox.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && !string.IsNullOrEmpty(SearchBox.Text))
            {
                SearchBox.Text = "";
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // Global shortcut: Cmd/Ctrl+F focuses the box and selects any query, so
        // one keystroke after opening makes it searchable.
        KeyDown += (_, e) =>
        {
            // Only Meta alone or Control alone matches. Adding Shift or another modifier falls
            // through.
            if (e.Key == Key.F
                && e.KeyModifiers is KeyModifiers.Meta or KeyModifiers.Control)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
        };

        PointerMoved += (_, e) => ShowHint(e.Source as Visual);
        PointerExited += (_, _) => ShowHint(null);
    }

    /// <summary>
    /// Show the hint of the nearest ancestor that declares one, or clear it.
    /// The footer takes over the save-status slot so the layout never shifts.
    /// </summary>
    private void ShowHint(Visual? under)
    {
        string? text = null;
        // Climbs from the control under the pointer and stops at the first control whose hint is
        // not null. When no ancestor has one, the footer is cleared.
        for (Visual? v = under; v != null && text == null; v = v.GetVisualParent())
            if (v is Control c) text = Hint.GetText(c);
        HintFooterText.Text = text;
        HintFooterText.IsVisible = text != null;
        // The hint and the save status take turns in the same slot.
        SaveStatusText.IsVisible = text == null;
    }

    /// <summary>Case-insensitive terms of a query; multiple words are ANDed.</summary>
    private static string[] Words(string? query) =>
        (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Every word must occur somewhere in the text. An empty word list matches any non-null text.
    /// </summary>
    private static bool HasAll(string? text, string[] words) =>
        text != null && words.All(w => text.Contains(w, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Filter settings by the search box. Categories with no matching rows
    /// are hidden; the first match (or the current category if it matches)
    /// is shown, so search and navigation work together. Backspacing to
    /// empty restores the page the box opened on.
    /// </summary>
    public void ApplySearch(string? query)
    {
        // Undo whatever the last pass hid before starting the next.
        foreach (var (control, visible) in _searchHidden) control.IsVisible = visible;
        // Each entry holds the visibility a control had before this search hid it, so the loop
        // above puts back the true prior state rather than forcing it visible.
        _searchHidden.Clear();

        var words = Words(query);
        var titles = CategoriesBox.ItemsSource!.Cast<string>().ToArray();
        NoResultsText.IsVisible = false;

        // An empty or whitespace-only query ends the search. The category tabs are shown again and
        // the page selected before the search is restored.
        if (words.Length == 0)
        {
            for (var i = 0; i < titles.Length; i++)
                if (CategoriesBox.ContainerFromIndex(i) is { } tab) tab.IsVisible = true;

            if (_searching)
            {
                _searching = false;
                CategoriesBox.SelectedIndex = _pageBeforeSearch;
                SelectPage();
            }
            return;
        }

        // The starting page is recorded only when a search begins. Later keystrokes do not
        // overwrite it.
        if (!_searching)
        {
            _searching = true;
            _pageBeforeSearch = CategoriesBox.SelectedIndex;
        }

        var first = -1;
        var selectedMatches = false;
        for (var i = 0; i < _pages.Length; i++)
        {
            // A matching category title counts as a match for every row on its page. The pages are
            // indexed in parallel with the titles.
            var matched = WalkPage((StackPanel)_pages[i], HasAll(titles[i], words), words);
            // A tab whose container has not been realized is skipped.
            if (CategoriesBox.ContainerFromIndex(i) is { } tab)
                tab.IsVisible = matched;
            if (!matched) continue;

            if (first < 0) first = i;
            if (i == CategoriesBox.SelectedIndex) selectedMatches = true;
        }

        // Nothing matched, so every page and the Apply button are hidden. The query is not empty
        // here, because an empty query returned earlier.
        if (first < 0)
        {
            foreach (var page in _pages) page.IsVisible = false;
            ApplyButton.IsVisible = false;
            NoResultsText.Text = $"No settings match “{query!.Trim()}”.";
            NoResultsText.IsVisible = true;
            return;
        }

        // The user's category is kept when it still matches; otherwise the first matching one is
        // selected.
        if (!selectedMatches) CategoriesBox.SelectedIndex = first;
        SelectPage();
    }

    private void Hide(Control control)
    {
        // Keeps the first recorded visibility, so a control reached twice is not later restored to
        // hidden.
        if (_searchHidden.ContainsKey(control)) return;
        _searchHidden[control] = control.IsVisible;
        control.IsVisible = false;
    }

    /// <summary>A page matches when its title or any reachable row matches.</summary>
    private bool WalkPage(StackPanel page, bool matched, string[] words)
    {
        var any = matched;
        foreach (var c in page.Children)
        {
            // The page title was already judged as part of the category match, and it stays
            // visible.
            if (c is TextBlock && c.Classes.Contains("settingsTitle")) continue; // page title
            any |= Walk(c, matched, words);
        }
        return any;
    }

    /// <summary>
    /// Return whether a control is visible because of the active search.
    /// Side effect: hide non-matching controls.
    /// </summary>
    private bool Walk(Control control, bool matched, string[] words)
    {
        switch (control)
        {
            case SettingRow row:
                {
                    // A matched header keeps its whole block; rows and
                    // expanders still filter on their own terms.
                    var rowMatched = matched || HasAll(row.SearchText, words);
                    if (!rowMatched) Hide(row);
                    return rowMatched;
                }
            case SettingSection sec:
                {
                    var headerMatched = matched || HasAll(sec.Title, words);
                    var childMatched = sec.Content is Control c && Walk(c, headerMatched, words);
                    // A matched header keeps its subtree visible even when no
                    // rows match the words.
                    if (!headerMatched && !childMatched) Hide(sec);
                    return headerMatched || childMatched;
                }
            case Expander exp:
                {
                    var headerMatched = matched || HasAll(exp.Header as string, words);
                    if (!headerMatched) Hide(exp);
                    return headerMatched;  // no recursion into the expander's content
                }
            case Panel panel:
                // A match earlier up the tree (a row, section, or expander
                // carrying the words) keeps its whole subtree visible, so a
                // panel with no words of its own doesn't hide the match
                // under it. Without one, children are judged on their own terms.
                if (!matched)
                {
                    var any = false;
                    foreach (var child in panel.Children) any |= Walk(child, false, words);
                    if (!any) Hide(panel);
                    return any;
                }
                return true;
            default:
                if (!matched) Hide(control);
                return matched;
        }
    }
}
