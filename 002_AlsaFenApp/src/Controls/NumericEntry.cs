using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>
/// FabFilter-style typed entry. Double-click or command-click opens a one-line text pocket over the
/// widget, hosted above the parent's clipping. Escape, Enter, an outside click, or focus loss closes
/// it. Tab and Shift-Tab step through the pocket's fields, then through registered controls in the
/// nearest edit scope. Text starting a number opens the pocket on a focused numeric target.
/// </summary>
public static class NumericEntry
{
    /// <summary>Registers controls in this visual subtree for Tab/Shift-Tab traversal.</summary>
    public static readonly AttachedProperty<bool> IsTabScopeProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsTabScope", typeof(NumericEntry));

    public static bool GetIsTabScope(Control control) => control.GetValue(IsTabScopeProperty);
    public static void SetIsTabScope(Control control, bool value) => control.SetValue(IsTabScopeProperty, value);

    private sealed class Session
    {
        public required Control Anchor;
        public required IReadOnlyList<NumericField> Fields;
        public int Index;
        public required Rect At;
        public required TextBox Box;
        public required Control Host;
        public required TextBlock Caption;
        public required Action Remove;
        public string Initial = "";
    }

    private static Session? _session;
    private static bool _installed;

    /// <summary>Test seam: true hosts the pocket in a popup instead of the overlay layer.</summary>
    internal static bool UsePopupForTests;

    /// <summary>The open entry box, if any, for focused UI tests and automation.</summary>
    public static TextBox? Current => _session?.Box;

    /// <summary>The control whose numeric field is being edited, if any.</summary>
    public static Control? CurrentAnchor => _session?.Anchor;

    /// <summary>Registers global handlers once at application start-up.</summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        // Bubbling with handledEventsToo false lets text boxes and dialogs that take the character
        // first keep it.
        InputElement.TextInputEvent.AddClassHandler<TopLevel>(
            OnTextInput, RoutingStrategies.Bubble, handledEventsToo: false);
        // Tunnel with handledEventsToo true sees every press before any control can swallow it, so
        // outside clicks always close the pocket.
        InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(
            OnPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.PointerPressedEvent.AddClassHandler<Slider>(
            OnSliderPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    /// <summary>Opens a single-value pocket. <paramref name="typed"/> is seed text from real typing.</summary>
    public static bool Open(Control anchor, NumericField field, string? typed = null, Rect? at = null) =>
        Open(anchor, [field], typed, at);

    /// <summary>
    /// Opens a pocket over <paramref name="fields"/>, shown and edited in turn. Tab commits the
    /// visible text and moves to the next field; Enter commits and closes the pocket.
    /// </summary>
    public static bool Open(Control anchor, IReadOnlyList<NumericField> fields, string? typed = null, Rect? at = null)
    {
        Install();
        // An empty field list, a disabled anchor or an anchor outside any window opens nothing and
        // leaves any open pocket untouched.
        if (fields.Count == 0 || !anchor.IsEffectivelyEnabled || TopLevel.GetTopLevel(anchor) is null) return false;
        // Only one pocket exists at a time, so an open one commits its text and closes before the
        // new one is built.
        Finish(apply: true);

        var rect = at ?? new Rect(anchor.Bounds.Size);
        var box = new TextBox { Classes = { "numericEntry" },
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        var caption = new TextBlock
        {
            Classes = { "numericEntryLabel" },
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        };
        DockPanel.SetDock(caption, Dock.Left);
        var host = new Border
        {
            Classes = { "numericEntry" },
            Child = new DockPanel { LastChildFill = true, Children = { caption, box } },
        };
        Action remove;
        if (!UsePopupForTests && OverlayLayer.GetOverlayLayer(anchor) is { } overlay)
        {
            overlay.Children.Add(host);
            remove = () => overlay.Children.Remove(host);
        }
        else
        {
            // Without an overlay layer, a popup serves as the full-window host.
            var popup = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Center,
                Child = host, IsLightDismissEnabled = false };
            ((ISetLogicalParent)popup).SetParent(anchor);
            popup.Open();
            remove = () => { popup.Close(); popup.Child = null; ((ISetLogicalParent)popup).SetParent(null); };
        }
        // The session must be set before Show, because focusing the box can fire handlers that
        // read it.
        _session = new Session { Anchor = anchor, Fields = fields, At = rect,
            Box = box, Host = host, Caption = caption, Remove = remove };
        box.AddHandler(InputElement.KeyDownEvent, OnBoxKey, RoutingStrategies.Tunnel);
        box.LostFocus += OnBoxLostFocus;
        box.TextChanged += (_, _) => box.Classes.Remove("invalid");
        // If the anchor leaves the tree, the pocket closes without applying, since its field may
        // now point at a dead control.
        anchor.DetachedFromVisualTree += OnAnchorDetached;
        Show(_session, typed);
        Place(_session);
        return true;
    }

    /// <summary>Whether an unmodified key should immediately start numeric entry there.</summary>
    public static bool TakesKey(object? focused, KeyEventArgs e) =>
        focused is INumericEntryTarget and not DragNumberBox { IsChooser: true }
        && e.KeyModifiers == KeyModifiers.None
        && e.Key is (>= Key.D0 and <= Key.D9) or (>= Key.NumPad0 and <= Key.NumPad9)
            or Key.Subtract or Key.OemMinus or Key.OemPeriod or Key.OemComma or Key.Decimal;

    /// <summary>Bare numeric text opens an editor only when a focused control can consume it.</summary>
    private static bool StartsNumber(string? text) =>
        text is { Length: > 0 } && (char.IsAsciiDigit(text[0]) ||
                                    text[0] is '-' or '+' or '.' or ',' or '−');

    private static void OnTextInput(TopLevel top, TextInputEventArgs e)
    {
        // Text is generic: dialogs own normal characters; numeric fields claim numeric continuations.
        if (e.Handled || _session is not null || !StartsNumber(e.Text)) return;
        if (top.FocusManager?.GetFocusedElement() is INumericEntryTarget target
            && target.BeginNumericEntry(e.Text))
            e.Handled = true;
    }

    private static void OnPressed(TopLevel top, PointerPressedEventArgs e)
    {
        var source = e.Source as Visual;
        if (_session is { } session)
        {
            // A press anywhere outside the pocket's host commits and closes it; presses inside it
            // are left to the text box.
            if (source is null || (source != session.Host && !session.Host.IsVisualAncestorOf(source)))
                Finish(apply: true);
        }

        // A press outside the focused numeric target drops focus, so later typed digits no longer
        // reopen entry on it.
        if (top.FocusManager?.GetFocusedElement() is Control { } focused and INumericEntryTarget
            && top.FocusManager.GetFocusedElement() is Visual owner
            && (source is null || (source != owner && !owner.IsVisualAncestorOf(source))))
            top.FocusManager.Focus(null);
    }

    // Double-click or command-click types a value; plain slider clicks keep their normal behaviour.
    private static void OnSliderPressed(Slider slider, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(slider).Properties.IsLeftButtonPressed || !IsTypeGesture(e)) return;
        e.Handled = OpenSlider(slider);
    }

    /// <summary>Opens keyboard entry for a slider in its current presentation.</summary>
    public static bool OpenSlider(Slider slider) => Open(slider, new NumericField(
        slider.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
        text => NumericInput.Number(text),
        value => slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum)));
    public static bool IsTypeGesture(PointerPressedEventArgs e) =>
        e.ClickCount == 2 || IsCommandClick(e);

