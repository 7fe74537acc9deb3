using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>
/// The detail panel's page for a pattern clip: the step ruler over the step grid (one row per
/// pitch), and under it the lane of the chosen step layer (velocity, offset, length, repeat,
/// pitch or chance). Its data context is the <see cref="ClipEditorViewModel"/>; it shows itself
/// only while the open clip is a pattern. <see cref="Toolbar"/> holds the layer choice and the
/// Fold / Preview toggles; <see cref="FitToolbar"/> gives it the width left in the toolbar row.
/// </summary>
public sealed class PatternPage : DockPanel
{
    readonly PatternStepGrid _grid = new();
    readonly PatternStepRuler _ruler;
    readonly PatternLayerLane _lane;
    readonly ScrollViewer _scroll;
    ClipEditorViewModel? _editor;
    IDisposable? _gesture;

    /// <summary>The page's own tools, shown in the detail panel's toolbar row.</summary>
    public Control Toolbar { get; }

    public PatternPage()
    {
        IsVisible = false;
        _ruler = new PatternStepRuler { Grid = _grid };
        _lane = new PatternLayerLane { Grid = _grid };
        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _grid,
        };
        _scroll.ScrollChanged += (_, _) =>
        {
            _ruler.Offset = _lane.Offset = _scroll.Offset.X;
            _ruler.InvalidateVisual();
            _lane.InvalidateVisual();
        };
        _grid.SelectionChanged += (_, _) => _lane.InvalidateVisual();
        _lane.EditStarted += (_, _) => _gesture ??= _editor?.BeginGesture("Edit Pattern Steps");
        _lane.EditCompleted += (_, _) => { _gesture?.Dispose(); _gesture = null; };

        SetDock(_ruler, Dock.Top);
        SetDock(_lane, Dock.Bottom);
        Children.Add(_ruler);
        Children.Add(_lane);
        Children.Add(_scroll);

        var layer = new ComboBox
        {
            ItemsSource = Enum.GetNames<PatternStepLayer>(),
            SelectedIndex = (int)_grid.Layer,
            MinWidth = 90,
            Height = 22,
        };
        layer.SelectionChanged += (_, _) =>
        {
            if (layer.SelectedIndex < 0) return;
            _grid.Layer = (PatternStepLayer)layer.SelectedIndex;
            _grid.Refresh();
            _lane.InvalidateVisual();
        };
        var fold = new ToggleButton { Content = "Fold", IsChecked = _grid.Fold };
        fold.Classes.Add("tb");
        fold.Click += (_, _) => { _grid.Fold = fold.IsChecked == true; _grid.Refresh(); _lane.InvalidateVisual(); };
        var preview = new ToggleButton { Content = "Preview", IsChecked = _grid.Preview };
        preview.Classes.Add("tb");
        preview.Click += (_, _) => _grid.Preview = preview.IsChecked == true;
        Toolbar = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { layer, fold, preview },
        };
    }

    /// <summary>Zooms the step grid by <paramref name="factor"/> around its width; <paramref name="full"/>
    /// fits the whole pattern into the page's width instead.</summary>
    public void Zoom(double factor, bool full = false)
    {
        double steps = _editor?.Clip?.Pattern is { } p && p.StepBeats > 0 ? p.GridBeats / p.StepBeats : 16;
        _grid.CellWidth = Math.Clamp(full ? _scroll.Bounds.Width / Math.Max(1, steps) : _grid.CellWidth * factor, 6, 120);
        _grid.Refresh();
        _ruler.InvalidateVisual();
        _lane.InvalidateVisual();
    }

    /// <summary>Gives the toolbar the width left in the toolbar row (it wraps below that).</summary>
    public void FitToolbar(double width) => Toolbar.MaxWidth = Math.Max(0, width);

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_editor is not null) _editor.PropertyChanged -= OnEditorChanged;
        _editor = DataContext as ClipEditorViewModel;
        _grid.Editor = _editor!;
        if (_editor is not null) _editor.PropertyChanged += OnEditorChanged;
        Update();
    }

    void OnEditorChanged(object? sender, PropertyChangedEventArgs e) => Update();

    void Update()
    {
        IsVisible = _editor is { IsPattern: true };
        _grid.Refresh();
        _ruler.InvalidateVisual();
        _lane.InvalidateVisual();
    }
}
