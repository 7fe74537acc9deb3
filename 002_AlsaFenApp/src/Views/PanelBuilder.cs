using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>
/// Assembles a device panel out of parameter cells plus ordinary Avalonia
/// elements.
///
/// Two properties of this builder are what keep a large, settings-bearing panel
/// correct:
///  - VISIBILITY is dynamic. Every cell re-evaluates its own visibility whenever
///    VisibleParameters changes, instead of sampling it once while building.
///  - REFRESH is managed. Hand-built controls subscribe through
///    OnBox/OnParam, and Detach drops those handlers when the panel leaves the
///    visual tree.
/// </summary>
public sealed partial class PanelBuilder
{
    private readonly DeviceBoxViewModel _box;
    private readonly List<(ParamCell cell, ParamViewModel param)> _tracked = new();
    private readonly HashSet<string> _shown = new(StringComparer.Ordinal);
    private readonly List<(Control control, string id)> _controls = new();
    private Control? _root;
    private readonly List<(INotifyPropertyChanged source, PropertyChangedEventHandler handler)> _subscriptions = new();
    private bool _attached;
    private readonly List<Action> _visibilityUpdates = new();
    private bool _sharing;

    public PanelBuilder(DeviceBoxViewModel box) { _box = box; }
    /// <summary>Parameter ids that became visible while this subtree was built.</summary>
    public IReadOnlySet<string> Shown => _shown;

    /// <summary>
    /// What the device shows RIGHT NOW - only the controls still inside the root.
    /// Root passes this to AddPanelInView/RemovePanelInView.
    /// </summary>
    public IEnumerable<string> ShownNow => _root == null
        ? _shown
        : _controls.Where(c => c.control == _root || c.control.GetLogicalAncestors().Contains(_root))
                   .Select(c => c.id).Distinct();
    /// <summary>The device being shown, for panel code that needs it directly.</summary>
    public DeviceBoxViewModel Device => _box;
    public double Value(string id, double fallback = 0) => _box.Param(id)?.Value ?? fallback;
    /// <summary>The usual space between the controls of a row.</summary>
    public const double Gap = 4;

    public static StackPanel H(double spacing, params Control[] items)
    {
        StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (Control item in items) panel.Children.Add(item);
        return panel;
    }
    public static StackPanel V(double spacing, params Control[] items)
    {
        StackPanel panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (Control item in items) panel.Children.Add(item);
        return panel;
    }
    public Control Spacer(double height) => new Border { Height = height };
    public TextBlock Caption(string text, double width = double.NaN) => new TextBlock
    {
        Text = text, Width = width, FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
        Classes = { "sectionTitle" },
    };
    public Control Cell(string id, ParamVariant variant = ParamVariant.Auto, string? label = null,
        double width = 54)
    {
        ParamViewModel? param = _box.Param(id);
        // An unknown id yields an empty placeholder that is never tracked, so it does not appear
        // in Shown or ShownNow.
        if (param == null) return new Panel();
        ParamCell cell = new ParamCell
        {
            DataContext = param, Variant = variant, Label = label, Width = width,
            Margin = new Thickness(0),
        };
        _tracked.Add((cell, param));
        Track(cell, id);
        // This is only the initial state. Later changes arrive through RefreshVisibility, which
        // also runs on every attach.
        cell.IsVisible = _box.VisibleParameters.Contains(param);
        return cell;
    }
    public Control Knob(string id, string? label = null, double width = 54) => Cell(id, ParamVariant.Knob, label, width);
    public Control Small(string id, string? label = null, double width = 44) => Cell(id, ParamVariant.SmallKnob, label, width);
    public Control Large(string id, string? label = null, double width = 60) => Cell(id, ParamVariant.LargeKnob, label, width);
    public Control Box(string id, string? label = null, double width = 60) => Cell(id, ParamVariant.Box, label, width);
    public Control Choose(string id, string? label = null, double width = 80) => Cell(id, ParamVariant.Chooser, label, width);
    public Control Toggle(string id, string? text = null, double width = 48) => Cell(id, ParamVariant.Toggle, text, width);

    /// <summary>
    /// Icon + caption toggle. Returns the cell, bound as usual, with its toggle
    /// button resized to the given height and showing the icon beside the text.
    /// </summary>
    public Control BigToggle(string id, IconKind icon, string text, double width, double height)
    {
        Control control = Cell(id, ParamVariant.Toggle, text, width);
        // The icon styling only applies when Cell produced a real cell; a placeholder Panel is
        // returned unchanged.
        if (control is ParamCell cell)
        {
            cell.ToggleButton.Height = height;
            cell.ToggleButton.FontSize = 12;
            cell.ToggleButton.Content = Icons.WithText(icon, text, false, 12);
        }
        return control;
    }

