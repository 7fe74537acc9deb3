/*
 * Builds context-menu items for a track: choosing, creating, renaming and deleting alternatives,
 * plus enabling, hiding and opening the visibility window. No item changes the track directly;
 * each Click sends a named command and a JsonObject payload through track.Owner.Execute. Headers,
 * icons and enabled flags are read from the track when the items are generated, while most payload
 * values are read when the item is clicked. AlternativeItems and VisibilityItems are iterators, so
 * items are only created as they are enumerated. When the owner window is null, the rename and
 * visibility items do nothing.
 */
using AlsaFen.App.Controls;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>
/// Menu builders for per-track visibility and alternative state.
/// </summary>
public static class TrackStateMenus
{
    /// <summary>
    /// This yields one item per alternative, with a check icon on the active one. A separator
    /// follows, then the four authoring items. Each enumeration creates new MenuItems and handlers.
    /// </summary>
    public static IEnumerable<object> AlternativeItems(TrackViewModel track, Window? owner)
    {
        foreach (var alternative in track.Alternatives)
        {
            var item = new MenuItem
            {
                Header = alternative.Name,
                Icon = alternative.Id == track.ActiveAlternative ? Icons.Check() : null,
            };
            // Each handler captures its own loop variable, because C# foreach creates a fresh
            // variable per iteration, so every item selects its own alternative id.
            item.Click += (_, _) => track.Owner.Execute(
                "track.selectAlternative",
                new JsonObject { ["trackId"] = track.Id, ["alternativeId"] = alternative.Id });
            yield return item;
        }

        // The separator depends on HasAlternatives, not on whether the loop above yielded
        // anything.
        if (track.HasAlternatives)
        {
            yield return new Separator();
        }

        // A frozen track never mutates: its alternatives are
        // fixed and locked. Browsing the pre-existing ones still works; authoring a
        // new one — which would edit the chain — does not.
        var editable = !track.IsFrozen;

        var duplicate = new MenuItem
        {
            Header = "Duplicate as New Alternative",
            IsEnabled = editable,
        };
        duplicate.Click += (_, _) => track.Owner.Execute(
            "track.newAlternative",
            new JsonObject { ["trackId"] = track.Id, ["duplicate"] = true });
        yield return duplicate;

        var empty = new MenuItem
        {
            Header = "New Empty Alternative",
            IsEnabled = editable,
        };
        empty.Click += (_, _) => track.Owner.Execute(
            "track.newAlternative",
            new JsonObject { ["trackId"] = track.Id, ["duplicate"] = false });
        yield return empty;

        // Rename is gated only on HasAlternatives, so it stays enabled on a frozen track.
        var rename = new MenuItem { Header = "Rename Alternative…", IsEnabled = track.HasAlternatives };
        rename.Click += async (_, _) =>
        {
            // Without an owner window the prompt cannot be shown, so the click is ignored.
            if (owner == null)
            {
                return;
            }

            var name = await TextPrompt.ShowAsync(owner, "Rename Alternative", "Name:", track.AlternativeName);
            // A null result from the prompt means nothing is sent. The active alternative id is
            // read after the prompt closes.
            if (name == null)
            {
                return;
            }

            track.Owner.Execute("track.renameAlternative", new JsonObject
            {
                ["trackId"] = track.Id,
                ["alternativeId"] = track.ActiveAlternative,
                ["name"] = name,
            });
        };
        yield return rename;

        // Delete needs both an existing alternative and an unfrozen track. It removes whichever
        // alternative is active when clicked.
        var delete = new MenuItem
        {
            Header = "Delete Alternative",
            IsEnabled = track.HasAlternatives && editable,
        };
        delete.Click += (_, _) => track.Owner.Execute(
            "track.deleteAlternative",
            new JsonObject { ["trackId"] = track.Id, ["alternativeId"] = track.ActiveAlternative });
        yield return delete;
    }

    /// <summary>
    /// Enumerates the iterator once, so every child item exists under the "Track Alternatives"
    /// submenu before it opens.
    /// </summary>
    public static MenuItem Alternatives(TrackViewModel track, Window? owner)
    {
        var parent = new MenuItem { Header = "Track Alternatives" };
        foreach (var item in AlternativeItems(track, owner))
        {
            parent.Items.Add(item);
        }

        return parent;
    }

    public static IEnumerable<MenuItem> VisibilityItems(TrackViewModel track, Window? owner)
    {
        // The header reflects IsDisabled at build time, but the payload negates IsDisabled at
        // click time. For example, on a disabled track it reads "Enable Track" and sends
        // disabled=false.
        var disable = new MenuItem { Header = track.IsDisabled ? "Enable Track" : "Disable Track" };
        disable.Click += (_, _) => track.Owner.Execute(
            "track.setDisabled",
            new JsonObject { ["trackId"] = track.Id, ["disabled"] = !track.IsDisabled });
        yield return disable;

        var hide = new MenuItem { Header = "Hide Track" };
        // This item only ever sends hidden=true.
        hide.Click += (_, _) => track.Owner.Execute(
            "track.setHidden",
            new JsonObject { ["trackId"] = track.Id, ["hidden"] = true });
        yield return hide;

        var visibility = new MenuItem { Header = "Track Visibility…" };
        // Opens the visibility window for the track's owner rather than for this single track.
        visibility.Click += (_, _) =>
        {
            if (owner != null)
            {
                TrackVisibilityWindow.ShowFor(owner, track.Owner);
            }
        };
        yield return visibility;
    }
}
