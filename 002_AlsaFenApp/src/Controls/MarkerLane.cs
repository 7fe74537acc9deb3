/*
 * A timeline lane control that draws the project's markers, arranger sections and annotations, and
 * turns pointer gestures into commands on the main view model. While it is attached, it listens
 * for session and timeline change events and repaints on each one. A left press stores drag state:
 * the marker hit, the anchor beat, and a preview start and length. Each pointer move updates that
 * preview and repaints. Release sends marker.edit or marker.add, or locates the transport if the
 * pointer never really moved. Render swaps in the preview values for the dragged marker, so the
 * model changes only on release.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>Marker/arranger lane: press-drag a marker to move it, double-click to recall—the same grammar as clips and regions.</summary>
public sealed class MarkerLane : Control
{
    private const double ReviewMarkSize = 8;
    /// <summary>
    /// Height and minimum width, in pixels, of the annotation flag drawn along the lane's bottom
    /// edge.
    /// </summary>
    public const double NoteMarkSize = 7;
    private MainViewModel? _vm;
    /// <summary>
    /// The marker under the left press, or null when the press began on empty space, in which case
    /// the drag creates a new section.
    /// </summary>
    private ArrangementMarker? _drag;
    /// <summary>
    /// _moved becomes true once the pointer travels more than 3 px horizontally; _resize means the
    /// press landed near a section's right edge.
    /// </summary>
    private bool _pressed, _moved, _resize;
    /// <summary>
    /// All three are in beats: _anchor is the pressed beat, and _start/_length are the preview
    /// values committed on release.
    /// </summary>
    private double _anchor, _start, _length;
    private Point _press;
    public MarkerLane() { ClipToBounds = true; }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) { base.OnAttachedToVisualTree(e); Subscribe(DataContext as MainViewModel); }
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) { Subscribe(null); base.OnDetachedFromVisualTree(e); }
    protected override void OnDataContextChanged(System.EventArgs e) { base.OnDataContextChanged(e); Subscribe(DataContext as MainViewModel); }
    /// <summary>
    /// Unhooks the previous view model before hooking the new one, so handlers are never attached
    /// twice; detaching passes null, which leaves the lane unsubscribed.
    /// </summary>
    private void Subscribe(MainViewModel? vm)
    {
        if (vm == _vm) return;
        if (_vm != null) { _vm.Session.Changed -= Changed; _vm.Timeline.PropertyChanged -= TimelineChanged; }
        _vm = vm;
        if (vm != null) { vm.Session.Changed += Changed; vm.Timeline.PropertyChanged += TimelineChanged; }
        InvalidateVisual();
    }
    private void Changed(object? sender, System.EventArgs e) => InvalidateVisual();
    private void TimelineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => InvalidateVisual();

    /// <summary>
    /// Sections span Length × PixelsPerBeat, with a minimum of 12 px; for example, 4 beats at 20 px
    /// per beat gives 80 px. Point markers get a fixed 70 px. The rectangle is inset 2 px from the
    /// top and is at least 1 px tall.
    /// </summary>
    public Rect MarkerBounds(ArrangementMarker marker)
    {
        if (_vm is not { } vm) return new();
        double x = vm.Timeline.X(marker.Start), w = marker.IsSection ? System.Math.Max(12, marker.Length * vm.Timeline.PixelsPerBeat) : 70;
        return new Rect(x, 2, w, System.Math.Max(1, Bounds.Height - 4));
    }

    /// <summary>
    /// A review glyph is shown only when the marker carries a review value and the session has a
    /// transition joint that references this marker's id.
    /// </summary>
    public TransitionReview ReviewMark(ArrangementMarker marker) => _vm is not { } vm
        || marker.Review == TransitionReview.None
        || !vm.Session.TransitionJoints().Any(j => j.MarkerId == marker.Id)
            ? TransitionReview.None : marker.Review;

    private IBrush Brush(string name) => this.TryFindResource("Nd.Brush." + name, ActualThemeVariant, out var r) && r is IBrush b ? b : Brushes.Gray;

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Brush("PanelRaised"), new Rect(Bounds.Size));
        if (_vm is not { } vm) return;
        foreach (var marker0 in vm.Session.Project.Markers)
        {
            DrawingContext c = context;
            // While pressed, the dragged marker is drawn as a `with` copy carrying the preview
            // start and length, leaving the project's marker untouched.
            var marker = _pressed && _drag?.Id == marker0.Id ? marker0 with { Start = _start, Length = _length } : marker0;
            Draw(c, marker);
        }
        // A drag that started on empty space shows the section that release would create.
        if (_pressed && _moved && _drag == null) Draw(context, new ArrangementMarker(0, "New Section", _start, _length));
        foreach (var note in vm.Session.Project.Annotations) DrawNote(context, note);
        if (vm.Session.Project.Markers.Count == 0 && !_pressed)
            context.DrawText(new FormattedText(Localization.T("Double-click: marker · drag: arranger section"), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Themes.Typography.Regular, 10, Brush("TextDim")), new Point(6, 3));
    }

    /// <summary>
    /// Notes without a start beat get an empty rectangle, so they are neither drawn nor hit. Range
    /// notes stretch Length × PixelsPerBeat, with a minimum of 7 px, and all notes sit at the
    /// lane's bottom.
    /// </summary>
    public Rect NoteBounds(Annotation note)
    {
        if (_vm is not { } vm || note.Start is not { } beat) return new();
        double x = vm.Timeline.X(beat), width = note.IsRange ? System.Math.Max(NoteMarkSize, note.Length * vm.Timeline.PixelsPerBeat) : NoteMarkSize;
        return new Rect(x, System.Math.Max(0, Bounds.Height - NoteMarkSize - 1), width, NoteMarkSize);
    }

    /// <summary>
    /// LastOrDefault picks the last-drawn, topmost note, and the 1 px inflate widens the hit area
    /// slightly.
    /// </summary>
    public Annotation? NoteAt(Point point)
        => _vm?.Session.Project.Annotations.LastOrDefault(n => n.Start != null && NoteBounds(n).Inflate(1).Contains(point));

    private void DrawNote(DrawingContext context, Annotation note)
    {
        var area = NoteBounds(note);
        // Skips notes that are empty or lie fully outside the visible width.
        if (area.Width <= 0 || area.Right < 0 || area.X > Bounds.Width) return;
        var brush = this.TryFindResource(Views.NotesWindow.LabelBrush(note.Label), ActualThemeVariant, out var resource) && resource is IBrush b ? b : Brushes.Orange;
        // Notes that are no longer open are drawn at 35% opacity.
        using var style = context.PushOpacity(note.IsOpen ? 1 : 0.35);
        // A range note gets an underline across its span, plus a 4 px upward tick at its end.
        if (note.IsRange)
        {
            var line = new Pen(brush, 1.5);
            double y = area.Bottom - 1;
            context.DrawLine(line, new Point(area.X, y), new Point(area.Right, y));
            context.DrawLine(line, new Point(area.Right, y), new Point(area.Right, y - 4));
        }
        context.DrawGeometry(brush, new Pen(Brush("PanelRaised"), 1), new PolylineGeometry([area.TopLeft, area.TopLeft + new Vector(7, NoteMarkSize / 2), area.TopLeft + new Vector(0, NoteMarkSize)], true));
    }

    private void Draw(DrawingContext context, ArrangementMarker marker)
    {
        var bounds = MarkerBounds(marker);
        if (marker.IsSection) using (context.PushOpacity(0.30)) context.FillRectangle(Brush("Accent"), bounds);
        context.DrawLine(new Pen(Brush("Accent"), 2), bounds.TopLeft, bounds.BottomLeft);
        var review = ReviewMark(marker);
        // A weak review overdraws the accent line in the error brush and adds a small triangle,
        // while an ok review adds a dot.
        if (review == TransitionReview.Weak)
        {
            context.DrawLine(new Pen(Brush("Error"), 2), bounds.TopLeft, bounds.BottomLeft);
            context.DrawGeometry(Brush("Error"), null, new PolylineGeometry([bounds.TopLeft, bounds.TopLeft + new Vector(8, 4), bounds.TopLeft + new Vector(0, 8)], true));
        }
        else if (review == TransitionReview.Ok)
            context.DrawEllipse(Brush("Play"), null, bounds.TopLeft + new Vector(4, 4), 3, 3);
        // When a glyph was drawn, the name starts 8 px further right so it does not overlap the
        // glyph.
        if (review != TransitionReview.None) bounds = new Rect(bounds.X + 8, bounds.Y, System.Math.Max(0, bounds.Width - 8), bounds.Height);
        // Clips the name to the marker rectangle so long names do not spill past a section.
        using var clip = context.PushClip(bounds);
        context.DrawText(new FormattedText(marker.Name, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Themes.Typography.Regular, 10, Brush("Text")), bounds.TopLeft + new Vector(4, 1));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_vm is not { } vm) return;
        var point = e.GetCurrentPoint(this);
        double raw = vm.Timeline.Beat(point.Position.X);
        // Holding Alt bypasses snapping and only clamps the beat to 0 or more.
        double beat = e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? System.Math.Max(0, raw) : vm.Timeline.SnapBeat(raw);
        var marker = vm.Session.Project.Markers.LastOrDefault(m => MarkerBounds(m).Contains(point.Position));
        var note = NoteAt(point.Position);
        // The menu actions capture the beat, marker and note found at press time, not values read
        // when the item is clicked.
        if (point.Properties.IsRightButtonPressed)
        {
            var menu = new ContextMenu();
            void Item(string name, System.Action action) { var menuItem = new MenuItem { Header = name }; menuItem.Click += (_, _) => action(); menu.Items.Add(menuItem); }
            Item("Add Marker", () => vm.Execute("marker.add", new JsonObject { ["name"] = "Marker", ["start"] = beat }));
            Item("Add Note Here…", () => { if (TopLevel.GetTopLevel(this) is Window window) Views.NotesWindow.AddHereAsync(window, vm, beat, null, null); });
            if (note != null)
            {
                Item("Show Note…", () => vm.ShowNotes(note.Id));
                Item(note.IsOpen ? "Mark Note Done" : "Reopen Note", () => vm.SetNoteDone(note.Id, note.IsOpen));
                Item("Delete Note", () => vm.RemoveNote(note.Id));
            }
            Item("Markers / Arranger Chain…", () => { if (TopLevel.GetTopLevel(this) is Window window) Views.ArrangerWindow.ShowFor(window, vm); });
            if (marker != null)
            {
                Item("Locate Marker", () => vm.Execute("transport.locate", new JsonObject { ["beat"] = marker.Start }));
                Item("Rename…", () => RenameAsync(marker));
                Item("Delete Marker", () => vm.Execute("marker.delete", new JsonObject { ["id"] = marker.Id }));
            }
            menu.Open(this); e.Handled = true; return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;
        // A note takes priority over a marker on left click: a double-click opens the notes view
        // and a single click locates the note.
        if (note != null)
        {
            if (e.ClickCount == 2) vm.ShowNotes(note.Id); else vm.LocateNote(note);
            e.Handled = true; return;
        }
        // A double-click on empty space adds a marker at the beat, and a double-click on a marker
        // locates the transport there; neither starts a drag.
        if (e.ClickCount == 2) { if (marker == null) vm.Execute("marker.add", new JsonObject { ["name"] = "Marker", ["start"] = beat }); else vm.Execute("transport.locate", new JsonObject { ["beat"] = marker.Start }); e.Handled = true; return; }
        // A new section starts as zero length at the pressed beat, while an existing marker's
        // preview starts from its current start and length.
        _drag = marker; _anchor = beat; _start = marker?.Start ?? beat; _length = marker?.Length ?? 0; _press = point.Position; _moved = false; _pressed = true;
        // Resizing applies only to sections pressed within 5 px of the x position of their end
        // beat.
        _resize = marker?.IsSection == true && System.Math.Abs(point.Position.X - vm.Timeline.X(marker.End)) < 5;
        // Capturing the pointer keeps move and release events arriving even when the pointer
        // leaves the lane.
        e.Pointer.Capture(this); e.Handled = true;
    }
    private async System.Threading.Tasks.Task RenameAsync(ArrangementMarker marker)
    {
        if (_vm is not { } vm || TopLevel.GetTopLevel(this) is not Window window) return;
        // A null result from the prompt means it was cancelled, so no edit is sent.
        if (await Views.TextPrompt.ShowAsync(window, "Rename Marker", "Name:", marker.Name) is { } name)
            vm.Execute("marker.edit", new JsonObject { ["id"] = marker.Id, ["name"] = name });
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Hover hints are updated only while no press is in progress, and note hints take
        // precedence over marker transition hints.
        if (_vm is { } hintVm && !_pressed)
        {
            var point = e.GetPosition(this);
            var noteUnderCursor = NoteAt(point);
            string? hint = noteUnderCursor != null ? hintVm.NoteHint(noteUnderCursor) : hintVm.Session.Project.Markers.LastOrDefault(m => MarkerBounds(m).Contains(point))
                is { } markerUnderCursor ? hintVm.TransitionHint(markerUnderCursor) : null;
            Hint.SetText(this, hint);
        }
        if (!_pressed || _vm is not { } vm) return;
        var p = e.GetPosition(this); double raw = vm.Timeline.Beat(p.X), beat = e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? System.Math.Max(0, raw) : vm.Timeline.SnapBeat(raw);
        // The |= keeps _moved true once it is set, even if the pointer returns near the press
        // point.
        _moved |= System.Math.Abs(p.X - _press.X) > 3;
        // New section: anchor 8 with pointer at 4 gives start 4 and length 4. Resize keeps at
        // least 0.0625 beats. Move shifts by the beat delta from the anchor, clamped at 0; for
        // example, start 16, anchor 17 and pointer 19 give 18.
        if (_drag == null) { _start = System.Math.Min(_anchor, beat); _length = System.Math.Abs(beat - _anchor); }
        else if (_resize) _length = System.Math.Max(0.0625, beat - _start);
        else _start = System.Math.Max(0, _drag.Start + beat - _anchor);
        InvalidateVisual(); e.Handled = true;
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_pressed || _vm is not { } vm) return;
        _pressed = false; e.Pointer.Capture(null); InvalidateVisual(); e.Handled = true;
        // An existing marker is always edited after a real move, but a new section is added only
        // if it is at least 0.0625 beats long and is named from the current section count plus
        // one. A press without movement on a marker locates to it instead.
        if (_moved && (_drag != null || _length >= 0.0625))
        {
            var args = new JsonObject { ["start"] = _start, ["length"] = _length };
            if (_drag is { } edited) { args["id"] = edited.Id; vm.Execute("marker.edit", args); }
            else { args["name"] = $"Section {vm.Session.Project.Markers.Count(m => m.IsSection) + 1}"; vm.Execute("marker.add", args); }
        }
        else if (_drag is { } marker) vm.Execute("transport.locate", new JsonObject { ["beat"] = marker.Start });
    }
    /// <summary>
    /// Losing capture ends the press without sending any command, so the preview is discarded on
    /// repaint.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) { base.OnPointerCaptureLost(e); _pressed = false; InvalidateVisual(); }
}