    /// <summary>
    /// Discrete-value button grid: one button per enum value (or per step on an
    /// integer range), the current one highlighted. Replaces spinner controls for
    /// parameters with a handful of named values.
    /// </summary>
    public Control Segments(string id, int columns, double cellWidth, string[]? labels = null,
        Func<double, double>[]? glyphs = null, double height = 16)
    {
        ParamViewModel? param = _box.Param(id);
        // An unknown id yields an empty, untracked placeholder, as in Cell.
        if (param == null) return new Panel();
        // Named values give one button each. Otherwise there is one per integer step: Min 0, Max 4
        // gives 5 buttons. The cast truncates, so Max 4.5 also gives 5.
        int count = param.Info.EnumLabels.Count > 0 ? param.Info.EnumLabels.Count : (int)(param.Info.Max - param.Info.Min) + 1;

        // A UniformGrid gives equal cells laid out in the requested number of columns.
        UniformGrid grid = new UniformGrid { Columns = columns, DataContext = param, HorizontalAlignment = HorizontalAlignment.Left };
        Track(grid, id);
        MidiMap.SetControl(grid, "param");
        Hint.SetText(grid, $"{param.Name}: click to choose.");
        List<Button> buttons = new List<Button>();
        void Refresh()
        {
            // The button index is the value's offset from Min: Min 1, Value 3 selects index 2. A
            // value outside the range highlights no button.
            int selected = (int)Math.Round(param.Value - param.Info.Min);
            for (int i = 0; i < buttons.Count; i++) buttons[i].Classes.Set("on", i == selected);
            // This refresh also owns the grid's visibility, because the grid is not a ParamCell in
            // _tracked.
            grid.IsVisible = _box.VisibleParameters.Contains(param);
        };
        for (int i = 0; i < count; i++)
        {
            // This is a per-iteration copy, so each click handler sets its own value rather than
            // the final loop count.
            int index = i;
            string label = labels != null && i < labels.Length ? labels[i] : param.Format(param.Info.Min + i);
            object content = label;
            if (glyphs != null && i < glyphs.Length)
            {
                // Several columns: the glyph alone. A single column: glyph and
                // caption side by side.
                Glyph glyph = new Glyph(glyphs[i], columns == 1 ? 16 : Math.Min(18, cellWidth - 6), height - 6);
                // On a themed button the glyph must track the content presenter,
                // which flips its foreground between the "on" / "off" states.
                glyph.Bind(Glyph.StrokeProperty, new Avalonia.Data.Binding("Foreground")
                {
                    RelativeSource = new Avalonia.Data.RelativeSource(
                        Avalonia.Data.RelativeSourceMode.FindAncestor)
                    { AncestorType = typeof(Avalonia.Controls.Presenters.ContentPresenter) },
                });
                TextBlock caption = new TextBlock { Text = label, FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
                caption.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("Foreground")
                {
                    RelativeSource = new Avalonia.Data.RelativeSource(
                        Avalonia.Data.RelativeSourceMode.FindAncestor)
                    { AncestorType = typeof(Avalonia.Controls.Presenters.ContentPresenter) },
                });
                content = columns == 1 ? H(4, glyph, caption) : glyph;
            }
            Button button = new Button
            {
                Content = content,
                Width = cellWidth, Height = height,
                Margin = new Thickness(0, 0, 1, 1), HorizontalContentAlignment = columns == 1 && glyphs != null
                    ? HorizontalAlignment.Left : HorizontalAlignment.Center,
            };
            button.Classes.Add("liveTab");
            ToolTip.SetTip(button, param.Format(param.Info.Min + i));
            button.Click += (_, _) =>
            {
                // The set is wrapped in a gesture scope that is closed by the using block, even if
                // SetValue throws.
                using (param.BeginGesture()) param.SetValue(param.Info.Min + index);
            };
            buttons.Add(button);
            grid.Children.Add(button);
        }
        Refresh();
        Subscribe(param, nameof(ParamViewModel.Value), Refresh);
        // Registering Refresh here lets RefreshVisibility update the grid when VisibleParameters
        // changes, not just when Value changes.
        _visibilityUpdates.Add(Refresh);
        return grid;
    }

