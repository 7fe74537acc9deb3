using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>
/// A device expanded in place: its screens (live displays, the sample view) above a grid of the
/// parameters they don't show.
/// </summary>
public sealed class ExpandedDeviceView : Border
{
    /// <summary>Width of one parameter cell.</summary>
    public const double CellWidth = 70;

    /// <summary>Tall enough that a graph or a step grid is something to look at.</summary>
    public const double ScreenHeight = 150;

    readonly TextBlock _title;
    readonly TextBox _filter;
    readonly ItemsControl _parameters;
    readonly ScrollViewer _parametersScroll;
    readonly Grid _screens;
    readonly Button _openEditor;
    readonly TextBlock _empty;
    readonly DockPanel _body;

    IReadOnlySet<string> _shown = new HashSet<string>();
    PanelBuilder? _lender;

    public event EventHandler? CloseRequested;
    public event EventHandler<double>? HeightDragged;
    public event EventHandler? HeightDragCompleted;
    bool _refreshPosted;
    readonly Border _resizeHandle;
    Point? _press;
    double _startHeight;

    public DeviceBoxViewModel? Device => _box;

    /// <summary>How many screens this device has right now. Zero is "none".</summary>
    public int ScreenCount => _screens.Children.Count;

    DeviceBoxViewModel? _box;

    public ExpandedDeviceView()
    {
        _title = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        _filter = new TextBox { Name = "ExpandedParamFilter", Width = 180, PlaceholderText = "Find parameter" };
        _parameters = new ItemsControl { Name = "ExpandedParameters" };
        _screens = new Grid
        {
            Name = "ExpandedScreens",
            Margin = new Thickness(8, 0, 8, 6),
            Height = ScreenHeight,
        };
        _openEditor = new Button { Name = "ExpandedOpenEditor", Content = "Open Editor", Classes = { "tb" }, Height = 18, Padding = new Thickness(6, 0), Margin = new Thickness(0, 0, 8, 0) };
        _empty = new TextBlock { Name = "ExpandedNoExtras", FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4), IsVisible = false };
        _body = new DockPanel();

        // A thin strip across the top edge that resizes the device.
        _resizeHandle = new Border
        {
            Name = "ExpandedResizeHandle",
            Height = 5,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
        };

