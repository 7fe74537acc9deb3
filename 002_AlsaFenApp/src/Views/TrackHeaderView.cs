/*
 * Shows one track's header and forwards its clicks, drags and edits to the TrackViewModel found in
 * DataContext. The constructor wires every button, list and number box once, and each handler
 * reads Track again when it fires, so it acts on the current view model and does nothing when
 * there is none. The pointer overrides share the resize fields: a press in the bottom band starts
 * a resize, each move applies the new height, and release ends it. Renaming swaps NameText for
 * NameEditor until commit or cancel swaps them back.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views;

/// Track header: name on top, a compact M/S/Fold/Unfold row,
/// activator + recording-input buttons, channel + insert shortcuts,
/// volume + pan, and expandable automation/take rows.
/// Dragging the name area moves the track through VM-owned reorder logic.
public partial class TrackHeaderView : UserControl
{
    /// <summary>
    /// Height of the bottom band that starts a resize; for a header 100 tall, presses at Y 96 or
    /// lower down resize instead of clicking.
    /// </summary>
    private const double ResizeZone = 4;
    /// <summary>
    /// Gesture opened by BeginGesture for a volume or pan drag; it is held until the drag completes
    /// so all value changes in between land in that one gesture.
    /// </summary>
    private IDisposable? _gesture;
    private bool _resizing;
    private double _resizeStartY;
    private double _resizeStartHeight;
    /// <summary>
    /// Written by the tunneling pointer-pressed handler and read later by the Solo and Arm click
    /// handlers.
    /// </summary>
    private bool _commandModifier;

    public TrackHeaderView()
    {
        InitializeComponent();
        WireSubscriptions();
        // The highlight callback gets a nullable bool: false shows the before marker, true the
        // after marker, and null hides both, because null compares unequal to either value.
        TrackReorderDrag.Attach(
            NameText,
            this,
            () => Track,
            horizontal: false,
            highlight: after =>
            {
                TrackDropBefore.IsVisible = after == false;
                TrackDropAfter.IsVisible = after == true;
            },
            splitExtent: () => Track?.BaseHeight ?? Bounds.Height);
        TrackReorderDrag.AttachHandle(TrackDragGrip, () => Track);
        // One handler on the list serves every row button, taking the target from the button's Tag
        // and marking the click handled.
        AutomationRowsList.AddHandler(
            Button.ClickEvent,
            (_, e) =>
            {
                if (e.Source is Button { Tag: AutomationTarget target } &&
                    Track is { } track)
                {
                    track.ShownTarget = target;
                    e.Handled = true;
                }
            });
        TakeLanesButton.Click += (_, _) => Track?.ToggleTakeLanes();
        // The menu is built anew on each click, so its items reflect the track's state at that
        // moment.
        AlternativeButton.Click += (_, _) =>
        {
            if (Track is not { } track) return;
            ContextMenu menu = new();
            foreach (object item in TrackStateMenus.AlternativeItems(
                track, TopLevel.GetTopLevel(this) as Window))
            {
                menu.Items.Add(item);
            }
            menu.Open(AlternativeButton);
        };
        FreezeButton.Click += (_, _) =>
        {
            // The command is chosen from the current frozen state, and the returned task is
            // discarded.
            if (Track is { } track)
                _ = track.Owner.Execute(
                    track.IsFrozen
                    ? "track.unfreeze"
                    : "track.freeze",
                    new JsonObject { ["trackId"] = track.Id });
        };
        TakeRowsList.AddHandler(
            Button.ClickEvent,
            (_, e) =>
            {
                // Buttons whose Tag is not a TakeLaneRow are ignored; a matching button with any
                // other name selects the lane.
                if (e.Source is not Button { Tag: TakeLaneRow lane } button)
                    return;
                if (button.Name == "CompWholeTake")
                    lane.UseWhole();
                else if (button.Name == "AuditionInlineTake")
                    lane.ToggleAudition();
                else
                    lane.Select();
                e.Handled = true;
            });
        InlineMidiButton.Click += (_, _) =>
            Track?.ToggleInlineMidi();
        ActivatorButton.Click += (_, _) => Track?.ToggleActivator();
        MonitorButton.Click += (_, _) => Track?.ToggleMonitor();
        // Right-click: explicit monitor actions.
        MonitorButton.ContextRequested += (_, e) =>
        {
            if (Track is { } monitorTrack)
            {
                BuildMonitorMenu(monitorTrack).Open(MonitorButton);
                e.Handled = true;
            }
        };
        ChannelButton.Click += (_, _) =>
        {
            if (Track is not { } t) return;
            // The channel editor needs a Window owner, so nothing opens when the top level is not
            // a Window.
            if (TopLevel.GetTopLevel(this) is Window w)
                ChannelEditorWindow.ShowFor(w, t.Owner, t);
        };
        FoldButton.Click += (_, _) =>
        {
            if (Track is { } t)
                t.IsFolded = !t.IsFolded;
        };
        TrackUnfoldButton.Click += (_, _) => Track?.ToggleUnfold();
        // Uses the modifier captured at press time rather than reading the keyboard now.
        SoloButton.Click += (_, _) => Track?.ClickSolo(_commandModifier);
        ArmButton.Click += (_, _) => Track?.ClickArm(_commandModifier);
        AutomationTargetButton.Click += (_, _) =>
            OpenAutomationTargets();

        // The formatter and parser set how each box shows and reads values before the gesture
        // hooks are attached.
        VolumeBox.Formatter = Decibels.Format;
        VolumeBox.Parser = NumericInput.Decibels;
        PanBox.Formatter = TrackViewModel.FormatPan;
        PanBox.Parser = TrackViewModel.ParsePan;
        HookGesture(VolumeBox, "Set Volume", v => Track?.SetVolume(v));
        HookGesture(PanBox, "Set Pan", v => Track?.SetPan(v));

        NameText.DoubleTapped += (_, e) =>
        {
            BeginRename();
            e.Handled = true;
        };
        NameEditor.KeyDown += OnNameEditorKeyDown;
        // Losing focus commits, so clicking away keeps the typed name.
        NameEditor.LostFocus += (_, _) => CommitRename();

        ContextRequested += OnContextRequested;
        // Capture ⌘/Ctrl at press time so S/R call the all-track backend
        // even if the modifier is released before the button handler runs.
        // Handled events still reach tunneling handlers.
        AddHandler(
            PointerPressedEvent,
            (_, e) =>
                _commandModifier = e.KeyModifiers.HasFlag(KeyModifiers.Meta) ||
                    e.KeyModifiers.HasFlag(KeyModifiers.Control),
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    /// <summary>
    /// Null whenever DataContext is not a TrackViewModel, which makes the handlers above no-ops.
    /// </summary>
    private TrackViewModel? Track => DataContext as TrackViewModel;

    /// Per-strip Render / Mix Assist menu items.
    public static IEnumerable<MenuItem> RenderItems(TrackViewModel track)
    {
        MenuItem render = new() { Header = "Render" };
        // Returns without rendering when there is no desktop main window, when the picker is
        // cancelled, or when the chosen folder has no local path.
        render.Click += async (_, _) =>
        {
            // Only this track's audio: project.exportStems renders the tracks it is given, into a
            // folder named after the track inside the folder chosen.
            if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } host }) return;
            var folders = await host.StorageProvider.OpenFolderPickerAsync(new() { Title = "Render " + track.Name });
            if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } folder) return;
            // The export is given only this track's id; a null result leaves the info text
            // unchanged, otherwise it lists the file names from the result's files array.
            if (await track.Owner.ExecuteAsync("project.exportStems", new JsonObject
                { ["folder"] = folder, ["job"] = new JsonObject { ["name"] = track.Name, ["tracks"] = new JsonArray(track.Id) } }) is { } result)
                track.Owner.InfoText = "Rendered " + string.Join(", ", result["files"]!.AsArray().Select(f => (string?)f));
        };
        // Being an iterator, each enumeration creates fresh menu items with their own handlers.
        yield return render;

        MenuItem mix = new() { Header = "Mix Assist…" };
        mix.Click += (_, _) =>
        {
            // The command gets no arguments, so the track is selected in the session first.
            track.Owner.Session.SelectTrack(track.Id);
            track.Owner.Execute("view.autoMix", null);
        };
        yield return mix;
    }

    public static MenuItem ExplainItem(TrackViewModel track)
    {
        MenuItem m = new() { Header = "Explain Chain…" };
        // Enabled state is read once when the item is built and is not updated afterwards.
        m.IsEnabled = !track.IsFrozen;
        m.Click += (_, _) =>
        {
            track.Owner.Session.SelectTrack(track.Id);
            track.Owner.Execute("view.explainChain", null);
        };
        return m;
    }

    private static KeyModifiers CommandKey =>
        OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

    /// Automation target picker: the most recently touched parameters
    /// first, then the complete automation list grouped by category.
    private void OpenAutomationTargets()
    {
        TrackViewModel? track = Track;
        if (track is null)
        {
            return;
        }

        ContextMenu menu = new();
        // Materialised once so Take and Count read the same snapshot; at most five recent entries
        // are shown, and the separator appears only when there is at least one.
        List<(AutomationTarget Target, string Label)> touched =
            track.TouchedChoices().ToList();
        foreach ((AutomationTarget target, string label) in
            touched.Take(5))
        {
            MenuItem item = new()
            {
                Header = label,
                Icon = track.ShownTarget == target ? Icons.Check() : null
            };
            item.Click += (_, _) => track.ShownTarget = target;
            menu.Items.Add(item);
        }
        if (touched.Count > 0)
        {
            menu.Items.Add(new Separator());
        }

        IEnumerable<IGrouping<string,
            (string Category, string Label, AutomationTarget Target)>>
            groups = track.AutomationChoices()
                .GroupBy(choice => choice.Item1);
        foreach (IGrouping<string,
            (string Category,
            string Label,
            AutomationTarget Target)> group in groups)
        {
            MenuItem parent = new() { Header = group.Key };
            foreach ((string _, string label, AutomationTarget target) in group)
            {
                MenuItem item = new()
                {
                    Header = label,
                    Icon = track.ShownTarget == target ? Icons.Check() : null
                };
                item.Click += (_, _) => track.ShownTarget = target;
                parent.Items.Add(item);
            }
            menu.Items.Add(parent);
        }
        menu.Items.Add(new Separator());
        MenuItem clear = new()
        {
            Header = "Clear Envelope",
            IsEnabled = track.ShownLane is not null
        };
        clear.Click += (_, _) => track.ClearShownAutomation();
        menu.Items.Add(clear);

        // The menu is also stored on the button as well as opened next to it.
        AutomationTargetButton.ContextMenu = menu;
        menu.Open(AutomationTargetButton);
    }

    // ----- input

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        PointerPoint p = e.GetCurrentPoint(this);
        // Only left presses act, and only when a track is bound.
        if (!p.Properties.IsLeftButtonPressed || Track is not { } track)
            return;
        // Presses on the name or the grip are left to the reorder drag.
        if (ReferenceEquals(e.Source, NameText) ||
            ReferenceEquals(e.Source, TrackDragGrip))
        {
            return;
        }

        if (p.Position.Y >= Bounds.Height - ResizeZone)
        {
            if (e.ClickCount == 2)
            {
                // A double-click on the bottom edge sets the height to 56 plus the expansion
                // heights, e.g. 56 + 40 + 0 = 96; Shift is passed along to the resize.
                track.Resize(
                    56 +
                    track.AutomationExpansionHeight +
                    track.TakeExpansionHeight,
                    e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            }
            else
            {
                _resizing = true;
                // Start position and height are recorded so each move applies a delta from the
                // press, and capture keeps moves arriving outside the control.
                _resizeStartY = e.GetPosition(this).Y;
                _resizeStartHeight = track.Height;
                e.Pointer.Capture(this);
            }
            e.Handled = true;
            return;
        }
        if (ReferenceEquals(e.Source, NameText))
            return;

        // A double-click on the header collapses the track; it does not
        // also count as a click on that same gesture.
        if (e.ClickCount == 2 && track.CollapseToDefault())
        {
            // When CollapseToDefault returns false, the double-click falls through and is handled
            // as a normal click.
            e.Handled = true;
            return;
        }

        // Either Meta or Control counts as the mixer modifier, and Shift is passed as a separate
        // flag.
        bool mixerModifier = e.KeyModifiers.HasFlag(KeyModifiers.Meta) ||
                             e.KeyModifiers.HasFlag(KeyModifiers.Control);
        track.Click(mixerModifier, e.KeyModifiers.HasFlag(
            KeyModifiers.Shift));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_resizing && Track is { } t)
        {
            // New height is start height plus pointer travel: started at 80 with the press at Y
            // 78, a pointer now at 98 gives 100.
            t.Resize(
                _resizeStartHeight + e.GetPosition(this).Y - _resizeStartY,
                e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            return;
        }
        // Bottom edge shows the resize affordance.
        bool edge = e.GetPosition(this).Y >= Bounds.Height - ResizeZone;
        Cursor = edge ? new Cursor(StandardCursorType.SizeNorthSouth)
                      : Cursor.Default;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Ends the resize and releases capture; releases outside a resize change nothing.
        if (_resizing)
        {
            _resizing = false;
            e.Pointer.Capture(null);
        }
    }

    // ----- gestures

    private void HookGesture(
        DragNumberBox box,
        string label,
        Action<double> apply)
    {
        box.DragStarted += (_, _) =>
        {
            // Any gesture left open from an earlier drag is disposed before a new one starts; with
            // no track, the field stays null.
            _gesture?.Dispose();
            _gesture = Track?.BeginGesture(label);
        };
        box.DragCompleted += (_, _) =>
        {
            _gesture?.Dispose();
            _gesture = null;
        };
        // Each intermediate value is applied as it changes, not only at the end of the drag.
        box.ValueChanging += (_, e) => apply(e.Value);
    }

    private void BeginRename()
    {
        TrackViewModel? track = Track;
        // Rename is offered only when the view model's IsTrack flag is set.
        if (track is null || !track.IsTrack)
            return;
        NameEditor.Text = track.Name;
        NameEditor.IsVisible = true;
        NameText.IsVisible = false;
        NameEditor.Focus();
        // All text is selected so typing replaces the old name.
        NameEditor.SelectAll();
    }

    private void OnNameEditorKeyDown(
        object? sender,
        KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitRename();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape hides the editor without applying the text, and the LostFocus that may follow
            // then returns early in CommitRename.
            EndRename();
            e.Handled = true;
        }
    }

    private void CommitRename()
    {
        // The visibility check makes commit run once even when Enter is followed by LostFocus.
        if (!NameEditor.IsVisible)
            return;
        // Text is read before the editor is hidden; blank or unchanged names, such as two spaces
        // or the same name, are dropped without a rename.
        string typed = NameEditor.Text ?? "";
        EndRename();
        if (Track is { } track && !string.IsNullOrWhiteSpace(typed) &&
            typed != track.Name)
        {
            track.Rename(typed);
        }
    }

    private void EndRename()
    {
        NameEditor.IsVisible = false;
        NameText.IsVisible = true;
    }

    private void OnContextRequested(
        object? sender,
        ContextRequestedEventArgs e)
    {
        ContextMenu? menu = BuildTrackMenu();
        // With no menu the event is left unhandled and keeps routing.
        if (menu is null)
            return;

        menu.Open(this);
        e.Handled = true;
    }
}
