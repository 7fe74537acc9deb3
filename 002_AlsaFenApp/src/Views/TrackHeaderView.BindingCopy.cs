namespace AlsaFen.App.Views;

using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App;
using AlsaFen.App.ViewModels;

/// <summary>
/// Track header column (fixed left), Studio One style: drag grip, inline name, and in one
/// row M / S / Rec / In / Channel, with the meter column on the right and automation lanes
/// beneath. Clicking selects; the DAW window menu's Track menu drives the active track.
/// </summary>
public partial class TrackHeaderView : UserControl
{
    private TrackViewModel? _subscribedTrack;
    private bool _dragFromName;
    private Point _dragOrigin;

    /// <summary>The name gestures and the track subscriptions (from the constructor).</summary>
    private void WireSubscriptions()
    {
        WireNameInteractions();
        this.DataContextChanged += (_, _) => Subscribe();
        this.AttachedToVisualTree += (_, _) => Subscribe();
        // Detaching drops every subscription, including the static one. Re-attaching subscribes
        // again through the AttachedToVisualTree handler.
        this.DetachedFromVisualTree += (_, _) => Unsubscribe();
        Subscribe();
    }

    private void Unsubscribe()
    {
        // Clearing ItemsSource lets the lists stop following the old track's collections.
        var rows = this.FindControl<ItemsControl>("AutomationRowsList");
        if (rows is not null) { rows.ItemsSource = null; }

        var takeRows = this.FindControl<ItemsControl>("TakeRowsList");
        if (takeRows is not null) { takeRows.ItemsSource = null; }

        if (this._subscribedTrack is not null)
        {
            TakeDragHistory.PropertyChanged -= this.OnTakeDragHistoryChanged;
            this._subscribedTrack.PropertyChanged -= this.OnTrackPropertyChanged;
            this._subscribedTrack.Members.CollectionChanged -= this.OnTakeMembersChanged;
            this._subscribedTrack = null;
        }
    }

    private void Subscribe()
    {
        if (this.DataContext is TrackViewModel track) { this.EnsureSubscribed(track); }
        else { this.Unsubscribe(); }
    }

    /// <summary>WPF parity: StackPanel DataContext can appear before our Root — treat Root as alive.</summary>
    private bool HeaderIsAlive() => this.FindControl<Border>("Root") is not null;

    private void Bind(TrackViewModel track)
    {
        // Before Root exists the template is not loaded, so binding is deferred to a later
        // Subscribe or Bind.
        if (!this.HeaderIsAlive()) { return; }
        var rows = this.FindControl<ItemsControl>("AutomationRowsList");
        if (rows is not null) { rows.ItemsSource = track.AutomationRows; }

        var takeRows = this.FindControl<ItemsControl>("TakeRowsList");
        if (takeRows is not null) { takeRows.ItemsSource = track.TakeLaneRows; }

        // Alive root + grip: bind clicks (PathIcon is not a Button — avoid ElementName / ClearValue hangs).
        this.ApplyTemplateBindings();
    }

    private void WireNameInteractions()
    {
        var name = this.FindControl<TextBlock>("NameText");
        var editor = this.FindControl<TextBox>("NameEditor");

        void BeginRename()
        {
            if (this.DataContext is not TrackViewModel track || name is null || editor is null)
            {
                return;
            }

            editor.Text = track.Track.Name;
            name.IsVisible = false;
            editor.IsVisible = true;
            editor.SelectAll();
            editor.Focus();
        }

        void CommitRename()
        {
            if (this.DataContext is not TrackViewModel track || name is null || editor is null || !editor.IsVisible)
            {
                return;
            }

            track.Workspace.RenameTrack(track, editor.Text);
            editor.IsVisible = false;
            name.IsVisible = true;
        }

        // Registered with handledEventsToo, so presses on child buttons and boxes still reach this
        // handler.
        this.AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (this.DataContext is not TrackViewModel track)
            {
                return;
            }

            var p = e.GetCurrentPoint(this);
            if (p.Properties.IsRightButtonPressed)
            {
                this._dragFromName = false;
                // The menu opens on press, and the drag flag is cleared so a right-press cannot
                // start a reorder.
                TrackContextMenu.Open(track, this);
                e.Handled = true;
                return;
            }

            if (!p.Properties.IsLeftButtonPressed)
            {
                return;
            }

            // Bounds.Size starting at the origin is compared with a position taken relative to the
            // same control.
            var overName = name?.IsVisible == true &&
                new Rect(name.Bounds.Size).Contains(e.GetPosition(name));
            var overEditor = editor?.IsVisible == true &&
                new Rect(editor.Bounds.Size).Contains(e.GetPosition(editor));
            if (overEditor)
            {
                this._dragFromName = false;
                return;
            }

            // The double-click opens the editor here. The DoubleTapped handler below can call
            // BeginRename again, which only resets the same text and focus.
            if (overName && e.ClickCount >= 2)
            {
                BeginRename();
                e.Handled = true;
                return;
            }

            // Selection has no babysitter — the user owns it. StudioOne does exactly this: a plain
            // click on an already-selected track in a multi-selection CHANGES NOTHING. Not on
            // press, not on release (its FunctionSelectTrackEvent asserts currentSelection.length
            // == 1, proof the whole app treats a multi-selection as deliberate). The apply lives in
            // Track.PointerReleased, only for a pure click.
            track.Workspace.SelectTrack(track, e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta), e.KeyModifiers.HasFlag(KeyModifiers.Shift));

