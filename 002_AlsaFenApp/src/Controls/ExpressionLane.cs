using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>
/// The piano roll's note expression lane: the breakpoints of the one selected note's expression of
/// the kind <see cref="PianoRollState.ExpressionLane"/> chooses, on the editor's beat scale, over
/// the lane's value range (-48..48 semitones for pitch, 0..1 otherwise). Pressing inside the note
/// adds a point there, or takes the point under the pointer, and dragging moves it, one undo step
/// per drag; a right click removes the point under the pointer. Its data context is the
/// <see cref="ClipEditorViewModel"/>.
/// </summary>
public sealed class ExpressionLane : Control
{
    ClipEditorViewModel? _editor;
    IDisposable? _gesture;
    int _dragged = -1;
    List<ExpressionPoint> _points = [];

    public ExpressionLane()
    {
        ClipToBounds = true;
        MinHeight = 24;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_editor is not null) { _editor.PropertyChanged -= OnChanged; _editor.View.PropertyChanged -= OnChanged; _editor.Changed -= OnEdited; }
        _editor = DataContext as ClipEditorViewModel;
        if (_editor is not null) { _editor.PropertyChanged += OnChanged; _editor.View.PropertyChanged += OnChanged; _editor.Changed += OnEdited; }
        InvalidateVisual();
    }

    void OnChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    void OnEdited(object? sender, EventArgs e) => InvalidateVisual();

    static IBrush Res(string key, IBrush fallback) =>
        Application.Current?.TryFindResource(key, Application.Current.ActualThemeVariant, out var value) == true && value is IBrush brush
            ? brush : fallback;

    double Min => NoteExpression.Min(_editor!.View.ExpressionLane);
    double Max => NoteExpression.Max(_editor!.View.ExpressionLane);
    double Y(double value) => 2 + (1 - (Math.Clamp(value, Min, Max) - Min) / (Max - Min)) * Math.Max(1, Bounds.Height - 4);
    double ValueAt(double y) => Math.Clamp(Min + (1 - (y - 2) / Math.Max(1, Bounds.Height - 4)) * (Max - Min), Min, Max);

    List<ExpressionPoint> Points(NoteModel note) => [.. note.Expression?[_editor!.View.ExpressionLane] ?? []];

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Res("Nd.Brush.EditorBg", new SolidColorBrush(Color.FromRgb(0x1E, 0x1F, 0x22))), new Rect(Bounds.Size));
        if (_editor is null) return;
        var view = _editor.View;
        var line = new Pen(Res("Nd.Brush.DisplayLine", Brushes.DimGray), 0.5);
        // The zero line of the pitch lane, the floor of the others.
        context.DrawLine(line, new Point(0, Y(Math.Max(0, Min))), new Point(Bounds.Width, Y(Math.Max(0, Min))));
        if (_editor.ExpressionNote is not { } note) return;
        var accent = Res("Nd.Brush.Accent", Brushes.Orange);
        context.FillRectangle(new SolidColorBrush(Colors.White, 0.06), new Rect(view.X(note.Start), 0, note.Duration * view.PixelsPerBeat, Bounds.Height));
        var points = Points(note).Select(p => new Point(view.X(note.Start + p.Time), Y(p.Value))).ToList();
        var pen = new Pen(accent, 1.5);
        for (int i = 1; i < points.Count; i++) context.DrawLine(pen, points[i - 1], points[i]);
        foreach (var p in points) context.DrawEllipse(accent, null, p, 3, 3);
    }

    /// <summary>The index of the point within 5 px of <paramref name="at"/>, or -1.</summary>
    int HitPoint(NoteModel note, Point at)
    {
        var view = _editor!.View;
        var points = Points(note);
        for (int i = points.Count - 1; i >= 0; i--)
            if (Math.Abs(view.X(note.Start + points[i].Time) - at.X) <= 5 && Math.Abs(Y(points[i].Value) - at.Y) <= 5) return i;
        return -1;
    }

    ExpressionPoint PointAt(NoteModel note, Point at) =>
        new(Math.Clamp(_editor!.View.Beat(at.X) - note.Start, 0, note.Duration), ValueAt(at.Y));

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_editor?.ExpressionNote is not { } note) return;
        var at = e.GetPosition(this);
        var kind = _editor.View.ExpressionLane;
        var points = Points(note);
        int hit = HitPoint(note, at);
        e.Handled = true;
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            if (hit >= 0) { points.RemoveAt(hit); _editor.SetNoteExpression(note.Id, kind, points); }
            return;
        }
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var beat = _editor.View.Beat(at.X);
        if (hit < 0 && (beat < note.Start || beat > note.Start + note.Duration)) return;
        _gesture?.Dispose();
        _gesture = _editor.BeginGesture("Edit Note Expression");
        if (hit < 0) { points.Add(PointAt(note, at)); hit = points.Count - 1; _editor.SetNoteExpression(note.Id, kind, points); }
        // The drag keeps its own copy of the lane and sends it whole on every move.
        (_points, _dragged) = (points, hit);
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragged < 0 || _editor?.ExpressionNote is not { } note) return;
        _points[_dragged] = PointAt(note, e.GetPosition(this));
        _editor.SetNoteExpression(note.Id, _editor.View.ExpressionLane, _points);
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
        _dragged = -1;
        _gesture?.Dispose();
        _gesture = null;
        InvalidateVisual();
    }
}
