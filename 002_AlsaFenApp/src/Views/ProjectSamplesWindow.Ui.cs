/*
 * Shows a window listing the audio paths that ProjectMedia.Paths reports for the current project.
 * Each path gets a card with a found or missing badge, its size, the tracks that use it, and
 * buttons to preview it or show it in the system file manager. Fill rebuilds the whole list from
 * scratch when the window is built, on each change to the search text, and after the
 * collect-and-save action. It also recomputes the counts and total size shown in the footer.
 * Preview state is shared between _previewing and the engine's preview playback, and closing the
 * window stops any preview.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public sealed class ProjectSamplesWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly TextBox _search = new()
    {
        PlaceholderText = "Search samples by name or path…", FontSize = 11, MinHeight = 24,
    };
    private readonly StackPanel _list = new() { Spacing = 4 };
    private readonly TextBlock _status = new() { FontSize = 11, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Path of the most recently requested preview, or null after a toggle-off. It is compared with
    /// the engine's IsPreviewPlaying to decide whether a play click stops or starts playback, and
    /// to drop a preload that finished after a different path was requested.
    /// </summary>
    private string? _previewing;

    /// <summary>
    /// With an owner the window opens as a dialog whose returned task is discarded, so the caller
    /// continues at once. Without an owner it opens as an ordinary window.
    /// </summary>
    public static void ShowFor(Window? owner, MainViewModel vm)
    {
        var w = new ProjectSamplesWindow(vm);
        if (owner != null) _ = w.ShowDialog(owner);
        else w.Show();
    }

    public ProjectSamplesWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = "Project Samples Pool — " + vm.Session.ProjectName;
        Width = 720; Height = 520; MinWidth = 500; MinHeight = 350;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // LastChildFill lets the scroll viewer, added last, take the space left between the docked
        // header and footer, so it must stay the final child.
        var root = new DockPanel { Margin = new Thickness(14), LastChildFill = true };

        // header info
        var header = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(new TextBlock
        {
            Text = "All audio samples and recordings referenced in the project (clips, sampler instruments, drum pads and frozen tracks).",
            FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
        });
        header.Children.Add(_search);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // footer
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var collect = new Button { Content = "Collect All and Save", Classes = { "liveToggle" } };
        // Errors from collecting are shown through SetInfo rather than thrown. Fill then reruns so
        // the cards reflect the project after collection.
        collect.Click += async (_, _) =>
        {
            try
            {
                _vm.Session.CollectAllAndSave(null);
                _vm.SetInfo("Project audio collected and saved.");
                Fill();
            }
            catch (Exception ex) { _vm.SetInfo(ex.Message); }
        };
        var close = new Button { Content = "Close", IsCancel = true };
        close.Click += (_, _) => Close();
        buttons.Children.Add(collect);
        buttons.Children.Add(close);
        // The buttons dock right inside the footer, and the status text fills the remaining space
        // on the left.
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var scroll = new ScrollViewer { Content = _list };
        root.Children.Add(scroll);

        Content = root;

        // Every keystroke in the search box rebuilds all cards.
        _search.TextChanged += (_, _) => Fill();
        Closed += (_, _) => _vm.Session.Engine.StopPreview();

        Fill();
    }

    private void Fill()
    {
        _list.Children.Clear();
        // Materialised so that the "Total" in the footer counts every path, while found and
        // missing count only the filtered ones. For example, with 10 paths and a filter matching
        // 3, of which 1 is absent, the footer shows "Total: 10 sample(s) (2 found, 1 missing)".
        var paths = ProjectMedia.Paths(_vm.Session.Project).ToArray();
        var filter = _search.Text?.Trim() ?? "";
        long bytes = 0;
        int found = 0, missing = 0;

        foreach (var path in paths)
        {
            // The trimmed filter is matched case-insensitively against the file name or the full
            // path. An empty or whitespace-only filter keeps every path.
            if (filter.Length > 0 &&
                !Path.GetFileName(path).Contains(filter, StringComparison.OrdinalIgnoreCase) &&
                !path.Contains(filter, StringComparison.OrdinalIgnoreCase))
                continue;

            var exists = File.Exists(path);
            long size = 0;
            // If reading the length throws, the file is treated as missing. It then gets the red
            // badge, a "—" size and disabled buttons.
            if (exists)
            {
                try { size = new FileInfo(path).Length; bytes += size; found++; }
                catch { exists = false; missing++; }
            }
            else { missing++; }

            var usages = FindUsages(path);

            var card = new Border
            {
                Background = Res("Nd.Brush.PanelRaised"), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 6), Margin = new Thickness(0, 2),
            };
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            };

            // The badge uses the same theme colour at 25% opacity for its background and at full
            // strength for its text.
            var statusBadge = new Border
            {
                Background = Tint(exists ? "Nd.Brush.Meter" : "Nd.Brush.Error", 0.25),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(5, 2),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = exists ? "Found" : "Missing",
                    FontSize = 10, FontWeight = FontWeight.SemiBold,
                    Foreground = Res(exists ? "Nd.Brush.Meter" : "Nd.Brush.Error"),
                },
            };
            Grid.SetColumn(statusBadge, 0);
            grid.Children.Add(statusBadge);

            var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(path), FontWeight = FontWeight.SemiBold, FontSize = 11,
            });
            text.Children.Add(new TextBlock
            {
                Text = path, FontSize = 9, Foreground = Res("Nd.Brush.TextDim"), 
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            if (usages.Length > 0)
            {
                text.Children.Add(new TextBlock
                {
                    Text = "Used in: " + usages,
                    FontSize = 9, Foreground = Res("Nd.Brush.Accent"), 
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var sizeText = new TextBlock
            {
                Text = exists ? FormatSize(size) : "—",
                FontSize = 10, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0),
            };
            Grid.SetColumn(sizeText, 2);
            grid.Children.Add(sizeText);

            var playIcon = new Icon { Width = 9, Height = 9 };
            var playBtn = new Button
            {
                Content = playIcon, Classes = { "tb" }, IsEnabled = exists,
                Width = 24, Height = 22, Padding = new Thickness(0),
                Margin = new Thickness(4, 0),
            };
            // After the toggle completes, this card's icon shows Pause only if its path is the one
            // being previewed and the engine reports playback.
            playBtn.Click += async (_, _) => 
            {
                await PreviewSampleAsync(path);
                playIcon.Kind = (_previewing == path && _vm.Session.Engine.IsPreviewPlaying) ? IconKind.Pause : IconKind.Play;
            };
            Grid.SetColumn(playBtn, 3);
            grid.Children.Add(playBtn);

            // Labelled "Explorer" on every non-macOS system, including those where
            // RevealInFileManager uses xdg-open.
            var revealBtn = new Button
            {
                Content = OperatingSystem.IsMacOS() ? "Finder" : "Explorer",
                Classes = { "tb" }, IsEnabled = exists,
                FontSize = 10, Padding = new Thickness(6, 2),
                Margin = new Thickness(4, 0),
            };
            revealBtn.Click += (_, _) => RevealInFileManager(path);
            Grid.SetColumn(revealBtn, 4);
            grid.Children.Add(revealBtn);

            card.Child = grid;
            _list.Children.Add(card);
        }

        _status.Text = $"Total: {paths.Length} sample(s) ({found} found, {missing} missing) · {FormatSize(bytes)}";
    }

    /// <summary>
    /// For each track, checks in order the timeline audio clips, the take-lane clips, the session
    /// clips, the track instrument's sample and pad samples, and then instrument models found among
    /// device sources. The first match stops the checks, so each track name is added once. Paths
    /// are compared as exact strings. For example, a sample used by two clips on "Drums" and by a
    /// pad on "Kit" gives "Drums, Kit". No match gives an empty string.
    /// </summary>
    private string FindUsages(string samplePath)
    {
        var usages = new System.Collections.Generic.List<string>();
        foreach (var track in _vm.Session.Project.Tracks)
        {
            bool matched = false;
            if (track.Clips.OfType<AlsaFen.Core.Model.AudioClipModel>().Any(c => c.FilePath == samplePath))
                matched = true;
            if (!matched && track.TakeLanes.SelectMany(l => l.Clips).OfType<AlsaFen.Core.Model.AudioClipModel>().Any(c => c.FilePath == samplePath))
                matched = true;
            // Session slots may be null or hold non-audio clips; both cases compare as null and do
            // not match.
            if (!matched && track.SessionClips.Values.Any(s => (s?.Clip as AlsaFen.Core.Model.AudioClipModel)?.FilePath == samplePath))
                matched = true;
            if (!matched && track.Instrument is { } inst && (inst.SamplePath == samplePath || inst.PadSamples.Values.Contains(samplePath)))
                matched = true;
            if (!matched && track.Devices.Select(d => d.Source).OfType<AlsaFen.Core.Model.InstrumentModel>()
                .Any(s => s.SamplePath == samplePath || s.PadSamples.Values.Contains(samplePath)))
                matched = true;
            if (matched) usages.Add(track.Name);
        }
        return string.Join(", ", usages);
    }

    private async Task PreviewSampleAsync(string path)
    {
        if (!File.Exists(path)) return;
        var e = _vm.Session.Engine;
        // A click on the path that is already playing stops it and clears _previewing. Any other
        // click starts a new preview.
        if (_previewing == path && e.IsPreviewPlaying)
        {
            e.StopPreview();
            _previewing = null;
            return;
        }
        // Set before awaiting, so a click on another card during the preload changes _previewing.
        // The check after the await then abandons this older request.
        _previewing = path;
        var missing = await _vm.Session.Samples.PreloadAsync(new[] { path });
        if (_previewing != path) return;
        // PreloadAsync returns the paths it could not load. Playback starts only when none failed
        // and the cache holds the sample; its first item goes to the engine with the settings
        // volume converted to float.
        if (missing.Count == 0 && _vm.Session.Samples.TryGet(path, out var sample))
            e.StartPreview(sample.Item1, (float)_vm.Settings.PreviewVolume);
    }

    /// <summary>
    /// On macOS, "open -R" highlights the file in Finder. On Windows, explorer's "/select,"
    /// argument does the same. Elsewhere xdg-open opens the containing folder, or the path itself
    /// when it is not an existing file. Launch failures are silently ignored.
    /// </summary>
    private static void RevealInFileManager(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            if (OperatingSystem.IsMacOS())
                _ = Process.Start(new ProcessStartInfo { FileName = "open", ArgumentList = { "-R", path }, UseShellExecute = false });
            else if (OperatingSystem.IsWindows())
                _ = Process.Start(new ProcessStartInfo { FileName = "explorer.exe", ArgumentList = { "/select," + path }, UseShellExecute = false });
            else
            {
                var dir = File.Exists(path) ? Path.GetDirectoryName(path) : path;
                if (dir is not null)
                    _ = Process.Start(new ProcessStartInfo { FileName = "xdg-open", ArgumentList = { dir }, UseShellExecute = false });
            }
        }
        catch { }
    }

    /// <summary>
    /// Uses 1024-based units with the current culture's decimal separator. For example, 1023 gives
    /// "1023 B", 1536 gives "1.5 KB", and 3221225472 gives "3.00 GB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("F1") + " KB";
        if (bytes < 1024 * 1024 * 1024) return (bytes / (1024.0 * 1024.0)).ToString("F1") + " MB";
        return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("F2") + " GB";
    }

    /// <summary>
    /// Looks the key up for the window's current theme variant. It falls back to gray when the key
    /// is absent or the resource is not a brush.
    /// </summary>
    private IBrush Res(string key)
        => this.TryFindResource(key, ActualThemeVariant, out var r) && r is IBrush b ? b : Brushes.Gray;
    /// <summary>
    /// Only a solid colour brush is rebuilt with the given opacity; any other brush is returned
    /// unchanged.
    /// </summary>
    private IBrush Tint(string key, double opacity)
        => Res(key) is ISolidColorBrush s ? new SolidColorBrush(s.Color, opacity) : Res(key);
}