            // Only a press on the name arms a reorder drag from this handler.
            if (overName)
            {
                this._dragFromName = true;
                this._dragOrigin = e.GetPosition(this);
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        this.AddHandler(PointerMovedEvent, (_, e) =>
        {
            if (!this._dragFromName || this.DataContext is not TrackViewModel)
            {
                return;
            }

            var p = e.GetPosition(this);
            // The distance is Manhattan. For example, a move of 3 by 2 pixels counts as 5 against
            // StudioMetrics.DragThreshold.
            if (Math.Abs(p.X - this._dragOrigin.X) + Math.Abs(p.Y - this._dragOrigin.Y) < StudioMetrics.DragThreshold)
            {
                return;
            }

            // The flag is cleared so that one press starts at most one drag.
            this._dragFromName = false;
            e.Handled = true;
            MainWindow.Instance?.BeginTrackOrderDrag(this);
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        this.AddHandler(PointerReleasedEvent, (_, e) =>
        {
            // The flag is reset on every release, so a later move without a press never drags.
            this._dragFromName = false;
            if (this.DataContext is not TrackViewModel track)
            {
                return;
            }

            // The deferred half of track selection: a plain left click on a track that IS ALREADY
            // selected (e.g. one of several) focuses it alone — but only if it didn't turn into a
            // drag (a drag still moves the whole selection). Ctrl/Shift click stays as the press did.
            if (e.InitialPressMouseButton == MouseButton.Left &&
                !e.KeyModifiers.HasFlag(KeyModifiers.Control) &&
                !e.KeyModifiers.HasFlag(KeyModifiers.Meta) &&
                !e.KeyModifiers.HasFlag(KeyModifiers.Shift) &&
                new Rect(this.Bounds.Size).Contains(e.GetPosition(this)))
            {
                track.Workspace.ClickTrackRelease(track);
            }

            // Attach the track context menu to the close gestures that have no drag to collide
            // with: ctrl-click and middle-click (feedback: "pare MIDDLE or Control open a Context
            // menu"). Right click already opens it on press; a plain left click stays a select.
            if ((e.InitialPressMouseButton == MouseButton.Left &&
                 e.KeyModifiers.HasFlag(KeyModifiers.Control)) ||
                e.InitialPressMouseButton == MouseButton.Middle)
            {
                this.ShowTrackMenu(e.GetPosition(this));
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        this.AddHandler(DoubleTappedEvent, (_, e) =>
        {
            if (this.DataContext is not TrackViewModel track || name is null || editor is null)
            {
                return;
            }
            if (!new Rect(name.Bounds.Size).Contains(e.GetPosition(name)))
            {
                return;
            }
            e.Handled = true;
            BeginRename();
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        if (editor is not null)
        {
            editor.KeyDown += (_, e) =>
            {
                if (e.Key is Key.Enter or Key.Escape)
                {
                    if (e.Key == Key.Enter)
                    {
                        CommitRename();
                    }
                    else if (name is not null)
                    {
                        editor.IsVisible = false;
                        name.IsVisible = true;
                    }
                    e.Handled = true;
                    // Moving focus away makes the editor raise LostFocus. CommitRename then sees
                    // the editor hidden and returns. So Escape discards the text, and Enter does
                    // not rename twice.
                    this.Focus();
                }
            };
            // Clicking elsewhere commits the rename, the same as Enter.
            editor.LostFocus += (_, _) => CommitRename();
        }
    }

    private void EnsureSubscribed(TrackViewModel track)
    {
        // Subscribe runs from the constructor, DataContextChanged and AttachedToVisualTree, so the
        // same track often arrives several times. Without this guard each call would add the
        // handlers again and every event would fire once per duplicate.
        if (ReferenceEquals(this._subscribedTrack, track))
        {
            return;
        }

        // The old track's handlers and row sources must go before the new track is stored.
        // Otherwise a recycled header would keep reacting to the previous track.
        this.Unsubscribe();
        this._subscribedTrack = track;

        var editor = this.FindControl<TextBox>("NameEditor");
        // A missing editor counts as hidden, so Bind runs. While a rename is open the rows are not
        // rebound and the editor is left alone.
        if (!editor?.IsVisible ?? true)
        {
            this.Bind(track);
        }

        // TakeDragHistory is static, so this handler keeps the view reachable until Unsubscribe
        // removes it. The detach handler in the constructor is what releases it.
        TakeDragHistory.PropertyChanged += this.OnTakeDragHistoryChanged;
        track.PropertyChanged += this.OnTrackPropertyChanged;
        track.Members.CollectionChanged += this.OnTakeMembersChanged;
        this.ApplyTemplateBindings();
    }

    /// <summary>Hear other tracks while dragging a take into them, without removing memberships.</summary>
    private void OnTakeDragHistoryChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only live-preview revisions matter here. Other TakeDragHistory changes are ignored.
        if (e.PropertyName != nameof(TakeDragHistory.LivePreviewRevision) ||
            this.DataContext is not TrackViewModel track)
        {
            return;
        }

        // Grid only: membership and alternative changes must not refresh takes.
        track.InvalidateArrangement();
    }

    /// <summary>
    /// Grid editing (grip, FX, swatch, fold) only needs a grid refresh and trigger resolution — not a
    /// rebuild of automation rows, template bindings, or grip layout. Full Bind stays for structural
    /// events (alternatives, members) and host-driven rebuilds.
    /// </summary>
    private void OnTrackPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (this.DataContext is not TrackViewModel track)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(TrackViewModel.HasGroupFx):
                // Only the group EFFECTS CHAIN is hosted in this read-out part — the Transform
                // strip lives beside the clips, in the clip band, not here.
                this.SetFxHost("GroupFxHost", "GroupFxHostRow", track.HasGroupFx,
                    () => new GroupFxChain { DataContext = track.FxChain });
                break;
            // A HasMidi change needs no work in the header.
            case nameof(TrackViewModel.HasMidi):
                break;
            default:
            // Only track-level props on the header — track takes changed in Track.PropertyChanged.
                if (e.PropertyName is nameof(TrackViewModel.FoldRender)
                    or nameof(TrackViewModel.Folded)
                    or nameof(TrackViewModel.TimelineHeight)
                    or nameof(TrackViewModel.GroupContentHeight)
                    or nameof(TrackViewModel.Drop)
                    or nameof(TrackViewModel.Expanded)
                    or nameof(TrackViewModel.ShowAutomation)
                    or nameof(TrackViewModel.ShowTakeLanes)
                    or nameof(TrackViewModel.HasAlternativeSwitcher)
                    or nameof(TrackViewModel.ActiveAlternativeName)
                    or nameof(TrackViewModel.EffectiveHeight)
                    or nameof(TrackViewModel.Color)
                    or nameof(TrackViewModel.ShowGroupFxHost)
                    or nameof(TrackViewModel.GroupFxHostHeight))
                {
                    track.InvalidateArrangement();
                }

                break;
        }
    }

    /// <summary>Middle-click / ctrl-click on the header: same menu as right click, at the click.</summary>
    private void ShowTrackMenu(Point position)
    {
        if (this.DataContext is not TrackViewModel track)
        {
            return;
        }

        TrackContextMenu.Open(track, this, position);
    }

    private void OnTakeMembersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Nothing is refreshed while the header has no Root or no subscribed track.
        if (!this.HeaderIsAlive() || this._subscribedTrack is null) { return; }
        if (this.IsEditingTheLiveAlternative())
        {
            return;
        }

        void refresh()
        {
            // The check is repeated because a dispatched refresh runs later, when editing or a
            // drag may have started.
            if (this.IsEditingTheLiveAlternative())
            {
                return;
            }
            this._subscribedTrack.RefreshTakeLaneRows();
        }

        // CollectionChanged can be raised off the UI thread. The refresh is marshalled there, or
        // runs inline when already on it.
        if (Dispatcher.UIThread.CheckAccess()) { refresh(); }
        else { _ = Dispatcher.UIThread.InvokeAsync(refresh); }
    }

    /// <summary>
    /// True while the displayed alternative is what playback and recording use — a swap would
    /// rebuild lanes and labels for nothing (and, mid-recording, from an add-at-end preview that
    /// nobody would ever settle). Only switching the DISPLAY to another alternative swaps.
    /// PunchRanges are comp edits too and apply there — but a drag in progress never swaps, so a
    /// comp it adds cannot slip across the gesture.
    /// </summary>
    private bool IsEditingTheLiveAlternative() =>
        this._subscribedTrack is not { EditsAreForPlayback: false, HasDragPreview: false } ||
        TakeDragHistory.IsDragActive;

    private void SetFxHost(string name, string rowName, bool present, Func<Control> build)
    {
        var child = this.FindControl<Border>(name);
        if (child is null)
        {
            // Not in yet (the header template hasn't bound). The caller asked for it — do not
            // turn a miss into an unhandled exception.
            return;
        }
        // build() is called on every change to present, and the new control replaces the old
        // child.
        child.Child = present ? build() : null;
        var row = this.FindNameScope()?.Find<RowDefinition>(rowName);
        if (row is not null)
        {
            // A zero height collapses the host row when there is no FX chain. Auto lets it size to
            // the child.
            row.Height = present ? GridLength.Auto : new GridLength(0);
        }
    }
}
