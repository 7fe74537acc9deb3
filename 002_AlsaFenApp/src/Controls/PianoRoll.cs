using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>
/// The MIDI clip's notes over pitch rows and the editor's grid (its <see cref="ClipEditorViewModel"/>
/// is the DataContext). A click selects a note (Ctrl/Cmd adds to the selection), a drag moves the
/// selection in time and pitch as one step, a double-click or a click in draw mode adds a note of
/// one grid step, Delete removes the selection; the wheel scrolls and zooms.
/// </summary>
public sealed class PianoRoll : Control
{
    private ClipEditorViewModel? _editor;
    private Point? _press;
    private int _pressPitch;
    private double _pressBeat;
    private bool _moved;
    private (double Beats, int Pitch) _offset;

    public PianoRoll()
    {
        Focusable = true;
        ClipToBounds = true;
    }

    /// <summary>Black keys of a piano, by pitch class.</summary>
    public static bool IsBlack(int pitch) => ((pitch % 12) + 12) % 12 is 1 or 3 or 6 or 8 or 10;

    private ClipEditorViewModel? Editor => DataContext as ClipEditorViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_editor is not null) { _editor.PropertyChanged -= OnChanged; _editor.View.PropertyChanged -= OnChanged; _editor.Changed -= OnEdited; }
        _editor = Editor;
        if (_editor is not null) { _editor.PropertyChanged += OnChanged; _editor.View.PropertyChanged += OnChanged; _editor.Changed += OnEdited; }
        InvalidateVisual();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    private void OnEdited(object? sender, EventArgs e) => InvalidateVisual();

    private IBrush Brush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : fallback;

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        context.FillRectangle(Brush("Nd.Brush.Display", Brushes.Black), new Rect(size));
        if (Editor is not { } editor) return;
        var view = editor.View;
        var shade = new SolidColorBrush(Colors.Black, 0.18);
        var line = new Pen(Brush("Nd.Brush.DisplayLine", Brushes.DimGray), 0.5);
        for (int pitch = view.Pitch(0); pitch >= 0 && view.Y(pitch) < size.Height; pitch--)
        {
            double y = view.Y(pitch);
            if (IsBlack(pitch)) context.FillRectangle(shade, new Rect(0, y, size.Width, view.KeyHeight));
            context.DrawLine(line, new Point(0, y + view.KeyHeight - 0.5), new Point(size.Width, y + view.KeyHeight - 0.5));
        }
        double step = view.EffectiveGrid;
        if (step * view.PixelsPerBeat >= 4)
            for (double beat = Math.Ceiling(view.Beat(0) / step) * step; view.X(beat) <= size.Width; beat += step)
            {
                double x = Math.Round(view.X(beat)) + .5;
                context.DrawLine(Math.Abs(beat - Math.Round(beat)) < 1e-9 ? new Pen(Brush("Nd.Brush.DisplayScale", Brushes.Gray), 1) : line,
                    new Point(x, 0), new Point(x, size.Height));
            }
        if (editor.Clip is not { } clip) return;
        double end = view.X(clip.Length);
        if (end < size.Width) context.FillRectangle(new SolidColorBrush(Colors.Black, 0.3), new Rect(end, 0, size.Width - end, size.Height));
        var fill = Brush("Nd.Brush.Range", Brushes.SeaGreen);
        var selectedFill = Brush("Nd.Brush.DisplayAccent", Brushes.Orange);
        var border = new Pen(Brushes.Black, 1);
        // Ghost notes of the other MIDI clips sit under the clip's own notes, faint in their clip colour.
        foreach (var ghost in editor.Ghosts)
        {
            var rect = new Rect(view.X(ghost.Start), view.Y(ghost.Pitch) + 1, Math.Max(2, ghost.Duration * view.PixelsPerBeat - 1), Math.Max(2, view.KeyHeight - 2));
            if (rect.Right < 0 || rect.X > size.Width || rect.Bottom < 0 || rect.Y > size.Height) continue;
            context.DrawRectangle(DrawingCache.Brush(Color.TryParse(ghost.Color, out var c) ? c : Colors.Gray, 0.35), null, rect, 2, 2);
        }
        foreach (var note in clip.Notes)
        {
            bool selected = editor.Selection.Contains(note.Id);
            double start = note.Start, pitch = note.Pitch;
            if (selected && _moved) { start += _offset.Beats; pitch += _offset.Pitch; }
            var rect = new Rect(view.X(start), view.Y((int)pitch) + 1, Math.Max(2, note.Duration * view.PixelsPerBeat - 1), Math.Max(2, view.KeyHeight - 2));
            if (rect.Right < 0 || rect.X > size.Width || rect.Bottom < 0 || rect.Y > size.Height) continue;
            context.DrawRectangle(selected ? selectedFill : fill, border, rect, 2, 2);
        }
    }

    private NoteModel? HitNote(Point at)
    {
        if (Editor is not { Clip: { } clip } editor) return null;
        var view = editor.View;
        int pitch = view.Pitch(at.Y);
        double beat = view.Beat(at.X);
        return clip.Notes.LastOrDefault(n => n.Pitch == pitch && beat >= n.Start && beat <= n.Start + n.Duration);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Editor is not { Clip: not null } editor || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        var at = e.GetPosition(this);
        var view = editor.View;
        bool toggle = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        e.Handled = true;
        if (HitNote(at) is { } note)
        {
            if (toggle) editor.ToggleSelection(note.Id);
            else if (!editor.Selection.Contains(note.Id)) editor.Select([note.Id]);
            _press = at;
            _pressPitch = view.Pitch(at.Y);
            _pressBeat = view.Beat(at.X);
            _moved = false;
            _offset = (0, 0);
            e.Pointer.Capture(this);
            return;
        }
        if (view.DrawMode || e.ClickCount == 2)
        {
            // A new note starts on the grid line left of the click (Alt: at the click).
            double beat = view.Beat(at.X), grid = view.EffectiveGrid;
            double start = view.Snap && !e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? Math.Floor(beat / grid) * grid : beat;
            if (editor.AddNote(view.Pitch(at.Y), Math.Max(0, start), view.EffectiveGrid) is { } id) editor.Select([id]);
            return;
        }
        if (!toggle) editor.ClearSelection();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_press is not { } press || Editor is not { } editor) return;
        var at = e.GetPosition(this);
        var view = editor.View;
        if (!_moved && Math.Abs(at.X - press.X) + Math.Abs(at.Y - press.Y) < 3) return;
        _moved = true;
        double beats = view.Beat(at.X) - _pressBeat;
        if (view.Snap && !e.KeyModifiers.HasFlag(KeyModifiers.Alt)) beats = Math.Round(beats / view.EffectiveGrid) * view.EffectiveGrid;
        _offset = (beats, view.Pitch(at.Y) - _pressPitch);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_press is null) return;
        _press = null;
        // Releasing the capture raises OnPointerCaptureLost, which clears the drag state, so it is
        // read first.
        var (moved0, (beats, pitch)) = (_moved, _offset);
        e.Pointer.Capture(null);
        _moved = false;
        if (!moved0 || Editor is not { Clip: { } clip } editor || (beats, pitch) == (0, 0)) { InvalidateVisual(); return; }
        var moved = clip.Notes.Where(n => editor.Selection.Contains(n.Id))
            .Select(n => n with { Start = Math.Max(0, n.Start + beats), Pitch = Math.Clamp(n.Pitch + pitch, 0, 127) }).ToList();
        if (moved.Count > 0) editor.UpdateNotes(moved, "Move Notes");
        InvalidateVisual();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        _press = null;
        _moved = false;
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || Editor is not { } editor) return;
        if (e.Key is Key.Delete or Key.Back) { editor.DeleteSelected(); e.Handled = true; }
        else if (e.Key == Key.Up) { editor.Transpose(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 12 : 1); e.Handled = true; }
        else if (e.Key == Key.Down) { editor.Transpose(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -12 : -1); e.Handled = true; }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (Editor is { } editor) PianoRollInput.HandleWheel(editor.View, e, e.GetPosition(this).X);
    }
}
