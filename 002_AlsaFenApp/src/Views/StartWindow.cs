/*
 * Builds the project chooser window in code: a wordmark header, a bottom bar, and three scrolling
 * columns for start and template tiles, recent projects, and release notes. ShowFor is the entry
 * point. It takes the pending notes from the view model before marking them seen, then builds the
 * window owned by the host. Each tile is a button that runs an action on the host and then closes
 * this window. The start-at-launch checkbox changes the preference through a view model command,
 * not by setting it directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Updates;

namespace AlsaFen.App.Views;

/// <summary>
/// The project chooser: start tiles, templates, recents, and the version
/// notes. Every action belongs to the host window and closes this one
/// afterwards.
/// </summary>
public sealed class StartWindow : Window, IApplicationWindow
{
    /// <summary>
    /// The constructor is private, so ShowFor is the only way in, and the pending notes arrive
    /// already captured.
    /// </summary>
    private StartWindow(MainWindow host, MainViewModel vm, IReadOnlyList<ReleaseNote> pending)
    {
        Title = "Start";
        Width = 940;
        Height = 600;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // The background is bound to the resource, not read once, so it follows later changes to
        // that brush.
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        // === Start: the ways in. ===
        var startColumn = new StackPanel { Spacing = 4 };
        startColumn.Children.Add(Heading("START"));
        startColumn.Children.Add(Tile("StartNewButton", IconKind.Plus,
            "New Project", "From your default template", () => host.StartNewProject()));
        // The task is discarded because a tile action is synchronous. Tile closes this window
        // right after the picker starts, which is why OpenPickedAsync parents the picker to the
        // host.
        startColumn.Children.Add(Tile("StartOpenButton", IconKind.Folder,
            "Open…", "A project, Ableton Live set or DAWproject", () => _ = OpenPickedAsync(host)));

        // === Templates: one row per template, default marked. ===
        startColumn.Children.Add(Heading("TEMPLATES", top: 12));
        var templates = vm.Session.ListTemplates(TemplateKind.Project);
        // The fallback id is used only to decide which row gets the " (Default)" suffix.
        var defaultId = vm.Session.Templates.DefaultProjectTemplate ?? "factory:default";
        for (var i = 0; i < templates.Count; i++)
        {
            // The template is declared inside the loop body, so each click lambda captures its own
            // template rather than the shared index.
            var template = templates[i];
            var name = template.Name + (template.Id == defaultId ? " (Default)" : "");
            var tile = Tile($"StartTemplate{i}", IconKind.Grid, name,
                template.IsFactory ? "Factory" : "Your template",
                () => host.StartFromTemplate(template.Id));
            tile.Tag = template.Id;
            ToolTip.SetTip(tile, TemplateMenus.Describe(template));
            startColumn.Children.Add(tile);
        }

        // === Recent Projects: missing ones are shown disabled. ===
        var recentColumn = new StackPanel { Spacing = 4 };
        recentColumn.Children.Add(Heading("RECENT PROJECTS"));
        var recents = vm.Settings.RecentProjects;
        for (var i = 0; i < recents.Count; i++)
        {
            var path = recents[i];
            // Whether the manifest exists decides both the detail text and whether the tile is
            // enabled. For a recent path Songs/Demo with no manifest, the detail reads "Songs ·
            // not found".
            var manifest = ProjectFile.ManifestPath(path);
            var exists = File.Exists(manifest);
            var detail = $"{Path.GetDirectoryName(path) ?? path}" +
                (exists ? $" · {File.GetLastWriteTime(manifest):g}" : " · not found");
            var tile = Tile($"StartRecent{i}", IconKind.File,
                ProjectFile.DisplayName(path), detail,
                () => host.OpenFromStartAsync(path));
            if (!exists)
            {
                tile.IsEnabled = false;
                tile.Opacity = 0.5;
            }

            // The tooltip carries the full path, because the detail line is trimmed with an
            // ellipsis.
            ToolTip.SetTip(tile, path);
            recentColumn.Children.Add(tile);
        }

        if (recents.Count == 0)
        {
            recentColumn.Children.Add(Dim("Projects you open or save appear here."));
        }

        // === What's New: the pending notes, or else the latest entry. ===
        var whatsNewColumn = new StackPanel { Spacing = 8 };
        whatsNewColumn.Children.Add(Heading("WHAT'S NEW"));
        whatsNewColumn.Children.Add(new TextBlock
        {
            Text = pending.Count > 0
                ? $"Updated to {ReleaseInfo.Version}."
                : $"You have GAS Music Studio {ReleaseInfo.Version}.",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        });
        // When nothing is pending, only the newest history entry is shown; an empty history gives
        // an empty notes view.
        var notes = WhatsNewWindow.BuildNotes(pending.Count > 0
            ? pending
            : WhatsNewWindow.History().Take(1).ToList());
        notes.Name = "StartWhatsNew";
        whatsNewColumn.Children.Add(notes);
        var all = new Button
        {
            Name = "StartAllNotesButton",
            Content = "All Release Notes…",
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The history window is owned by this start window, not the host.
        all.Click += (_, _) => WhatsNewWindow.ShowHistory(this);
        whatsNewColumn.Children.Add(all);

        // The outer columns are fixed at 250 and 320, and the middle one takes the rest. At the
        // 640 minimum width it gets 70.
        var panels = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("250,*,320"),
        };
        panels.Children.Add(Column(startColumn, 0));
        panels.Children.Add(Column(recentColumn, 1));
        panels.Children.Add(Column(whatsNewColumn, 2));

        var showAtLaunch = new CheckBox
        {
            Name = "StartShowAtLaunch",
            Content = "Show at startup",
            IsChecked = vm.Settings.ShowStartScreen,
        };
        // The handler is attached after IsChecked is set, so it fires only on user toggles. An
        // indeterminate state maps to false.
        showAtLaunch.IsCheckedChanged += (_, _) => vm.Execute(
            "preferences.setStartScreen",
            new JsonObject { ["enabled"] = showAtLaunch.IsChecked == true });
        var close = new Button
        {
            Name = "StartCloseButton",
            Content = "Close",
            MinWidth = 80,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsCancel = true,
        };
        // IsCancel makes Escape press this button.
        close.Click += (_, _) => Close();

        var bottom = new DockPanel { Margin = new Thickness(20, 0, 20, 16) };
        DockPanel.SetDock(close, Dock.Right);
        bottom.Children.Add(close);
        bottom.Children.Add(showAtLaunch);

        // Wordmark and version line above the columns.
        var wordmark = new StackPanel { Margin = new Thickness(20, 16, 20, 8), Spacing = 2 };
        wordmark.Children.Add(new TextBlock { Text = "GAS Music Studio", FontSize = 20, FontWeight = FontWeight.SemiBold });
        wordmark.Children.Add(Dim("Version " + ReleaseInfo.DisplayVersion));

        // The panels are added last because a DockPanel's last child fills the space left by the
        // docked header and bottom bar.
        var layout = new DockPanel();
        DockPanel.SetDock(wordmark, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        layout.Children.Add(wordmark);
        layout.Children.Add(bottom);
        layout.Children.Add(panels);

        Content = layout;
    }

    /// <summary>
    /// Capture what's new, mark everything seen, show the window.
    /// </summary>
    public static StartWindow ShowFor(MainWindow host, MainViewModel vm)
    {
        // The pending list is captured first, so marking the notes seen afterwards does not change
        // what this window shows.
        var pending = vm.PendingWhatsNew;
        vm.MarkWhatsNewSeen();
        var window = new StartWindow(host, vm, pending);
        // Showing with the host as owner is what makes CenterOwner place the window over it.
        window.Show(host);
        return window;
    }

    /// <summary>
    /// Wraps a column in a ScrollViewer so long template or recent lists scroll, and assigns it to
    /// the grid column.
    /// </summary>
    private static ScrollViewer Column(Control content, int column)
    {
        var viewer = new ScrollViewer
        {
            Content = content,
            Padding = new Thickness(20, 4, 20, 12),
        };
        Grid.SetColumn(viewer, column);
        return viewer;
    }

    /// <summary>
    /// The Open tile: the file is picked over the host (this window closes at once), then opened
    /// the way the start screen opens a project. A project is a folder, so its project.json is
    /// picked and the folder opened.
    /// </summary>
    private static async System.Threading.Tasks.Task OpenPickedAsync(MainWindow host)
    {
        // Without a top level there is no storage provider, so the open is dropped silently.
        if (TopLevel.GetTopLevel(host) is not { } top) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Open Project",
            AllowMultiple = false,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("Project, Live set or DAWproject") { Patterns = [ProjectFile.ManifestName, "*.als", "*.dawproject"] }],
        });
        // The pattern requires exactly one picked file with a local path, so a cancelled picker
        // does nothing. A picked project.json opens its folder, so Demo/project.json opens Demo;
        // .als and .dawproject files are passed as file paths.
        if (files is [{ } file] && Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(file) is { } path)
            await host.OpenFromStartAsync(Path.GetFileName(path) == ProjectFile.ManifestName ? Path.GetDirectoryName(path)! : path);
    }

    /// <summary>
    /// Builds a stretched button with an icon cell and title and detail lines. On click it runs the
    /// action first and then closes this window.
    /// </summary>
    private Button Tile(string name, IconKind icon, string title, string detail, Action action)
    {
        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(Dim(detail));
        // Leading icon cell, then the text.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("22,*") };
        content.Children.Add(new Icon { Kind = icon, Width = 12, Height = 12, HorizontalAlignment = HorizontalAlignment.Left });
        content.Children.Add(text);
        Grid.SetColumn(text, 1);
        var button = new Button
        {
            Name = name,
            Content = content,
            Padding = new Thickness(8, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        button.Click += (_, _) =>
        {
            action();
            Close(); // every chooser action closes us
        };
        return button;
    }

    /// <summary>
    /// The top margin separates later headings, such as TEMPLATES at 12, from the tiles above. The
    /// text colour is bound to the accent brush resource.
    /// </summary>
    private static TextBlock Heading(string text, double top = 0)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 9,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, top, 0, 4),
        };
        block.Bind(TextBlock.ForegroundProperty, block.GetResourceObservable("Nd.Brush.Accent"));
        return block;
    }

    /// <summary>
    /// Secondary text in the dim brush, trimmed to one line with an ellipsis.
    /// </summary>
    private static TextBlock Dim(string text)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        block.Bind(TextBlock.ForegroundProperty, block.GetResourceObservable("Nd.Brush.TextDim"));
        return block;
    }
}
