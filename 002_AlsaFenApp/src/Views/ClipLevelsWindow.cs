using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.Core.Editing;

namespace AlsaFen.App.Views;

/// <summary>
/// The Clips-menu leveller's result: the clips selected on one audio lane at equal level, each one moved only as much as
/// its own peaks allow.
///
/// Each row is the clip and the three levels around the change — before, dB moved, after — and the reason where it did not
/// move ("already at the level", "held back: peaks", "skipped: muted"…). It is a view of that report and nothing else, and
/// Close does just that.
/// </summary>
public sealed class ClipLevelsWindow : Window
{
    private ClipLevelsWindow(JsonObject report)
    {
        Title = "Match Clip Levels";
        Width = 560;
        MinWidth = 420;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // Bound as a resource observable so the background follows theme changes while the window
        // is open.
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        var rows = new StackPanel { Name = "ClipLevelRows", Spacing = 3 };
        rows.Children.Add(Row(["CLIP", "BEFORE", "CHANGE", "AFTER", ""], header: true));
        // The report must carry "clips", "summary", and for each clip "name" and "status"; a
        // missing key throws here, during construction.
        foreach (JsonNode? clip in report["clips"]!.AsArray())
        {
            // Cells are in column order: name, before, change, after, note. Row styles index 4 as
            // the note.
            rows.Children.Add(Row([clip!["name"]!.GetValue<string>(),
                Level(clip["beforeDb"]), Change(clip["changeDb"], clip["beforeDb"]), Level(clip["afterDb"]),
                Note(clip["status"]!.GetValue<string>())]));
        }

        // Cancel and Default both point at this button, so Escape and Enter close the window.
        var close = new Button
        {
            Name = "ClipLevelsClose",
            Content = "Close",
            IsCancel = true,
            IsDefault = true,
            MinWidth = 80,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        close.Click += (_, _) => Close();

        var summary = new TextBlock { Name = "ClipLevelsSummary", Text = report["summary"]!.GetValue<string>(), TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        var guide = new TextBlock { Text = "Levels are dBFS RMS of the sounding part of each clip. Only clip gain changed; Undo restores it.", TextWrapping = TextWrapping.Wrap, FontSize = 10, Opacity = 0.7 };
        var header = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8), Children = { summary, guide } };
        // The docked children are added before the ScrollViewer, so it takes the remaining space
        // and only the rows scroll once MaxHeight caps the window.
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        close.Margin = new Thickness(0, 10, 0, 0);

        var panel = new DockPanel
        {
            Margin = new Thickness(14),
            Children =
            {
                header, close,
                new ScrollViewer { Content = rows, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
            },
        };
        Content = panel;
    }

    /// <summary>Opens the window over <paramref name="owner"/>, closing any earlier one of its own first (a second Apply would otherwise stack them).</summary>
    public static ClipLevelsWindow ShowFor(Window owner, JsonObject report)
    {
        // ToList takes a snapshot first, because closing a window removes it from OwnedWindows
        // while the loop is running.
        foreach (ClipLevelsWindow earlier in owner.OwnedWindows.OfType<ClipLevelsWindow>().ToList())
        {
            earlier.Close();
        }

        var window = new ClipLevelsWindow(report);
        window.Show(owner);
        return window;
    }

    /// <summary>"-18.0", and a dash where there is none (a skipped clip).</summary>
    private static string Level(JsonNode? db) => db is null ? "—" : ClipLevels.Format(db.GetValue<double>());

    /// <summary>The signed move, "+1.2 dB", and a dash where the clip has no level.</summary>
    private static string Change(JsonNode? change, JsonNode? before) => before is null ? "—" : $"{ClipLevels.FormatChange(change!.GetValue<double>())} dB";

    /// <summary>Why a clip stayed where it was.</summary>
    private static string Note(string status) => status switch
    {
        "alreadyLevel" => "already at the level",
        "heldByPeak" => "held back: peaks",
        "heldByGainLimit" => "held back: gain limit",
        "midi" => "skipped: MIDI",
        "muted" => "skipped: muted",
        "silent" => "skipped: silent",
        "unavailable" => "skipped: unreadable",
        "modified" => "skipped: changed",
        _ => "",
    };

    private static Grid Row(string[] cells, bool header = false)
    {
        // Five columns, and the levels keep the same place on every line so the eye can scan them.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,64,76,64,136") };
        // Header cells are smaller and dimmed; the note column is always dimmed and indented by
        // 10.
        for (int i = 0; i < cells.Length; i++)
        {
            var text = new TextBlock
            {
                Text = cells[i],
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = header ? 10 : 11,
                Opacity = header || i == 4 ? 0.7 : 1,
                Margin = new Thickness(i == 4 ? 10 : 0, 0, 0, 0),
                TextAlignment = i >= 1 && i <= 3 ? TextAlignment.Right : TextAlignment.Left,
            };
            Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }

        return grid;
    }
}
