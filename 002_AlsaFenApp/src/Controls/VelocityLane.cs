using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>
/// The piano roll's velocity editor: one stem per note of the open clip, on the editor's beat
/// scale, as tall as its velocity (1–127). Pressing on a stem selects its note (Ctrl/Cmd adds it
/// to the selection); dragging up or down sets the selected notes' velocity, one undo step per
/// drag. Its data context is the <see cref="ClipEditorViewModel"/>.
/// </summary>
public sealed class VelocityLane : Control
{
    ClipEditorViewModel? _editor;
    IDisposable? _gesture;
    bool _dragging;

    public VelocityLane()
    {
        ClipToBounds = true;
        MinHeight = 24;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_editor is not null)
        {
            _editor.PropertyChanged -= OnChanged;
            _editor.View.PropertyChanged -= OnChanged;
        }
        _editor = DataContext as ClipEditorViewModel;
        if (_editor is not null)
        {
            _editor.PropertyChanged += OnChanged;
            _editor.View.PropertyChanged += OnChanged;
        }
        InvalidateVisual();
    }

    void OnChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    static IBrush Res(string key, IBrush fallback) =>
        Application.Current?.TryFindResource(key, Application.Current.ActualThemeVariant, out var value) == true && value is IBrush brush
            ? brush : fallback;

    // The velocity range the lane's height shows (SetZoom); the full 0..127 until zoomed.
    double _viewMin, _viewMax = 127;

    /// <summary>Shows velocities <paramref name="minimum"/>..<paramref name="maximum"/> over the lane's height.</summary>
    public void SetZoom(double minimum, double maximum)
    {
        _viewMin = Math.Clamp(Math.Min(minimum, maximum - 1), 0, 126);
        _viewMax = Math.Clamp(Math.Max(maximum, _viewMin + 1), 1, 127);
        InvalidateVisual();
    }

    double Y(double velocity) => 2 + (1 - (Math.Clamp(velocity, _viewMin, _viewMax) - _viewMin) / (_viewMax - _viewMin)) * Math.Max(1, Bounds.Height - 4);
    double VelocityAt(double y) => Math.Clamp(_viewMin + (1 - (y - 2) / Math.Max(1, Bounds.Height - 4)) * (_viewMax - _viewMin), 1, 127);

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Res("Nd.Brush.EditorBg", new SolidColorBrush(Color.FromRgb(0x1E, 0x1F, 0x22))), new Rect(Bounds.Size));
        if (_editor?.Clip is not { } clip) return;
        var view = _editor.View;
        var accent = Res("Nd.Brush.Accent", Brushes.Orange);
        var dim = new SolidColorBrush(Color.FromArgb(150, 160, 160, 160));
        foreach (var note in clip.Notes)
        {
            var x = view.X(note.Start);
            if (x < -4 || x > Bounds.Width + 4) continue;
            var selected = _editor.Selection.Contains(note.Id);
            var brush = selected ? accent : dim;
            var top = Y(note.Velocity);
            context.FillRectangle(brush, new Rect(x, top, 2, Bounds.Height - top));
            context.DrawEllipse(brush, null, new Point(x + 1, top), 3, 3);
        }
    }

    NoteModel? HitNote(Point at)
    {
        if (_editor?.Clip is not { } clip) return null;
        var view = _editor.View;
        return clip.Notes
            .Select(n => (Note: n, Distance: Math.Abs(view.X(n.Start) - at.X)))
            .Where(h => h.Distance <= 5)
            .OrderBy(h => h.Distance)
            .Select(h => h.Note)
            .FirstOrDefault();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_editor is not { HasClip: true } editor || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var at = e.GetPosition(this);
        if (HitNote(at) is { } note)
        {
            var add = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
            if (!editor.Selection.Contains(note.Id)) editor.Select([note.Id], add);
        }
        else if (editor.Selection.Count == 0) return;
        _gesture?.Dispose();
        _gesture = editor.BeginGesture("Set Note Velocity");
        _dragging = true;
        e.Pointer.Capture(this);
        editor.SetSelectionVelocity(VelocityAt(at.Y));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_dragging || _editor is null) return;
        _editor.SetSelectionVelocity(VelocityAt(e.GetPosition(this).Y));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        EndDrag();
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        EndDrag();
    }

    void EndDrag()
    {
        _dragging = false;
        _gesture?.Dispose();
        _gesture = null;
        InvalidateVisual();
    }
}