    public static bool IsCommandClick(PointerPressedEventArgs e) =>
        e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control);

    /// <summary>Option/Alt-click: FabFilter's run-time default-value gesture.</summary>
    public static bool IsResetClick(PointerPressedEventArgs e) => e.KeyModifiers.HasFlag(KeyModifiers.Alt);

    // --- session plumbing -------------------------------------------------------------------

    private static void Show(Session session, string? typed)
    {
        var field = session.Fields[session.Index];
        // Initial holds the field's own text, not the typed seed, so seeded text always counts as
        // a change and gets parsed on commit.
        session.Initial = field.Text;
        session.Box.Classes.Remove("invalid");
        session.Box.Text = typed ?? field.Text;
        session.Caption.Text = field.Label;
        session.Caption.IsVisible = !string.IsNullOrEmpty(field.Label);
        if (TopLevel.GetTopLevel(session.Box) is not null)
            session.Box.Focus();
        else
        {
            // Not attached yet: take focus once, as soon as it is.
            void FocusWhenAttached(object? sender, VisualTreeAttachmentEventArgs e)
            {
                session.Box.AttachedToVisualTree -= FocusWhenAttached;
                session.Box.Focus();
            }
            session.Box.AttachedToVisualTree += FocusWhenAttached;
        }
        // Without seed text the whole value is selected to be replaced; with it the caret follows
        // the typed characters.
        if (typed is null) session.Box.SelectAll();
        else session.Box.CaretIndex = typed.Length;
    }

    private static void Place(Session session)
    {
        var burden = session.Host;
        var at = session.At;
        // Height follows the anchor but stays between 20 and 22: a 40-high knob gives 22, a
        // 14-high field gives 20.
        burden.Height = Math.Max(Math.Min(at.Size.Height, 22), 20);
        // A 30-wide anchor still gets a 64-wide box so a typed value fits.
        var width = Math.Max(at.Size.Width, 64);
        session.Box.Width = width;
        burden.Measure(Size.Infinity);
        var w = burden.DesiredSize.Width;
        // Only the overlay host is positioned here; the popup places itself centred on the anchor.
        if (burden.Parent is not OverlayLayer overlay) return;
        var centre = session.Anchor.TranslatePoint(at.Center, overlay)
            ?? new Point(w / 2, burden.Height / 2);
        var bounds = TopLevel.GetTopLevel(session.Anchor) is { } top ? top.ClientSize : overlay.Bounds.Size;
        // The pocket is centred on the target rect, then clamped to the window so it never spills
        // past an edge; Math.Max keeps the upper bound at 0 or more when the pocket is wider than
        // the window.
        Canvas.SetLeft(burden, Math.Clamp(centre.X - w / 2, 0, Math.Max(0, bounds.Width - w)));
        Canvas.SetTop (burden, Math.Clamp(centre.Y - burden.Height / 2, 0, Math.Max(0, bounds.Height - burden.Height)));
    }

    private static void OnBoxKey(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true; Close(returnFocus: true); break;
            case Key.Return:
                e.Handled = true;
                if (TryApplyCurrent()) Close(returnFocus: true);
                break;
            case Key.Tab:
                e.Handled = true;
                MoveOn(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
                break;
        }
    }

    /// <summary>Focus leaving the box commits the value.</summary>
    private static void OnBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        // The sender check ignores late focus events from a box whose session has already been
        // replaced.
        if (_session is { } owned && sender == owned.Box) Finish(apply: true);
    }

    private static void OnAnchorDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (_session is { } owned && sender == owned.Anchor) Close(false);
    }

    /// <summary>Parses the current field. Garbage shows a red field instead of applying nonsense.</summary>
    private static bool TryApplyCurrent()
    {
        if (_session is not { } session) return false;
        var field = session.Fields[session.Index];
        var text = session.Box.Text ?? "";
        // Comparing the raw text skips parse and Apply when nothing was edited, so reformatting
        // never nudges a value.
        if (text == session.Initial) return true; // unchanged: no mutation
        // NaN and infinities are refused along with unparseable text, so Apply only ever gets
        // finite numbers.
        if (field.Parse(text) is not { } value || !double.IsFinite(value))
        {
            if (!session.Box.Classes.Contains("invalid")) session.Box.Classes.Add("invalid");
            session.Box.SelectAll();
            return false;
        }
        // After a successful apply this text becomes the baseline, so a later Tab or Enter with
        // the same text does not apply it again.
        session.Initial = text;
        field.Apply(value);
        return true;
    }

    private static void Finish(bool apply, bool returnFocus = false)
    {
        if (_session is null) return;
        if (apply) TryApplyCurrent();
        Close(returnFocus);
    }

    private static void Close(bool returnFocus)
    {
        if (_session is not { } closing) return;
        // Clearing the session first means the focus loss caused by removing the host finds no
        // session and cannot re-enter Finish.
        _session = null;
        closing.Box.LostFocus -= OnBoxLostFocus;
        closing.Anchor.DetachedFromVisualTree -= OnAnchorDetached;
        closing.Remove();
        if (returnFocus && TopLevel.GetTopLevel(closing.Anchor) is not null) closing.Anchor.Focus();
    }

    /// <summary>Commits this field, then opens the next (or previous) one - or the next control after the last.</summary>
    private static void MoveOn(int direction)
    {
        // A failed parse keeps the pocket open on the invalid field instead of moving on.
        if (_session is not { } session || !TryApplyCurrent()) return;
        var next = session.Index + direction;
        if (next >= 0 && next < session.Fields.Count)
        {
            session.Index = next;
            Show(session, typed: null);
            Place(session);
            return;
        }
        var anchor = session.Anchor;
        var targets = Targets(anchor);
        var here = targets.FindIndex(t => ReferenceEquals(t, anchor));
        // The pocket must be closed before the next target opens, because opening another would
        // otherwise commit this session again.
        Close(returnFocus: true);
        if (targets.Count == 0) return;
        for (var step = 1; step <= targets.Count; step++)
        {
            // If the anchor is not among the targets, Tab starts at the first one and Shift-Tab at
            // the last; otherwise the double modulo wraps both ways, so with 5 targets, here 0 and
            // direction -1 it gives 4.
            var candidate = here < 0
                ? (direction > 0 ? step - 1 : targets.Count - step)
                : (((here + direction * step) % targets.Count) + targets.Count) % targets.Count;
            // Going all the way round back to the anchor ends the search instead of reopening the
            // same control.
            if (ReferenceEquals(targets[candidate], anchor)) break; // wrapped without finding another
            // Targets that decline to begin entry are skipped, and the loop tries the next one.
            if (targets[candidate] is INumericEntryTarget target && target.BeginNumericEntry(null)) return;
        }
    }

    /// <summary>Controls eligible for Tab travel: the nearest <see cref="IsTabScopeProperty"/> subtree.</summary>
    private static List<Control> Targets(Control anchor)
    {
        // If no ancestor is marked as a tab scope, the loop leaves scope at the visual root, so
        // the whole window is searched.
        Visual scope = anchor;
        foreach (var ancestor in anchor.GetVisualAncestors())
        {
            scope = ancestor;
            if (ancestor is Control { } owner && GetIsTabScope(owner)) break;
        }
        return scope.GetVisualDescendants().OfType<Control>()
            .Where(c => c is INumericEntryTarget and not DragNumberBox { IsChooser: true }
                        && c.IsEffectivelyVisible && c.IsEffectivelyEnabled)
            .ToList();
    }
}
