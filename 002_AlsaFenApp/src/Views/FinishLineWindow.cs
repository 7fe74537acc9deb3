/*
 * Shows a production sign-off scorecard for the view model's live session and lets the user act on
 * each item. Refresh asks the view model for a fresh report and then rewrites the header texts,
 * rebuilds one progress bar per stage, and rebuilds the item rows grouped under stage headers. Row
 * derives each row's badge, reason text and buttons from the item's state and mark. Every button,
 * and a click on the row itself, calls back into the view model, which owns all changes. Report
 * and Shown keep the last score and the rows on screen until the next Refresh.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>The Finish Line: live production sign-off playbook.</summary>
public sealed partial class FinishLineWindow : Window
{
    /// <summary>
    /// Source of every report and the target of every action; ShowFor also compares it to find an
    /// already open window.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// Header texts that Refresh overwrites on every call.
    /// </summary>
    private readonly TextBlock _overall, _summary;
    /// <summary>
    /// Holds one StageBar per stage, cleared and refilled on every Refresh.
    /// </summary>
    private readonly WrapPanel _stages;
    /// <summary>
    /// Holds the stage headers and item rows, rebuilt on every Refresh.
    /// </summary>
    private readonly StackPanel _rows;
    /// <summary>
    /// Read by Refresh to hide closed rows; an unchecked or indeterminate box shows every row.
    /// </summary>
    private readonly CheckBox _onlyOpen;
    /// <summary>
    /// Deadline text and target number that SetDeadline reads; Refresh writes the target back
    /// unless the box has focus.
    /// </summary>
    private readonly TextBox _deadline;
    private readonly NumericUpDown _target;
    /// <summary>
    /// Shows the counts after a Refresh, and also the error text when scoring or deadline parsing
    /// fails.
    /// </summary>
    private readonly TextBlock _status;
    /// <summary>The last score.</summary>
    public FinishReport? Report { get; private set; }
    /// <summary>The rows the playbook is showing, grouped per stage.</summary>
    public IReadOnlyList<FinishItem> Shown { get; private set; } = [];

    /// <summary>
    /// Event-handler signature that ignores its sender and arguments and simply rescores.
    /// </summary>
    private void Changed(object? sender, EventArgs e) => Refresh();

    /// <summary>Show only open rows, or all of them.</summary>
    public void SetOnlyOpen(bool only) { _onlyOpen.IsChecked = only; Refresh(); }

    /// <summary>Read the deadline boxes and set the day.</summary>
    public void SetDeadline()
    {
        // A null box counts as empty, and empty text clears the deadline because date stays null.
        var text = (_deadline.Text ?? "").Trim();
        DateOnly? date = null;
        if (text.Length > 0)
        {
            // Only the exact ISO form is accepted, read with the invariant culture, so "2026-1-5"
            // or "24.12.2026" fails.
            if (!DateOnly.TryParseExact(text, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var day))
            {
                // On a bad date only the hint is shown and nothing is sent to the view model.
                _status.Text = "Write the deadline as yyyy-MM-dd, for example 2026-12-24.";
                return;
            }
            date = day;
        }
        // NumericUpDown gives a decimal?; the cast drops the fraction (3.7 becomes 3) and an empty
        // box stays null.
        _vm.SetFinishDeadline(date, _target.Value is { } t ? (int)t : null, false);
    }

    /// <summary>
    /// Maps a state to a theme resource key; Snoozed and NotApplicable both fall through to the dim
    /// text brush.
    /// </summary>
    internal static string StateBrush(FinishState state) => state switch
    {
        FinishState.Pass => "Nd.Brush.Play",
        FinishState.Fail => "Nd.Brush.Error",
        FinishState.Unknown => "Nd.Brush.Solo",
        _ => "Nd.Brush.TextDim",
    };

    /// <summary>
    /// Unknown has no case of its own and gets the dot icon.
    /// </summary>
    private static Controls.IconKind StateIcon(FinishState state) => state switch
    {
        FinishState.Pass => Controls.IconKind.Check,
        FinishState.Fail => Controls.IconKind.Close,
        FinishState.Snoozed => Controls.IconKind.Clock,
        FinishState.NotApplicable => Controls.IconKind.Minus,
        _ => Controls.IconKind.Dot,
    };

    /// <summary>
    /// Every state except NotApplicable shows its enum name.
    /// </summary>
    private static string StateTitle(FinishState state) =>
        state == FinishState.NotApplicable ? "N/A" : state.ToString();

    /// <summary>Score the live session and fill the panel and the playbook.</summary>
    public void Refresh()
    {
        // An ArgumentException leaves the panel as it was and keeps the previous Report, because
        // the assignment never happens; other exceptions propagate.
        try { Report = _vm.FinishStatus(); }
        catch (ArgumentException ex) { _status.Text = ex.Message; return; }
        var report = Report;

        // A null percent means the report had nothing to score.
        _overall.Text = report.OverallPercent is { } p ? $"{p} % ready" : "Nothing to score yet";
        var d = report.Deadline;
        // A null current stage is shown as every stage passing.
        _summary.Text = report.Current is { } current
            ? "Now: " + FinishLine.StageTitle(current)
            : "Every stage passes";
        // Only the part of StatusText after its first " · " is kept; "A · B · C" splits into two
        // pieces and yields "B · C", and text without the separator adds nothing after the dot.
        _summary.Text += " · profile: "
            + (report.Genre is { } g ? AutoArranger.GenreName(g) : "off")
            + " (Arrangement Advice)"
            + (d.Date is null ? "" : " · " + FinishLine.StatusText(report).Split(" · ", 2).ElementAtOrDefault(1));
        // Skipping a focused box keeps a refresh from overwriting a number the user is typing.
        if (!_target.IsFocused) _target.Value = d.Target;

        _stages.Children.Clear();
        foreach (var stage in report.Stages) _stages.Children.Add(StageBar(stage));

        // Rows grouped under their stage; with "Only open" on, closed rows are left out.
        var only = _onlyOpen.IsChecked == true;
        // Copied into a list so Shown stays fixed until the next Refresh.
        Shown = report.Items.Where(i => !only || i.IsOpen).ToList();
        _rows.Children.Clear();
        // GroupBy keeps stages in the order their first item appears in report.Items.
        foreach (var group in Shown.GroupBy(i => i.Stage))
        {
            // Each item's stage must have an entry in report.Stages, or First throws.
            var score = report.Stages.First(s => s.Stage == group.Key).Score;
            // A stage score of 0.874 is shown as "87 %"; a null score reads "not scored".
            _rows.Children.Add(new TextBlock
            {
                Name = "FinishStageHeader",
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 6, 0, 0),
                Text = FinishLine.StageTitle(group.Key)
                    + (score is { } sv ? $" · {Math.Round(sv * 100):0} %" : " · not scored"),
            });
            foreach (var item in group) _rows.Children.Add(Row(item));
        }
        // Counts run over all items, not just Shown, so they stay the same with "Only open" on.
        var failing = report.Items.Count(i => i.State == FinishState.Fail);
        // An empty Shown reads "Nothing open." whether it was filtered or the report had no items.
        _status.Text = Shown.Count == 0
            ? "Nothing open."
            : $"{failing} failing · {report.Items.Count(i => i.State == FinishState.Unknown)} unknown · "
              + $"{report.Items.Count(i => i.State == FinishState.Snoozed)} snoozed · "
              + "unknown, snoozed and N/A items count neither way · click a row to go there · Fix is one Undo step";
    }

    /// <summary>
    /// Builds one label, bar and percent for a stage; Tag holds the stage score object.
    /// </summary>
    private Control StageBar(FinishStageScore stage)
    {
        // Score is a 0–1 fraction scaled to the bar's 0–100 range; a null score draws an empty bar
        // but is labelled "–", not "0 %".
        var bar = new ProgressBar
        {
            Name = "FinishStageBar",
            Minimum = 0,
            Maximum = 100,
            Value = (stage.Score ?? 0) * 100,
            Width = 72,
            Height = 6,
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = stage,
        };
        // The tooltip gives the per-state counts behind the percent.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children =
            {
                new TextBlock { Text = stage.Title, VerticalAlignment = VerticalAlignment.Center },
                bar,
                new TextBlock
                {
                    Text = stage.Score is { } score ? $"{Math.Round(score * 100):0} %" : "–",
                    Opacity = 0.7,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
            [ToolTip.TipProperty] = $"{stage.Title}: {stage.Passed} passed, {stage.Failed} failing, {stage.Unknown} unknown, "
                + $"{stage.Snoozed} snoozed, {stage.NotApplicable} not applicable",
        };
    }

    /// <summary>
    /// Builds one item row: a badge and title, a reason line, and only the buttons that fit the
    /// item's state and mark.
    /// </summary>
    private Control Row(FinishItem item)
    {
        // Black text on purpose, since the badge background is the bright state brush.
        var state = new TextBlock
        {
            Text = StateTitle(item.State),
            Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var badge = new Border
        {
            Name = "FinishState",
            Padding = new Thickness(6, 1),
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    new Controls.Icon
                    {
                        Kind = StateIcon(item.State), Width = 9, Height = 9,
                        Foreground = Brushes.Black, VerticalAlignment = VerticalAlignment.Center,
                    },
                    state,
                },
            },
        };
        // The brush resolves live, so switching themes recolours the badge.
        badge.Bind(Border.BackgroundProperty, this.GetResourceObservable(StateBrush(item.State)));

        var title = new TextBlock
        {
            Name = "FinishTitle",
            Text = item.Title,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var titleLine = new WrapPanel { ItemSpacing = 8, LineSpacing = 2, Children = { badge, title } };

        // A snooze with no Until date reads "Snoozed until cleared"; a profile-driven N/A names
        // the session's current energy profile, or leaves the name empty when there is none.
        var reason = item.State switch
        {
            FinishState.Snoozed =>
                "Snoozed until " + (item.Mark?.Until is { } u
                    ? u.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                    : "cleared")
                + " — now: " + item.Reason,
            FinishState.NotApplicable => item.ByGenre
                ? "Not part of the " + (_vm.Session.EnergyProfile is { } gp ? AutoArranger.GenreName(gp) : "")
                    + " profile — " + item.Reason
                : "Marked not applicable — " + item.Reason,
            _ => item.Reason,
        };
        var detail = new TextBlock
        {
            Name = "FinishReason",
            Text = reason,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
        };
        var buttons = new WrapPanel { ItemSpacing = 6, LineSpacing = 4 };
        // Fix: the action that can make this item pass, run as one Undo step.
        if (item.Fix is { } fix && item.State == FinishState.Fail)
        {
            var fixButton = new Button
            {
                Name = "FinishFix",
                Content = "Fix: " + fix.Title,
                Classes = { "tb" },
                Tag = item,
                [ToolTip.TipProperty] = "Runs " + fix.Operation + " — one Undo step",
            };
            // Handled stops the click from bubbling further after the fix has run.
            fixButton.Click += (_, e) => { e.Handled = true; _vm.RunFinishFix(item.Id); };
            buttons.Children.Add(fixButton);
        }
        // Offered for failing or unknown items that name an area; "view.masteringAssistant" gets
        // its own label, and any other area is labelled as Arrangement Advice.
        if (item.Check.Open is { } area && (item.State is FinishState.Fail or FinishState.Unknown))
        {
            var open = new Button
            {
                Name = "FinishOpen",
                Content = area == "view.masteringAssistant"
                    ? "Mastering Assistant…" : "Arrangement Advice…",
                Classes = { "tb" },
                [ToolTip.TipProperty] = "Open the window that helps with this item",
            };
            // The area string is passed to Execute as the command to run.
            open.Click += (_, e) => { e.Handled = true; _vm.Execute(area, null); };
            buttons.Children.Add(open);
        }

        // Items left out by the genre profile get no mark buttons, so the user can neither snooze
        // them nor bring them back here.
        if (!item.ByGenre)
        {
            // A manual N/A mark, or a snoozed state, gets one button that clears the mark by
            // passing null kind and days.
            if (item.Mark is { } scratch && (scratch.Kind == FinishMarkKind.NotApplicable
                || item.State == FinishState.Snoozed))
            {
                var clear = new Button
                {
                    Name = "FinishClearMark",
                    Content = scratch.Kind == FinishMarkKind.Snoozed ? "Wake" : "Applies",
                    Classes = { "tb" },
                    [ToolTip.TipProperty] = "Count this item again",
                };
                clear.Click += (_, e) => { e.Handled = true; _vm.SetFinishItem(item.Id, null, null); };
                buttons.Children.Add(clear);
            }
            else if (item.State != FinishState.Pass)
            {
                // Only non-passing, unmarked items can be snoozed or marked N/A.
                var snooze = new Button
                {
                    Name = "FinishSnooze",
                    Content = "Snooze",
                    Classes = { "tb" },
                    [ToolTip.TipProperty] = "Leave this item out of the score for a while: it counts neither as "
                                            + "passed nor as failed",
                };
                var menu = new MenuFlyout();
                // Each menu entry carries its snooze length in days; null means until cleared.
                foreach (var (header, days, name) in new[]
                         {
                             ("1 Day", (int?)1, "FinishSnoozeDay"),
                             ("1 Week", (int?)7, "FinishSnoozeWeek"),
                             ("Until Cleared", (int?)null, "FinishSnoozeCleared"),
                         })
                {
                    var choice = new MenuItem { Header = header, Name = name };
                    choice.Click += (_, _) => _vm.SetFinishItem(item.Id, FinishMarkKind.Snoozed, days);
                    menu.Items.Add(choice);
                }
                snooze.Flyout = menu;
                buttons.Children.Add(snooze);

                // "Not applicable" leaves the item out of the score instead of counting it missing.
                var applicable = new Button
                {
                    Name = "FinishNotApplicable",
                    Content = "N/A",
                    Classes = { "tb" },
                    [ToolTip.TipProperty] = "Not applicable to this song: leave it out of the score until you "
                                            + "say it applies",
                };
                applicable.Click += (_, e) =>
                {
                    e.Handled = true;
                    _vm.SetFinishItem(item.Id, FinishMarkKind.NotApplicable, null);
                };
                buttons.Children.Add(applicable);
            }
        }

        // Tests Result, not State, so a snoozed or N/A item whose result did not pass still offers
        // To Notes.
        if (item.Result != FinishState.Pass)
        {
            var toNotes = new Button
            {
                Name = "FinishToNotes",
                Content = "To Notes",
                Classes = { "tb" },
                [ToolTip.TipProperty] = "Add this item to Notes (author Finish Line) at its bar and track, "
                                        + "with its Fix when the note rules allow it",
            };
            toNotes.Click += (_, e) => { e.Handled = true; _vm.FinishToNotes(item.Id); };
            buttons.Children.Add(toNotes);
        }

        var stack = new StackPanel
        {
            Spacing = 3,
            Children = { titleLine, detail },
        };
        // The button panel is added only when at least one button applies, so it leaves no empty
        // gap.
        if (buttons.Children.Count > 0) stack.Children.Add(buttons);

        // Snoozed and N/A rows are dimmed to 0.55 because they count neither way.
        var row = new Border
        {
            Name = "FinishRow",
            Padding = new Thickness(8, 5),
            CornerRadius = new CornerRadius(3),
            Child = stack,
            Tag = item,
            Opacity = item.State is FinishState.Snoozed or FinishState.NotApplicable ? 0.55 : 1,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Bound like the badge, so the row background follows theme changes.
        row.Bind(Border.BackgroundProperty, this.GetResourceObservable("Nd.Brush.Field"));
        // The weight prints with at most one decimal (2 as "2", 1.5 as "1.5"), and the blocker
        // note appears only for blocker checks.
        ToolTip.SetTip(row, item.Id + " · weight " + item.Check.Weight.ToString("0.#")
                        + (item.Check.Blocker ? " · holds up Export Audio when it fails" : "")
                        + (item.Fix is { } fx ? $"\nFix: {fx.Title} ({fx.Operation})" : ""));
        // A left click outside the buttons locates the item.
        row.PointerPressed += (_, e) =>
        {
            // Presses that start on a button are skipped, so pressing Fix or Snooze does not also
            // jump to the item.
            if (e.GetCurrentPoint(row).Properties.IsLeftButtonPressed && e.Source is not Button)
                _vm.LocateFinishItem(item);
        };
        return row;
    }

    /// <summary>One window per view model: a second call activates the open one.</summary>
    public static FinishLineWindow ShowFor(Window owner, MainViewModel vm)
    {
        // Only windows owned by this owner are searched, and a match needs the same view model
        // instance.
        var existing = owner.OwnedWindows.OfType<FinishLineWindow>().FirstOrDefault(w => w._vm == vm);
        if (existing is not null) { existing.Activate(); return existing; }
        var window = new FinishLineWindow(vm);
        window.Show(owner);
        return window;
    }
}
