/*
 * Handles keyboard shortcuts for the Auto-Mix window, and defines a dialog that suggests new track
 * names and applies the ones the user keeps ticked. Most shortcuts send a named command with JSON
 * arguments through the view model's Execute. Plain keys fall through to card navigation only when
 * the cards view is showing. The naming dialog asks the session for a plan asynchronously and
 * drops replies that a newer refresh or a project change has made stale. It builds one checkbox
 * row per suggestion and sends every ticked track id in a single "project.autoNameTracks" command
 * before closing.
 */
using System.Text.Json.Nodes;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.Engine;

using Avalonia;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace AlsaFen.App.Views;

/// <summary>
/// The Auto-Mix explorer window.
/// Analyze the project, pick fixes, audition each candidate in the real mix,
/// and accept to edit the session.
/// </summary>
public sealed partial class AutoMixWindow : Window, IBusyWindow
{
    enum Tab { Suggestions, Plan, Stage, Tone }

    /// <summary>
    /// Each branch that awaits sets Handled before its first await, because event routing carries
    /// on once this async void handler yields.
    /// </summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys already consumed, or typed into a text box, are left alone so that shortcuts never
        // steal typing.
        if (e.Handled || e.Source is TextBox) { return; }

        // Escape closes an open track story first, and the window when none is open.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            // Clearing the field makes the next Escape close the window.
            if (_storyFlyout is { } story) { story.Hide(); _storyFlyout = null; }
            else Close();
            return;
        }

        // Plain B toggles the before-Auto-Mix comparison, sending the inverse of the current flag,
        // and only while the session allows the comparison.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.B
            && _vm.Session.CanCompareBeforeAutoMix)
        {
            e.Handled = true;
            _vm.Execute("automix.compareBefore", new JsonObject
            {
                ["on"] = !_vm.Session.ComparingBeforeAutoMix
            });
            return;
        }

        // Plain R toggles hearing the reference, but only when a reference meter exists; Ctrl or
        // Cmd with R is handled further down.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.R
            && _vm.Session.AutoMixReferenceMeter() is not null)
        {
            e.Handled = true;
            _vm.Execute("automix.listenReference", new JsonObject
            {
                ["on"] = !_vm.Session.AutoMixHearingReference
            });
            return;
        }

        // The picked set is copied into an array before the await, so picking or unpicking during
        // acceptance cannot change the batch.
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.Enter
            && _picked.Count > 0 && !_vm.Session.IsAutoMixRunning)
        {
            e.Handled = true;
            await AcceptSelectedAsync([.. _picked]);
            return;
        }

        // Control and Meta are both accepted so the shortcut works with either key.
        if ((e.KeyModifiers == KeyModifiers.Control || e.KeyModifiers == KeyModifiers.Meta)
            && e.Key == Key.R && !_vm.Session.IsAutoMixRunning)
        {
            e.Handled = true;
            await AnalyzeAsync(false);
            return;
        }

        // Card navigation needs visible cards and no modifier, which leaves modified keys to
        // bubble on.
        if (!_cardsView.IsVisible || _cardOrder.Count == 0 || e.KeyModifiers != KeyModifiers.None) { return; }

        // The index is -1 when the current card id is not in the order, and then either arrow key
        // jumps to the first card.
        var index = _cardOrder.FindIndex(c => c.Item1.Id == _currentCard);
        var finding = index >= 0 ? _cardOrder[index].Item1 : null;
        switch (e.Key)
        {
            case Key.Down or Key.Right:
                // With 5 cards, Down at index 4 stays at 4, and at index -1 it goes to 0.
                MoveCard(index < 0 ? 0 : Math.Min(index + 1, _cardOrder.Count - 1));
                break;
            case Key.Up or Key.Left:
                MoveCard(index < 0 ? 0 : Math.Max(index - 1, 0));
                break;
            // Enter accepts the finding's first fix.
            case Key.Enter when finding is { Fixes.Count: > 0 } && !_vm.Session.IsAutoMixRunning:
                e.Handled = true;
                await AcceptAsync(finding.Id, finding.Fixes[0].Id);
                return;
            case Key.D when finding is not null:
                _vm.Execute("automix.dismiss", new JsonObject { ["id"] = finding.Id });
                break;
            case Key.Space when finding is { Fixes.Count: > 0 }:
                // Space ends the current preview without accepting when this finding is already
                // being previewed, and otherwise starts a preview of it.
                if (_vm.Session.AutoMixPreviewing is { } previewing && previewing.Item1 == finding.Id)
                {
                    _vm.Execute("automix.endPreview", new JsonObject { ["accept"] = false });
                }
                else
                {
                    _vm.Execute("automix.preview", new JsonObject { ["id"] = finding.Id });
                }
                break;
            case Key.A when finding is { Fixes.Count: > 0 }:
                // Remove returns false when the id is absent, so this toggles the finding in or
                // out of the picked set.
                if (!_picked.Remove(finding.Id)) { _picked.Add(finding.Id); }
                // Cards are redrawn so the new picked state shows.
                ShowCards(_vm.Session.AutoMix);
                break;
            default:
                // Unhandled keys return without setting Handled, so they keep routing.
                return;
        }
        // Reached by every case that breaks, including the arrow keys, dismiss, preview and pick.
        e.Handled = true;
    }
}