        _parameters.ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel { Orientation = Orientation.Horizontal });
        // One cell per remaining parameter, the same thing a panel column is.
        _parameters.ItemTemplate = new FuncDataTemplate<ParamViewModel>((_, _) =>
            new ParamCell { Width = CellWidth, Margin = new Thickness(0, 0, 2, 4) }, true);
        _parametersScroll = new ScrollViewer
        {
            Content = new StackPanel { Children = { _empty, _parameters } },
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(8, 0, 6, 6),
        };
        DockPanel.SetDock(_screens, Dock.Top);
        _body.Children.Add(_screens);
        _body.Children.Add(_parametersScroll);

        Classes.Add("zone");
        ClipToBounds = true;
        CornerRadius = new CornerRadius(10);
        BorderThickness = new Thickness(1);
        this[!BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.Panel");
        this[!BorderBrushProperty] = new DynamicResourceExtension("Nd.Brush.ControlFrame");
        BoxShadow = BoxShadows.Parse("0 6 18 0 #90000000");

        var close = new Button { Name = "CloseExpandedButton", Classes = { "tb" }, Width = 22, Height = 18, Padding = new Thickness(0), Content = new Icon { Kind = IconKind.Close } };
        ToolTip.SetTip(close, "Back to the device chain (Esc)");
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        var strip = new DockPanel { Margin = new Thickness(8, 4, 6, 4) };
        DockPanel.SetDock(close, Dock.Right);
        strip.Children.Add(close);
        DockPanel.SetDock(_filter, Dock.Right);
        _filter.Margin = new Thickness(0, 0, 8, 0);
        strip.Children.Add(_filter);
        DockPanel.SetDock(_openEditor, Dock.Right);
        strip.Children.Add(_openEditor);
        // Opens the device's editor.
        _openEditor.Click += (_, _) => _box?.OpenEditor();
        strip.Children.Add(_title);

        _filter.TextChanged += (_, _) => RefreshParameters();

        var expandedStack = new DockPanel();
        // The resize handle docks first so it sits above the strip.
        DockPanel.SetDock(_resizeHandle, Dock.Top);
        expandedStack.Children.Add(_resizeHandle);
        DockPanel.SetDock(strip, Dock.Top);
        expandedStack.Children.Add(strip);
        expandedStack.Children.Add(_body);
        Child = expandedStack;

        _resizeHandle.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // Measured against the parent, which doesn't move while this view resizes.
            _press = e.GetPosition(Parent as Visual ?? this);
            _startHeight = Bounds.Height;
            // Capturing keeps move and release events coming to the handle after the pointer
            // leaves its 5-pixel strip.
            e.Pointer.Capture(_resizeHandle);
            e.Handled = true;
        };
        _resizeHandle.PointerMoved += (_, e) =>
        {
            if (_press is not { } p) return;
            var at = e.GetPosition(Parent as Visual ?? this);
            // Up is more: the handle sits on the top edge.
            HeightDragged?.Invoke(this, _startHeight + p.Y - at.Y);
            e.Handled = true;
        };
        _resizeHandle.PointerReleased += (_, e) =>
        {
            if (_press is null) return;
            _press = null;
            e.Pointer.Capture(null);
            HeightDragCompleted?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        };
        // Losing capture without a release ends the drag; no completion event fires in that case.
        _resizeHandle.PointerCaptureLost += (_, _) => _press = null;

        // The lender and the device subscription follow this view in and out of the visual tree.
        AttachedToVisualTree += (_, _) => Follow(true);
        DetachedFromVisualTree += (_, _) => Follow(false);
    }

    void Follow(bool on)
    {
        if (_box is null) return;
        _box.PropertyChanged -= OnDeviceChanged;
        // The unsubscribe above runs first so a repeated attach never leaves two handlers on the
        // device.
        if (on && this.IsAttachedToVisualTree())
        {
            _lender?.Attach();
            _box.PropertyChanged += OnDeviceChanged;
        }
        else
        {
            _lender?.Detach();
        }
    }

    // A new panel layout or selection changes which parameters are extras; refresh once per post.
    void OnDeviceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DeviceBoxViewModel.PanelLayout) &&
            e.PropertyName != nameof(DeviceBoxViewModel.PanelSelection)) return;
        if (_refreshPosted) return;
        _refreshPosted = true;
        // Several layout or selection changes in one pass collapse into a single refresh; the flag
        // clears before the refresh so later changes post again.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { _refreshPosted = false; RefreshParameters(); });
    }

    public void Show(DeviceBoxViewModel? box)
    {
        // Leaving the old device unsubscribes it and detaches its lender before the fields are
        // replaced.
        Follow(false);
        _lender = null;
        _box = box;
        _filter.Text = "";
        _screens.Children.Clear();
        _screens.ColumnDefinitions.Clear();
        // A null device clears the screens and the list but leaves the title and the shown set as
        // they were.
        if (box is null) { _parameters.ItemsSource = null; return; }
        _title.Text = box.Name;

        var screens = new List<Control>();
        if (box.HasCustomLayout)
        {
            // The device's own panels: their live displays become this view's screens.
            var panel = DevicePanels.Build(box, out _lender);
            // With no lender the shown set is empty, so every parameter except interface channels
            // counts as an extra.
            _shown = _lender?.Shown ?? new HashSet<string>();
            if (panel is not null)
            {
                // ToList snapshots the displays first, since removing them from their parents
                // while enumerating would change the tree being walked.
                foreach (var display in panel.GetLogicalDescendants().OfType<LiveDisplay>().ToList())
                {
                    // A control has one parent: take the display out of the panel before wrapping it.
                    if (((ILogical?)display.Parent) is Decorator parent)
                        parent.Child = null;
                    else if (((ILogical?)display.Parent) is Panel panelParent)
                        panelParent.Children.Remove(display);
                    else
                        continue;
                    // NaN clears the fixed size from the panel so the display stretches to its
                    // screen cell.
                    display.Width = double.NaN; display.Height = double.NaN;
                    screens.Add(new Border { Classes = { "liveDisplay" }, Child = display, Margin = new Thickness(0, 0, 4, 0) });
                }
            }
        }
        else
        {
            // Without a panel the visible parameters count as shown, unless a plugin hides them;
            // a sampler gets its waveform as a screen.
            bool isPlugin = DeviceTypes.IsPlugin(box.Type);
            // A plugin with its parameters hidden shows none, so all its parameters become extras.
            _shown = isPlugin && !box.ShowParameters ? new HashSet<string>() : box.VisibleParameters.Select(p => p.Info.Id).ToHashSet();
            if (box.IsSampler)
            {
                screens.Add(new Border { Classes = { "liveDisplay" }, Child = new SampleEditor { Name = "ExpandedSampleView", Box = box } });
            }
        }

        // The button shows only for devices with an editor.
        _openEditor.IsVisible = box.HasEditor;

        for (int i = 0; i < screens.Count; i++)
        {
            // Every screen gets an equal star column, so two screens each take half the width.
            _screens.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(screens[i], i);
            _screens.Children.Add(screens[i]);
        }
        // With no screens the strip is hidden, and its 150 height no longer takes space.
        _screens.IsVisible = screens.Count > 0;

        // Subscribing again only happens once attached; Follow checks the visual tree itself.
        Follow(true);
        RefreshParameters();
    }

    /// <summary>The device's parameters that no screen or panel shows.</summary>
    public IReadOnlyList<ParamViewModel> Extras
    {
        get
        {
            // Without a device this returns an empty array rather than null.
            if (_box is null) return Array.Empty<ParamViewModel>();
            // With a custom layout, what the panels in view show wins over what was built.
            var shown = _box.HasCustomLayout
                ? _box.ShownByPanelsInView ?? _lender?.ShownNow.ToHashSet() ?? _shown
                : _shown;
            return _box.Parameters
                .Where(p => !p.IsInterfaceChannel && !shown.Contains(p.Info.Id))
                .ToList();
        }
    }

    void RefreshParameters()
    {
        if (_box is null) return;
        // An empty or whitespace query keeps every extra; otherwise it matches name or id in any
        // case.
        var query = _filter.Text?.Trim() ?? "";
        var extras = Extras;
        var list = extras.Where(p => query.Length == 0
            || p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || p.Info.Id.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        // Only set the ItemsSource when the cells actually change, so the controls aren't rebuilt.
        if (_parameters.ItemsSource is not List<ParamViewModel> shown || !shown.SequenceEqual(list))
            _parameters.ItemsSource = list;

        // The empty note and the filter depend on the unfiltered extras, so a filter matching
        // nothing shows neither the note nor hides the box.
        _empty.IsVisible = extras.Count == 0;
        _empty.Text = "Every parameter of this device is on its panel below.";
        // The filter box appears only with more than 8 extras; typing into it while hidden is not
        // possible, though its text persists until the next Show.
        _filter.IsVisible = extras.Count > 8;
    }
}