    void Track(Control control, string id)
    {
        // The set de-duplicates ids. _controls may still list an id more than once, and ShownNow
        // applies Distinct.
        _shown.Add(id);
        _controls.Add((control, id));
        // Building after the panel is live (a picker) means the host should
        // re-serialize, or newly added cells would be painted but not saved.
        if (_attached) _box.RaisePanelLayout();
    }

    /// <summary>
    /// Make this panel's picker read and write the device's SHARED selection, so
    /// switching the page or range moves every panel that showed it. Each caller
    /// interprets the shared INDEX in its own way. Call BEFORE Selected.
    /// </summary>
    public void ShareSelection(Func<int> current, Action<int> apply)
    {
        // A later panel adopts the device's CHOICE - never rewrites it.
        if (_box.PanelSelection is int stored && stored != current()) apply(stored);
        _apply = apply;
        // Selected does nothing until this flag is set. The stored choice is adopted above before
        // any write-back can happen.
        _sharing = true;
        Action sync = () =>
        {
            // Applying only when the stored value differs from the panel's own keeps an apply that
            // raises PanelSelection again from looping.
            if (_box.PanelSelection is int stored && stored != current()) apply(stored);
        };
        Subscribe(_box, nameof(DeviceBoxViewModel.PanelSelection), sync);
        // Also re-checked on attach, in case another panel changed the selection meanwhile.
        _visibilityUpdates.Add(sync);
    }

    /// <summary>Record that the user chose a selection, so other panels sharing
    /// it follow. No-op when not sharing, so a panel without a shared picker
    /// does nothing.</summary>
    public void Selected(int value)
    {
        if (_sharing) _box.PanelSelection = value;
    }

    /// <summary>
    /// A row of labelled toggle buttons choosing one value of a panel-local
    /// setting. get/set read and write the panel's own value; the button for
    /// the current value is highlighted.
    /// </summary>
    public ExcludedPicker Tabs(string[] labels, Func<int> get, Action<int> set, double width)
    {
        ExcludedPicker row = new ExcludedPicker { Orientation = Orientation.Horizontal, Spacing = 1 };
        List<Button> buttons = new();
        void Refresh()
        {
            // get() is read again on every refresh, so the highlight follows the value as it is
            // now.
            for (int i = 0; i < buttons.Count; i++) buttons[i].Classes.Set("on", i == get());
        };
        for (int i = 0; i < labels.Length; i++)
        {
            int index = i;
            Button button = new Button { Content = labels[i], Width = width, Classes = { "liveTab", "blue" } };
            // The panel-local value raises no notification, so the highlight is refreshed by hand
            // after each set.
            button.Click += (_, _) => { set(index); Refresh(); };
            buttons.Add(button);
            row.Children.Add(button);
        }
        Refresh();
        row.Highlight = Refresh;
        return row;
    }