/// <summary>
/// A window that lists suggested names per track, each with a tick box, and renames the ticked
/// tracks on Apply.
/// </summary>
public sealed class AutoNameWindow : Window
{
    /// <summary>
    /// These are passed with a row count to DialogLayout.ListWindowHeight to size the window;
    /// MinListHeight also serves as the minimum window height.
    /// </summary>
    public const double Chrome = 128, RowStep = 26, MinListHeight = 180;
    readonly Window? _owner;
    /// <summary>
    /// _resizedByHand is set by a user drag, and _fitted after the first fill, so auto-fitting
    /// happens at most once and never undoes a manual size.
    /// </summary>
    bool _resizedByHand, _fitted;
    readonly MainViewModel _vm;
    /// <summary>
    /// This is the project generation when the window opened; a plan that arrives after the
    /// generation has changed is dropped.
    /// </summary>
    readonly long _generation;
    readonly StackPanel _rows;
    readonly CheckBox _onlyUnnamed;
    readonly TextBlock _status;
    readonly Button _apply;
    readonly List<(ulong TrackId, CheckBox Tick)> _ticks = new();
    /// <summary>
    /// Each refresh takes the next number, and only the reply to the newest one fills the list.
    /// </summary>
    int _request;

    public AutoNameWindow(MainViewModel vm, Window? owner = null)
    {
        _owner = owner; _vm = vm;
        _generation = vm.Session.ProjectGeneration;
        Title = "Auto-Name Tracks";
        Width = 560;
        // The plan is not known yet, so the first height uses the project's full track count; Fill
        // refits to the suggestion count.
        Height = DialogLayout.ListWindowHeight(
            owner, Chrome, vm.Session.Project.Tracks.Count, RowStep, MinListHeight);
        MinWidth = 420; MinHeight = MinListHeight;
        Resized += (_, e) =>
        {
            if (e.Reason == WindowResizeReason.User) { _resizedByHand = true; }
        };
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        _rows = new StackPanel { Spacing = 2 };
        _onlyUnnamed = new CheckBox
        {
            Name = "OnlyUnnamedTracks",
            Content = "Only unnamed tracks (default, file or role names)",
            IsChecked = true
        };
        _status = new TextBlock { Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
        _apply = new Button { Name = "ApplyAutoNames", Content = "Apply", IsEnabled = false };

        var refresh = new Button { Name = "RefreshAutoNames", Content = "Refresh" };
        // The returned task is discarded, so a refresh runs in the background.
        refresh.Click += (_, _) => RefreshAsync();
        _onlyUnnamed.IsCheckedChanged += (_, _) => RefreshAsync();
        _apply.Click += (_, _) => Apply();

        var ticks = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,*,*,*"),
            Margin = new Thickness(0, 8, 0, 4)
        };
        ticks.Children.Add(Label("TRACK", 1));
        ticks.Children.Add(Label("NEW NAME", 2));
        ticks.Children.Add(Label("WHY", 3));

        var top = new DockPanel { Margin = new Thickness(12) };
        var head = new StackPanel { Spacing = 6 };
        head.Children.Add(_onlyUnnamed);
        head.Children.Add(ticks);
        DockPanel.SetDock(head, Dock.Top);

        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var actions = new StackPanel { Spacing = 8, Orientation = Orientation.Horizontal };
        actions.Children.Add(refresh);
        actions.Children.Add(_apply);
        DockPanel.SetDock(actions, Dock.Right);
        bottom.Children.Add(actions);
        bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom);

