/*
 * Builds the auto mix log, change table and auto fix flyouts, and runs the fix through the view
 * model's commands. ShowLog reads the session's log and lists it newest first, each line with
 * buttons that send "automix.backToLog" or "automix.hearLog" or open ShowLogChanges; below the
 * list, notes are added, the log is exported to a text file and the log is cleared. ShowLogChanges
 * asks "automix.logChanges" for what differs from one line's saved state to now or to a later
 * saved state, draws it as a table and reopens itself when another target is picked. ShowAutoFix
 * takes a target score and passes it to AutoFixAsync, which runs "automix.autoFix" between Begin
 * and End and sums up the steps in the status line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;

namespace AlsaFen.App.Views;

/// <summary>
/// The auto mix window: the log of mix steps, each of which can be gone back
/// to, heard as it was or compared, and the automatic fix up to a target score.
/// </summary>
public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    /// <summary>
    /// The list is built fresh on each call from the session as it is then, so enabled states and
    /// the heard line are fixed until the flyout is opened again.
    /// </summary>
    internal void ShowLog()
    {
        var entries = _vm.Session.AutoMixLog;
        var list = new StackPanel { Name = "AutoMixLogList", Spacing = 2, Margin = new(8), MaxWidth = 560 };
        if (entries.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = "Nothing yet: accepting a suggestion or applying the plan writes a line here.",
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        // Declared before the loop so each button's handler can capture it and hide the flyout; it
        // is assigned once the content is built, before any click can happen.
        Flyout? flyout = null;
        // Newest first, so the line a person just did is at the top where the flyout
        // opens — the whole history is scrolled from there.
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            // A for loop shares one variable across iterations, so handlers capturing i would all
            // see -1 once the loop ends; the copy gives each line its own index, for example 2, 1
            // and 0 for three entries.
            var index = i;

            // Each line can be taken back to as it was then, as far back as the
            // engine still has states.
            var line = new DockPanel { LastChildFill = true };
            var back = new Button
            {
                Name = $"AutoMixLogBack:{index}",
                Content = "Back to Here",
                Height = 22,
                FontSize = 10,
                IsEnabled = _vm.Session.CanGoBackToAutoMixLog(index),
                Margin = new Thickness(8, 0, 0, 0),
            };
            ToolTip.SetTip(back, back.IsEnabled
                ? "Put the whole project back as it was before this step — everything since too. One Undo step."
                : "No longer in the Undo history.");
            back.Click += (_, _) =>
            {
                // A null result means the command failed, and the status then shows the view
                // model's InfoText instead of the success line.
                var node = _vm.Execute("automix.backToLog", new JsonObject { ["index"] = index });
                _status.Text = node is null
                    ? _vm.InfoText
                    : "Back to before that step. Undo brings everything since back.";
                flyout?.Hide();
                Rebuild();
            };
            DockPanel.SetDock(back, Dock.Right);
            line.Children.Add(back);

            // Hear Before: the same project, mixed as it was — nothing is brought
            // back and nothing from now on is lost, and Back to Now returns here.
            var hearingThis = _vm.Session.HearingAutoMixLog == index;
            var hear = new Button
            {
                Name = $"AutoMixLogHear:{index}",
                Content = hearingThis ? "Back to Now" : "Hear Before",
                Height = 22,
                FontSize = 10,
                IsEnabled = back.IsEnabled,
                Margin = new Thickness(8, 0, 0, 0),
            };
            hear.Classes.Set("on", hearingThis);
            ToolTip.SetTip(hear, "Play the mix as it was before this step — nothing changes; again to hear it as it is now.");
            hear.Click += (_, _) =>
            {
                _vm.Execute("automix.hearLog", hearingThis ? new JsonObject() : new JsonObject { ["index"] = index });
                // The status is read back from the session after the command, so it reports what
                // the session actually did rather than what was asked.
                _status.Text = _vm.Session.HearingAutoMixLog.HasValue
                    ? "Hearing the mix before that step: press Play. Any edit ends it."
                    : "The mix as it is.";
                flyout?.Hide();
            };
            DockPanel.SetDock(hear, Dock.Right);
            line.Children.Add(hear);

            // Changes: what changed from before that step to now, or to before a
            // later step.
            var changes = new Button
            {
                Name = $"AutoMixLogChanges:{index}",
                Content = "Changes",
                Height = 22,
                FontSize = 10,
                IsEnabled = _vm.Session.HasAutoMixLogState(index),
                Margin = new Thickness(8, 0, 0, 0),
            };
            ToolTip.SetTip(changes, changes.IsEnabled
                ? "What changed from before this step to now, or to before a later step."
                : "No longer in the Undo history.");
            // A null target compares the line with the project as it is now, and the flyout opens
            // at this button.
            changes.Click += (_, _) => ShowLogChanges(index, null, changes);
            DockPanel.SetDock(changes, Dock.Right);
            line.Children.Add(changes);

            line.Children.Add(new SelectableTextBlock
            {
                Text = entries[i],
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            list.Children.Add(line);
        }
        // Export and Clear are disabled on an empty log, while a note can be added at any time.
        var export = new Button { Name = "AutoMixLogExport", Content = "Export…", Height = 24, IsEnabled = entries.Count > 0 };
        var clear = new Button { Name = "AutoMixLogClear", Content = "Clear", Height = 24, IsEnabled = entries.Count > 0 };
        var noteBox = new TextBox
        {
            Name = "AutoMixLogNoteText",
            PlaceholderText = "A note of your own…",
            Width = 260,
            Height = 24,
            FontSize = 10,
            MaxLength = 200,
        };
        var noteAdd = new Button { Name = "AutoMixLogNoteAdd", Content = "Add Note", Height = 24 };
        flyout = new Flyout { Placement = PlacementMode.Bottom, Content = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new ScrollViewer { MaxHeight = 360, Content = list },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(8, 0, 8, 0),
                    Children = { noteBox, noteAdd },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(8, 0, 8, 8),
                    Children = { export, clear },
                },
            },
        } };
        export.Click += async (_, _) =>
        {
            flyout!.Hide();
            // The log flyout is hidden first so the file picker is not opened over it.
            var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Export Auto Mix Log",
                SuggestedFileName = "Auto Mix Log.txt",
                DefaultExtension = ".txt",
                FileTypeChoices = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Text") { Patterns = new[] { "*.txt" } },
                },
            });
            // The path is null when the picker is cancelled or the chosen file has no local path,
            // and in both cases nothing is written.
            var path = file?.TryGetLocalPath();
            if (path is null)
            {
                return;
            }
            try
            {
                await File.WriteAllTextAsync(path, _vm.Session.AutoMixLogText());
                _status.Text = "Log written to " + Path.GetFileName(path) + ".";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _status.Text = "Could not write the log: " + ex.Message;
            }
        };
        noteAdd.Click += (_, _) =>
        {
            // A blank or whitespace-only note is ignored without a message.
            if (string.IsNullOrWhiteSpace(noteBox.Text))
            {
                return;
            }
            if (_vm.Execute("automix.logNote", new JsonObject { ["text"] = noteBox.Text }) is null)
            {
                _status.Text = _vm.InfoText;
                return;
            }
            // Reopen the log so the note just added is on top.
            flyout!.Hide();
            // A new flyout is built, so the list includes the note just logged.
            ShowLog();
        };
        clear.Click += (_, _) =>
        {
            // The result is not checked, and the flyout closes whether or not the log was cleared.
            _vm.Execute("automix.clearLog");
            flyout!.Hide();
        };
        flyout.ShowAt(_log);
    }

    /// <summary>
    /// from is a log index; to is a later log index or null for now, and anchor is where the flyout
    /// opens.
    /// </summary>
    internal void ShowLogChanges(int from, int? to, Control? anchor)
    {
        var log = _vm.Session.AutoMixLog;
        // The Later comboBox lists the states a line may be compared with, Now first
        // (a later state whose line was dropped past the cap has none saved, so it
        // is left out).
        var later = Enumerable.Range(from + 1, Math.Max(0, log.Count - from - 1))
            .Where(_vm.Session.HasAutoMixLogState)
            .ToList();
        var target = new ComboBox
        {
            Name = "AutoMixLogChangesTo",
            Height = 24,
            MinHeight = 24,
            FontSize = 10,
            MaxWidth = 420,
            ItemsSource = new[] { "Now" }.Concat(later.Select(n => log[n].ToString())).ToList(),
            SelectedIndex = to is { } t ? later.IndexOf(t) + 1 : 0,
        };

        // Maps the current selection back through later to a log index, matching the list built
        // above.
        JsonObject? Compared() => (JsonObject?)_vm.Execute("automix.logChanges", target.SelectedIndex > 0
            ? new JsonObject { ["from"] = from, ["to"] = later[target.SelectedIndex - 1] }
            : new JsonObject { ["from"] = from });

        // A failed command gives null here, which shows InfoText in place of the table.
        var changes = _vm.Execute("automix.logChanges", to is { } toIndex
            ? new JsonObject { ["from"] = from, ["to"] = toIndex }
            : new JsonObject { ["from"] = from })?["changes"] as JsonArray;

        var grid = new Grid
        {
            Name = "AutoMixLogChangesTable",
            ColumnDefinitions = new("Auto,Auto,Auto,Auto"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Row 0 holds the header, so change rows start at 1.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var rows = 0;

        Control Cell(int row, int column, string text, bool strong)
        {
            var cell = new TextBlock { Text = text, FontSize = 10, Margin = new Thickness(0, 0, 16, 0) };
            if (strong)
            {
                cell.Classes.Add("strong");
            }
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            return cell;
        }

        grid.Children.Add(Cell(0, 0, "Track", true));
        grid.Children.Add(Cell(0, 1, "What", true));
        grid.Children.Add(Cell(0, 2, "Was", true));
        grid.Children.Add(Cell(0, 3, "Now", true));

        // Each change supplies track, what, from and to strings, and a missing value shows as an
        // empty cell.
        foreach (var node in changes ?? new JsonArray())
        {
            rows++;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Children.Add(Cell(rows, 0, (string?)node!["track"] ?? "", false));
            grid.Children.Add(Cell(rows, 1, (string?)node["what"] ?? "", false));
            grid.Children.Add(Cell(rows, 2, (string?)node["from"] ?? "", false));
            grid.Children.Add(Cell(rows, 3, (string?)node["to"] ?? "", false));
        }

        var content = new StackPanel { Spacing = 6, Margin = new Thickness(8), MaxWidth = 640 };
        content.Children.Add(new TextBlock { Text = "Since before: " + log[from], FontSize = 10, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "To", FontSize = 10, VerticalAlignment = VerticalAlignment.Center },
                target,
            },
        });
        // Three cases: a failed command shows InfoText, any rows show the scrolling table and an
        // empty result shows that nothing changed.
        content.Children.Add(changes is null
            ? new TextBlock { Text = _vm.InfoText, FontSize = 10, TextWrapping = TextWrapping.Wrap }
            : rows > 0
                ? new ScrollViewer { MaxHeight = 360, Content = grid }
                : new TextBlock { Text = "Nothing changed.", FontSize = 10 });

        var flyout = new Flyout { Placement = PlacementMode.Bottom, Content = content };

        // The comparison is run only as a check: if it fails, the flyout stays as it is, and
        // otherwise a new flyout fetches the changes again for the new target.
        void OnTargetChanged(object? sender, SelectionChangedEventArgs e)
        {
            var next = Compared()?["changes"] as JsonArray;
            if (next is null)
            {
                return;
            }

            // Unhooked before reopening so this combo box, which is no longer shown, cannot open
            // another flyout.
            target.SelectionChanged -= OnTargetChanged;
            flyout?.Hide();
            // Selection 0 maps to null, which compares with now.
            ShowLogChanges(from, later.Count > 0 && target.SelectedIndex > 0 ? later[target.SelectedIndex - 1] : null, anchor);
        }

        target.SelectionChanged += OnTargetChanged;
        // Falls back to the log button when the anchor is no longer in the visual tree, such as a
        // Changes button whose log flyout has closed.
        flyout.ShowAt(anchor is not null && anchor.IsAttachedToVisualTree() ? anchor : _log);
    }

    internal void ShowAutoFix()
    {
        var target = new NumericUpDown
        {
            Name = "AutoMixAutoFixTarget",
            Minimum = 1,
            Maximum = 100,
            // The last goal a person set, or five above the current score, at least 85.
            Value = _vm.Session.Project.MixGoal
                ?? Math.Min(100, Math.Max(85, (_vm.Session.AutoMix?.Score ?? 0) + 5)),
            Increment = 5,
            Width = 110,
            FormatString = "0",
        };
        var run = new Button { Name = "AutoMixAutoFixRun", Content = "Fix", Height = 24 };
        var flyout = new Flyout { Placement = PlacementMode.Bottom, Content = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(8),
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { Dim("Up to a score of"), target, run },
                },
                Dim("Safe suggestions only, the most serious first; each step is checked on a render, and one that lowers the score is undone."),
            },
        } };
        run.Click += async (_, _) =>
        {
            flyout.Hide();
            // An empty box falls back to 85, and the cast drops any fraction typed in.
            await AutoFixAsync((int)(target.Value ?? 85));
        };
        flyout.ShowAt(_autoFix);
    }

    /// <summary>
    /// Fixes the mix up to a target score; each step is checked on a render
    /// and undone if it lowers the score.
    /// </summary>
    public async Task AutoFixAsync(int target)
    {
        // End runs in the finally block, so it is reached even when the command throws, and then
        // it gets a null result.
        Begin($"Fixing on to a score of {target}…");
        JsonNode? result = null;
        try
        {
            result = await _vm.ExecuteAsync("automix.autoFix", new JsonObject { ["target"] = target });
        }
        finally
        {
            End(result);
        }
        // The status is written only when the result has a steps array; otherwise it is left as
        // End left it.
        if (result?["steps"] is JsonArray taken)
        {
            _status.Text = taken.Count == 0
                ? "Nothing safe to fix, or the score is already there."
                : $"Score {(int?)result["score"]}: " + string.Join("; ", taken.OfType<JsonObject>().Select(x =>
                    $"{(string?)x["title"]} {(int)x["before"]!}→{(int)x["after"]!}{((bool)x["kept"]! ? "" : " (undone)")}"));
        }
    }
}