    /// <summary>Instrument section, with an optional title.</summary>
    /// <param name="dark">Dark display section, for LCD readouts.</param>
    /// <param name="grow">Stretch across the width the row leaves; false keeps it at its own width.</param>
    /// <param name="pad">The section's inner padding; false puts the content flush to the frame.</param>
    /// <param name="middle">Centre the content vertically in a taller section.</param>
    /// <param name="bare">No section frame and no padding: the content sits in the row as it is.</param>
    public Border Section(string? title, Control content, bool dark = false, bool grow = true, bool pad = true, bool middle = false, bool bare = false)
    {
        Control inner = title is null ? content : V(3, new TextBlock { Text = title, Classes = { "sectionTitle" } }, content);
        if (middle) inner.VerticalAlignment = VerticalAlignment.Center;
        if (bare) return new Border { Child = inner, VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = grow ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
        return new Border
        {
            Classes = { dark ? "liveDisplay" : "liveSection" }, Padding = pad ? new Thickness(5, 4) : new Thickness(0),
            Child = inner, VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = grow ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// Wraps a device's display in the themed display frame at a fixed size,
    /// with a one-unit transparent border around it.
    /// </summary>
    public Border Display(Control display, double width, double height)
    {
        display.Width = width;
        display.Height = height;
        return new Border
        {
            Classes = { "liveDisplay" },
            Width = width + 2,
            Height = height + 2,
            Child = display,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Transparent,
        };
    }

    /// <summary>
    /// A control that only exists for some selections: it is shown while
    /// <paramref name="predicate"/> holds, re-evaluated whenever one of the
    /// given parameters changes.
    /// </summary>
    public Control When(Control control, Func<bool> predicate, params string[] ids)
    {
        Panel host = new Panel();
        host.Children.Add(control);
        // Visibility is toggled on the host panel, which leaves the wrapped control's own
        // IsVisible free for other logic.
        void Update() => host.IsVisible = predicate();
        Update();
        // Re-run on attach, in case a watched parameter changed while the panel was away.
        _visibilityUpdates.Add(Update);
        foreach (string id in ids)
        {
            ParamViewModel? param = _box.Param(id);
            // Ids with no parameter are skipped. The predicate then only runs again when one of
            // the remaining ids changes.
            if (param != null) Subscribe(param, nameof(ParamViewModel.Value), Update);
        }
        return host;
    }

    /// <summary>
    /// Re-run <paramref name="action"/> whenever the hosting device's own property
    /// changes. The action is the panel's idempotent sync, so repeated
    /// notifications are harmless.
    /// </summary>
    public void OnBox(string property, Action action) => Subscribe(_box, property, action);

    /// <summary>Same, driven by a parameter's Value - for display panels that
    /// re-derive a readout when an underlying setting changes.</summary>
    public void OnParam(string id, Action action)
    {
        ParamViewModel? param = _box.Param(id);
        if (param != null) Subscribe(param, nameof(ParamViewModel.Value), action);
    }

    /// <summary>
    /// Records a handler so it can be detached later. Handlers added directly on
    /// the box or the param models would otherwise fire against dead controls
    /// and pin the dead subtree in memory for as long as the device exists.
    /// </summary>
    void Subscribe(INotifyPropertyChanged source, string property, Action action)
    {
        void Handler(object? _, PropertyChangedEventArgs e)
        {
            // The handler matches the property name exactly, so a notification with a null or
            // empty name (all properties changed) does not run the action.
            if (e.PropertyName == property) action();
        }
        _subscriptions.Add((source, Handler));
        // Handlers are only hooked here while attached; otherwise Attach hooks every recorded one
        // later. Without the check, a handler recorded while attached would be added twice after
        // the next detach/attach cycle.
        if (_attached) source.PropertyChanged += Handler;
    }
    /// <summary>
    /// Re-evaluate every tracked cell's visibility. Called when VisibleParameters
    /// changes, and on every attach, in case it changed while the panel was away.
    /// </summary>
    void OnVisibleChanged(object? sender, NotifyCollectionChangedEventArgs e) => RefreshVisibility();
    void RefreshVisibility()
    {
        foreach ((ParamCell cell, ParamViewModel param) in _tracked)
            cell.IsVisible = _box.VisibleParameters.Contains(param);
        foreach (Action action in _visibilityUpdates) action();
    }
    /// <summary>
    /// Wraps the built content in the device panel border and - via
    /// attach/detach - keeps the device informed of the panels actually on
    /// screen.
    /// </summary>
    public Control Root(Control content)
    {
        Border root = new Border
        {
            Child = content, Margin = new Thickness(4, 0, 4, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Classes = { "devicePanel" },
        };
        _root = root;
        // The device gets a function, not a list, so it sees the ids that are inside the root when
        // it asks, including cells a picker added later.
        Func<IEnumerable<string>> shownNow = () => ShownNow;
        // Attach and Detach return false when the state does not change, so AddPanelInView and
        // RemovePanelInView stay paired and each runs once per cycle.
        root.AttachedToVisualTree += (_, _) => { if (Attach()) _box.AddPanelInView(shownNow); };
        root.DetachedFromVisualTree += (_, _) => { if (Detach()) _box.RemovePanelInView(shownNow); };
        return root;
    }

    /// <summary>
    /// Re-hook the recorded handlers and visibility handler, once per detach/attach
    /// cycle, so a panel that comes back is live again without being rebuilt.
    /// </summary>
    public bool Attach()
    {
        // A repeated attach is ignored, so handlers are never hooked twice.
        if (_attached) return false;
        _attached = true;
        foreach ((INotifyPropertyChanged source, PropertyChangedEventHandler handler) in _subscriptions)
            source.PropertyChanged += handler;
        _box.VisibleParameters.CollectionChanged += OnVisibleChanged;
        // This catches VisibleParameters changes made while the panel was off screen, when no
        // collection handler was hooked.
        RefreshVisibility();
        return true;
    }
    public bool Detach()
    {
        // A repeated detach is ignored, so unhooking and RemovePanelInView happen only once.
        if (!_attached) return false;
        _attached = false;
        foreach ((INotifyPropertyChanged source, PropertyChangedEventHandler handler) in _subscriptions)
            source.PropertyChanged -= handler;
        // Unhooking keeps the device's collection from holding this builder, and with it the dead
        // subtree.
        _box.VisibleParameters.CollectionChanged -= OnVisibleChanged;
        return true;
    }
}