        top.Children.Add(head);
        top.Children.Add(bottom);
        top.Children.Add(new ScrollViewer { Content = _rows });
        Content = top;
        // The first plan is requested as soon as the layout exists.
        RefreshAsync();
    }

    static TextBlock Label(string text, int column) =>
        new() { Text = text, Opacity = 0.7, FontSize = 10,
                [Grid.ColumnProperty] = column };

    public static void ShowFor(Window owner, MainViewModel vm)
    {
        // Only one naming dialog exists per owner; asking again brings the open one forward.
        var existing = owner.OwnedWindows.OfType<AutoNameWindow>().FirstOrDefault();
        if (existing is not null) { existing.Activate(); return; }
        new AutoNameWindow(vm, owner).Show(owner);
    }

    /// <summary>The tracks still ticked, as ids.</summary>
    public IReadOnlyList<ulong> Ticked =>
        _ticks.Where(t => t.Tick.IsChecked == true).Select(t => t.TrackId).ToList();

    public async Task RefreshAsync()
    {
        // The request number is captured before the await so the reply can be checked against
        // later refreshes.
        var id = ++_request;
        _status.Text = "Reading tracks…";
        _rows.Children.Clear();
        var project = _vm.Session.Project;
        var onlyUnnamed = _onlyUnnamed.IsChecked == true;
        var suggestions = await _vm.Session.AutoNamePlanAsync(onlyUnnamed: onlyUnnamed);
        // For example, toggling the filter twice quickly starts requests 1 and 2; reply 1 fails
        // the check and only reply 2 fills the rows.
        if (id != _request || _generation != _vm.Session.ProjectGeneration) { return; }
        Fill(suggestions);
    }

    void Fill(IReadOnlyList<TrackNameSuggestion> plan)
    {
        _rows.Children.Clear();
        // Ticks are rebuilt together with the rows, so Ticked only reports tracks that are shown.
        _ticks.Clear();
        var project = _vm.Session.Project;
        foreach (var s in plan)
        {
            var track = project.FindTrack(s.TrackId);
            // Suggestions for tracks no longer in the project get no row and no tick.
            if (track is null) { continue; }
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("28,*,*,*"),
                MinHeight = 24
            };
            var tick = new CheckBox { Name = $"AutoName{s.TrackId}", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
            // Apply stays enabled only while at least one box is ticked.
            tick.IsCheckedChanged += (_, _) =>
                _apply.IsEnabled = _ticks.Any(t => t.Tick.IsChecked == true);
            row.Children.Add(tick);

            var from = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // The swatch shows the track's current colour, and the second swatch shows the
            // suggested colour.
            from.Children.Add(new Border
            {
                Width = 4, Height = 16, VerticalAlignment = VerticalAlignment.Center,
                Background = Brush.Parse(track.Color)
            });
            from.Children.Add(new TextBlock
            {
                Text = s.CurrentName, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(from, 1);
            row.Children.Add(from);

            var to = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            to.Children.Add(new Border
            {
                Width = 4, Height = 16, VerticalAlignment = VerticalAlignment.Center,
                Background = Brush.Parse(s.Color)
            });
            to.Children.Add(new TextBlock
            {
                Text = s.Name, FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(to, 2);
            row.Children.Add(to);

            var why = new TextBlock
            {
                Text = Why(s), Opacity = 0.7, FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The full evidence goes in a tooltip because the label is trimmed.
            ToolTip.SetTip(why, s.Evidence);
            Grid.SetColumn(why, 3);
            row.Children.Add(why);

            _rows.Children.Add(row);
            _ticks.Add((s.TrackId, tick));
        }
        _apply.IsEnabled = _ticks.Count > 0;
        // Fitting happens on the first fill only, and only if the user has not resized the window.
        if (!_fitted && !_resizedByHand)
        {
            Height = DialogLayout.ListWindowHeight(
                _owner, Chrome, _ticks.Count, RowStep, MinListHeight);
        }
        _fitted = true;
        // The empty-plan message follows the filter; an indeterminate box counts as checked.
        _status.Text = plan.Count == 0
            ? (_onlyUnnamed.IsChecked != false
                ? "Every unnamed track is named, or its content gives no role yet."
                : "No track gets a different name.")
            : $"{plan.Count} track(s) to rename.";
    }

    /// <summary>Where a suggested name comes from, in a few words.</summary>
    static string Why(TrackNameSuggestion s) => s.Source switch
    {
        TrackRoleSource.FileName => "file name: " + s.Evidence,
        TrackRoleSource.Audio => "the sound",
        TrackRoleSource.Notes => "notes: " + s.Evidence,
        TrackRoleSource.Instrument => "instrument: " + s.Evidence,
        _ => s.Evidence
    };

    public void Apply()
    {
        var ticked = Ticked;
        // Nothing is sent when no box is ticked.
        if (ticked.Count == 0) { return; }
        // Each ulong id is converted to a JsonNode to build the array, and the current filter
        // setting is sent along with it.
        var reply = _vm.Execute("project.autoNameTracks", new JsonObject
        {
            ["trackIds"] = new JsonArray(ticked.Select(id => (JsonNode?)id).ToArray()),
            ["onlyUnnamed"] = _onlyUnnamed.IsChecked != false
        });
        // The reply array's length is reported as the rename count; any other reply leaves the
        // info text unchanged.
        if (reply is JsonArray renamed) { _vm.InfoText = $"Auto-Name: {renamed.Count} track(s) renamed."; }
        // Close is queued on the UI thread, so it runs after the current click handling has
        // finished.
        Dispatcher.UIThread.Post(Close);
    }
}
