using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Updates;

namespace AlsaFen.App.Views;

/// <summary>
/// Release notes. Launched once after an update — exactly once, even if the process dies
/// while showing it — and from Help ▸ What's New at any time. A normal window for the same
/// reason <see cref="UpdateWindow"/> is one: a modal dialog blocks the main window's close,
/// and closing the main window is what exits the process.
/// </summary>
public sealed class WhatsNewWindow : Window, IApplicationWindow
{
    private WhatsNewWindow(IReadOnlyList<ReleaseNote> notes, bool afterUpdate)
    {
        Title = "What's New";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        // Cancel rather than OK: CloseWindow (main window) exits the process; any other
        // window closes. What's New must never quit the application.
        var ok = new Button { Content = "OK", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = true, IsCancel = true, Name = "WhatsNewOk" };
        ok.Click += delegate { Close(); };

        // Built by the same helper that other callers in the assembly can use, so release notes
        // look identical wherever they appear.
        var notesPanel = BuildNotes(notes);
        notesPanel.Name = "WhatsNewNotes";

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = afterUpdate ? $"GAS Music Studio has been updated to {ReleaseInfo.Version}." : $"You have GAS Music Studio {ReleaseInfo.Version}.",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11,
                },
                new ScrollViewer { MaxHeight = 440, Content = notesPanel },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok } },
            },
        };
    }

    internal static StackPanel BuildNotes(IReadOnlyList<ReleaseNote> notes)
    {
        var panel = new StackPanel { Spacing = 14 };
        foreach (var note in notes)
        {
            var section = new StackPanel { Spacing = 6 };
            section.Children.Add(new TextBlock
            {
                Text = "GAS Music Studio " + note.Version,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
            });
            foreach (var (heading, entries) in note.Sections)
            {
                // Headings with no entries are skipped; a release can still show only its version
                // line.
                if (entries.Count == 0)
                {
                    continue;
                }
                var title = new TextBlock { Text = heading.ToUpperInvariant(), FontSize = 9, FontWeight = FontWeight.SemiBold };
                // Bound through the resource rather than set once, so the heading color follows
                // theme changes.
                title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Nd.Brush.Accent"));
                section.Children.Add(title);
                foreach (var entry in entries)
                {
                    // A bullet and wrapping text — ItemsControl centers a bare TextBlock
                    // and there is no bullet-list control.
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*") };
                    row.Children.Add(new TextBlock { Text = "•", FontSize = 11 });
                    var text = new TextBlock { Text = entry, TextWrapping = TextWrapping.Wrap, FontSize = 11 };
                    Grid.SetColumn(text, 1);
                    row.Children.Add(text);
                    section.Children.Add(row);
                }
            }
            panel.Children.Add(section);
        }
        return panel;
    }

    /// <summary>Every non-empty release up to and including the running one.</summary>
    internal static IReadOnlyList<ReleaseNote> History()
    {
        // Comparison is by build number, so notes for releases newer than the running one are left
        // out, for example a list that already holds notes for a later build.
        var current = UpdateService.BuildOf(ReleaseInfo.Version);
        return ReleaseNotes.All.Where(n => !n.IsEmpty && UpdateService.BuildOf(n.Version) <= current).ToList();
    }

    /// <summary>Shows once after an update; a no-op otherwise.</summary>
    public static bool ShowAfterUpdate(Window owner, MainViewModel vm)
    {
        var pending = vm.PendingWhatsNew;
        // Marked seen before the window opens, so a crash while the notes are showing does not
        // bring them back on the next start; that is the once-only guarantee.
        vm.MarkWhatsNewSeen();
        // With nothing pending, the mark is still recorded and nothing is shown.
        if (pending.Count == 0)
        {
            return false;
        }
        new WhatsNewWindow(pending, afterUpdate: true).Show(owner);
        return true;
    }

    /// <summary>
    /// Shows the full history with no seen-state check, so it can be opened any number of times.
    /// </summary>
    public static void ShowHistory(Window owner) => new WhatsNewWindow(History(), afterUpdate: false).Show(owner);
}
