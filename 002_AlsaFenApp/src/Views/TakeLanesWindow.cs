/*
 * Shows one track's take lanes under a strip of its current arrangement, and lets the user pick a
 * take, drag a beat range on it and send comp, capture, delete, rename and audition commands
 * through the view model's Execute. Nothing is edited locally: each command changes the session,
 * Session.Changed calls Refresh, and Refresh rebuilds or updates the rows from the project.
 * Refresh closes the window once the project generation changes or the track disappears.
 * LaneCanvas instances share the owner's WorldEnd, selection and number boxes, so a drag on one
 * lane redraws every lane. Waveforms load in the background and trigger a redraw when they arrive.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>Per-audio-track take lanes: choose which take the arrangement plays over a beat range.
/// Every change goes through the ordinary command surface, and lanes render with the same
/// clip and waveform drawing as the arrangement.</summary>
public sealed class TakeLanesWindow : Window
{
    /// <summary>
    /// With a null take id the canvas draws the track's own clips as the current arrangement; with
    /// a take id it draws that lane's clips and handles range dragging.
    /// </summary>
    sealed class LaneCanvas : Control
    {
        readonly TakeLanesWindow? _owner;
        readonly ulong? _takeId;
        /// <summary>
        /// Beat where the current left-button drag started; non-null only while a drag is in
        /// progress.
        /// </summary>
        double? _anchor;

        public LaneCanvas(TakeLanesWindow? owner, ulong? id) { _owner = owner; _takeId = id; }

        /// <summary>
        /// A canvas built this way has no owner, so Render draws nothing and pointer presses are
        /// ignored.
        /// </summary>
        public LaneCanvas() : this(null, null) { }

        protected override Size MeasureOverride(Size available)
            => new(double.IsFinite(available.Width) ? available.Width : 600, 64);

        /// <summary>
        /// Looks up "Nd.Brush.&lt;key&gt;" for the current theme variant and falls back to gray
        /// when the resource is missing or is not a brush.
        /// </summary>
        IBrush Brush(string key) => this.TryFindResource("Nd." + "Brush." + key, ActualThemeVariant, out var v) && v is IBrush b ? b : Brushes.Gray;

        public override void Render(DrawingContext c)
        {
            if (_owner is null) { return; }
            var t = _owner._vm.Session.Project.FindTrack(_owner._trackId);
            if (t is null) { return; }
            var lane = _takeId is not ulong takeId ? null : t.TakeLanes.FirstOrDefault(l => l.Id == takeId);
            // If the take id no longer matches a lane, an empty list is used, so only the grid is
            // drawn.
            var clips = _takeId is not null ? lane?.Clips ?? System.Collections.Immutable.ImmutableList<ClipModel>.Empty : t.Clips;
            c.FillRectangle(Brush("Panel"), new Rect(Bounds.Size));
            // Pixels per beat, chosen so that beat 0 to WorldEnd spans the full width.
            double x = Bounds.Width / _owner.WorldEnd;
            double g = 1;
            // The grid step doubles until lines are at least 32 px apart: at 640 px wide and
            // WorldEnd 64, x is 10, so g goes 1, 2, 4 and lines fall every 4 beats, 40 px apart.
            while (g * x < 32) { g *= 2; }
            for (double b = 0; b < _owner.WorldEnd; b += g)
            {
                double p = b * x;
                c.DrawLine(new Pen(Brush("GridBeat"), 1), new Point(p, 0), new Point(p, Bounds.Height));
                c.DrawText(new FormattedText((b).ToString("0.##", CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Themes.Typography.Regular, 9, Brush("TextDim")), new Point(p + 2, 0));
            }
            foreach (var cl in clips)
            {
                double sx = cl.Start * x;
                // Clips start 16 px down to leave room for the beat labels, and each side is at
                // least 1 px so short clips stay visible.
                var rect = new Rect(sx, 16, Math.Max(1, cl.Length * x), Math.Max(1, Bounds.Height - 17));
                var col = Color.Parse(cl.Color ?? t.Color);
                // The clip region keeps the waveform and notes inside the clip rectangle; it is
                // popped when each loop iteration ends.
                using var clip = c.PushClip(rect);
                // Audio clips use the palette body and border; every other clip gets a 22% opacity
                // fill.
                if (cl is AudioClipModel) { var p = ClipPalette.For(col); c.DrawRectangle(p.Body, p.Border, new RoundedRect(rect.Deflate(0.5), 3)); }
                else { c.FillRectangle(new SolidColorBrush(col, 0.22), rect); }
                // A waveform is drawn only once it is cached (LoadWaveform fills the cache), and a
                // take's own tempo and tempo map take precedence over the project's.
                if (cl is AudioClipModel a && _owner._vm.Waveforms.Get(a) is { } w)
                { Controls.WaveformRenderer.DrawClip(c, w, a, sx, x, rect, lane?.Tempo ?? _owner._vm.Session.Project.Tempo,
                        col, Decibels.ToGain(a.GainDb), lane?.TempoMap ?? _owner._vm.Session.Project.TempoMap); }
                else if (cl is MidiClipModel m)
                {
                    foreach (var n in m.Notes)
                    {
                        // Note start is relative to the clip start; pitch 127 sits at the top and
                        // pitch 0 sits 4 px above the bottom. For example, pitch 64 in a 47 px
                        // rect lands 63/127 × 43 ≈ 21 px down.
                        c.FillRectangle(new SolidColorBrush(col), new Rect(sx + n.Start * x, rect.Y + ((127 - n.Pitch) / 127.0) * (rect.Height - 4),
                            Math.Max(1, n.Duration * x), 3));
                    }
                }
            }
            // The selected range is outlined only on the selected take's lane, not on the
            // current-arrangement strip.
            if (_takeId is not null && _owner._selected == _takeId)
            { c.DrawRectangle(null, new Pen(Brush("Accent"), 2), new Rect(_owner.RangeStart * x, 1, Math.Max(1, (_owner.RangeEnd - _owner.RangeStart) * x), Bounds.Height - 2)); }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // Only take lanes start a drag, and only with the left button.
            if (_takeId is not ulong id || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) { return; }
            _owner!.SelectTake(id);
            _anchor = Beat(e);
            // Start and end collapse onto the anchor, so a click without movement leaves an empty
            // range.
            _owner._start.Value = _owner._end.Value = _anchor.Value;
            // Capturing the pointer keeps moves arriving while the drag leaves the canvas.
            e.Pointer.Capture(this);
            e.Handled = true;
        }

        double Beat(PointerEventArgs e)
        {
            var lane = _owner!._vm.Session.Project.FindTrack(_owner._trackId)!.TakeLanes.Single(l => l.Id == _takeId);
            // Converts the pointer x position to a beat on the shared scale, clamped to the lane's
            // own start and end.
            double b = Math.Clamp(e.GetPosition(this).X / Math.Max(1, Bounds.Width) * _owner.WorldEnd, lane.Start, lane.End);
            // Snaps to the nearest quarter beat unless Alt is held, then clamps again because
            // rounding can step past the lane's span: 3.37 gives 13.48, which rounds to 13, so the
            // result is 3.25.
            return e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? b : Math.Clamp(Math.Round(b * 4) / 4, lane.Start, lane.End);
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_anchor is not double a) { return; }
            double b = Beat(e);
            // Taking the min and max keeps start no greater than end when the drag moves left of
            // the anchor.
            _owner!._start.Value = Math.Min(a, b);
            _owner._end.Value = Math.Max(a, b);
            _owner.InvalidateLanes();
            e.Handled = true;
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        { base.OnPointerReleased(e); _anchor = null; e.Pointer.Capture(null); }

        /// <summary>
        /// Clearing the anchor stops later moves from continuing a drag whose capture was lost.
        /// </summary>
        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        { base.OnPointerCaptureLost(e); _anchor = null; }
    }

    readonly MainViewModel _vm;
    readonly ulong _trackId;
    readonly long _generation;
    readonly StackPanel _lanes = new() { Spacing = 3 };
    readonly LaneCanvas _current;
    readonly TextBlock _hint = new();
    readonly DragNumberBox _start = new() { Name = "CompStart", Minimum = 0, Maximum = 1e9, Step = 0.25, FineStep = 0.001, Formatter = v => v.ToString("0.####", CultureInfo.InvariantCulture), Width = 96 };
    readonly DragNumberBox _end = new() { Name = "CompEnd", Minimum = 0, Maximum = 1e9, Step = 0.25, FineStep = 0.001, Formatter = v => v.ToString("0.####", CultureInfo.InvariantCulture), Width = 96 };
    /// <summary>
    /// One row panel (header plus canvas) per take id. Rows are kept across refreshes so their
    /// buttons and handlers are created only once.
    /// </summary>
    readonly Dictionary<ulong, StackPanel> _rows = [];
    /// <summary>
    /// Take ids in the order they are currently shown in _lanes; Refresh compares against it to
    /// decide whether to rebuild the panel.
    /// </summary>
    readonly List<ulong> _order = [];
    /// <summary>
    /// Files whose preload has been started, so each file is requested at most once.
    /// </summary>
    readonly HashSet<string> _loading = [];
    readonly Button _apply = new() { Name = "CompRange", Content = "Use range" };
    readonly Button _whole = new() { Name = "CompWhole", Content = "Use whole take" };
    readonly Button _capture = new() { Name = "CaptureTake", Content = "Capture current" };
    readonly Button _delete = new() { Name = "DeleteTake", Content = "Delete lane" };
    readonly Button _audition = new() { Name = "AuditionTakeRange", Content = "Listen range" };
    ulong? _selected;
    public double RangeStart => _start.Value;
    public double RangeEnd => _end.Value;
    public ulong? SelectedTakeId => _selected;
    /// <summary>
    /// True while Refresh writes the number boxes, so their ValueChanging handlers do not echo the
    /// values back.
    /// </summary>
    bool _refresh;

    /// <summary>
    /// Furthest end among the track's clips and take lanes, with a floor of 4 beats; every canvas
    /// uses it, so all lanes share one beat scale.
    /// </summary>
    double WorldEnd => Math.Max(4, _vm.Session.Project.FindTrack(_trackId) is { } t
        ? Math.Max(t.Clips.Select(c => c.End).DefaultIfEmpty(0).Max(), t.TakeLanes.Select(l => l.End).DefaultIfEmpty(0).Max())
        : 4);

    public TakeLanesWindow(MainViewModel vm, ulong trackId)
    {
        _vm = vm;
        _trackId = trackId;
        _generation = vm.Session.ProjectGeneration; // generation drift = the project behind us has gone
        Title = "Take Lanes / Comping";
        Width = 840; Height = 460;
        // Minimum size scales with the interface scale; at 150% it becomes 1020 × 420.
        MinWidth = 680 * vm.InterfaceScalePercent / 100.0;
        MinHeight = 280 * vm.InterfaceScalePercent / 100.0;
        _audition.Classes.Add("tb");
        _audition.VerticalAlignment = VerticalAlignment.Center;
        _current = new(this, null) { Name = "CurrentComp" };

        // The capture command's result carries the new take's "id"; selecting it with whole sets
        // the range to the take's full span.
        _capture.Click += (_, _) => { if (vm.Execute("takes.capture", new JsonObject { ["trackId"] = _trackId })?["id"] is { } id) { SelectTake(id.GetValue<ulong>(), whole: true); } };
        _delete.Click += (_, _) => { if (_selected is ulong id) { vm.Execute("takes.delete", new JsonObject { ["trackId"] = _trackId, ["takeId"] = id }); } };
        _audition.Click += (_, _) =>
        {
            if (_selected is not ulong id) { return; }
            // Clicking while this track and take are already auditioning stops playback instead of
            // restarting it.
            if (vm.Session.AuditioningTake is { TrackId: var a, TakeId: var t } && a == _trackId && t == id)
            { vm.Execute("takes.stopAudition", null); return; }
            vm.Execute("takes.audition", new JsonObject { ["trackId"] = _trackId, ["takeId"] = id, ["start"] = RangeStart, ["end"] = RangeEnd });
        };
        _apply.Click += (_, _) => ApplyRange();
        // Resets the range to the whole take and comps it in one click.
        _whole.Click += (_, _) => { if (_selected is ulong id) { SelectTake(id, whole: true); ApplyRange(); } };
        foreach (var field in new[] { _start, _end })
        {
            field.ValueChanging += (_, e) =>
            {
                // Number-box edits update the value live and redraw the range outline; writes made
                // by Refresh are skipped.
                if (!_refresh) { field.Value = e.Value; InvalidateLanes(); }
            };
        }
        vm.Session.Changed += Changed; vm.PropertyChanged += ScaleChanged;
        // A window surviving its session must not pin the vanished project nor audition
        // into an engine that no longer exists.
        Closed += (_, _) =>
        {
            vm.Session.Changed -= Changed; vm.PropertyChanged -= ScaleChanged;
            // Stops only an audition of this track, and only in the same project generation, so it
            // never stops playback in a newer project.
            if (vm.Session.ProjectGeneration == _generation && vm.Session.AuditioningTake is { TrackId: var a } &&
                a == _trackId)
            { vm.Execute("takes.stopAudition", null); }
        };

        _delete.Margin = new Thickness(8, 0, 8, 0);
        _hint.TextWrapping = TextWrapping.Wrap;
        _hint.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_delete, 1);
        Grid.SetColumn(_hint, 2);
        var current = new StackPanel { Margin = new(0, 8, 0, 8), Children = { new TextBlock { Text = "CURRENT ARRANGEMENT", FontSize = 11 }, _current } };
        Grid.SetRow(current, 1);
        var scroll = new ScrollViewer { Content = _lanes };
        Grid.SetRow(scroll, 2);
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new(0, 8, 0, 0), Children = { new TextBlock { Text = "Beat range", VerticalAlignment = VerticalAlignment.Center }, _start, _end, _audition, _apply, _whole } };
        foreach (var child in buttons.Children) { child.Margin = new Thickness(0, 0, 8, 0); }
        Grid.SetRow(buttons, 3);

        Content = new Grid { Margin = new Thickness(12), RowDefinitions = new("Auto,Auto,*,Auto"),
            Children =
            {
                new Grid { ColumnDefinitions = new("Auto,Auto,*"), Children = { _capture, _delete, _hint } },
                current,
                scroll,
                buttons
            }
        };
        // The first Refresh builds the rows and closes the window at once if the track is already
        // gone.
        Refresh();
    }

    public static void ShowFor(Window owner, MainViewModel vm, ulong trackId)
    {
        // Keeps one window per track among the owner's windows and brings an existing one to the
        // front.
        if (owner.OwnedWindows.OfType<TakeLanesWindow>().FirstOrDefault(w => w._trackId == trackId) is { } existing)
        { existing.Activate(); return; }
        new TakeLanesWindow(vm, trackId).Show(owner);
    }

    void ScaleChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.InterfaceScalePercent)) { return; }
        MinWidth = 680 * _vm.InterfaceScalePercent / 100.0;
        MinHeight = 280 * _vm.InterfaceScalePercent / 100.0;
    }

    void Changed(object? s, EventArgs e) => Refresh();

    public void SelectTake(ulong id, bool whole = false)
    {
        var t = _vm.Session.Project.FindTrack(_trackId)?.TakeLanes.FirstOrDefault(l => l.Id == id);
        if (t is null) { return; }
        // The range resets only when switching takes or when whole is requested, so reselecting
        // the same take keeps a dragged range.
        if (_selected != id || whole) { _start.Value = t.Start; _end.Value = t.End; }
        _selected = id;
        Refresh();
    }

    public void ApplyRange()
    {
        if (_selected is not ulong id) { return; }
        // Sends the current range; the comp shows up in the current strip through Session.Changed
        // and Refresh.
        _vm.Execute("takes.comp", new JsonObject { ["trackId"] = _trackId, ["takeId"] = id, ["start"] = _start.Value, ["end"] = _end.Value });
    }

    void InvalidateLanes()
    {
        _current.InvalidateVisual();
        // Each row holds exactly one LaneCanvas, the second child after the header.
        foreach (var py in _rows.Values) { py.Children.OfType<LaneCanvas>().Single().InvalidateVisual(); }
    }

    void Refresh()
    {
        // Generation drift or a missing track means this window's subject is gone.
        if (_vm.Session.ProjectGeneration != _generation || _vm.Session.Project.FindTrack(_trackId) is not { } t)
        { Close(); return; }
        _refresh = true;
        Title = "Take Lanes — " + t.Name;
        var ids = t.TakeLanes.Select(l => l.Id).ToArray();
        // Drops the selection when its take was deleted.
        if (_selected is { } sel && !ids.Contains(sel)) { _selected = null; }
        foreach (var l in t.TakeLanes)
        {
            if (!_rows.TryGetValue(l.Id, out var row))
            {
                var pick = new Button { HorizontalAlignment = HorizontalAlignment.Left };
                var canvas = new LaneCanvas(this, l.Id) { Name = $"TakeLane_{l.Id}" };
                pick.Click += (_, _) => SelectTake(l.Id);
                pick.DoubleTapped += async (_, _) =>
                {
                    // The row keeps the lane object from the refresh that built it, so the current
                    // name is looked up again from the project.
                    var n = await TextPrompt.ShowAsync(this, "Rename Take", "Name", _vm.Session.Project.FindTrack(_trackId)?.TakeLanes.FirstOrDefault(x => x.Id == l.Id)?.Name ?? l.Name);
                    if (n is not null) { _vm.Execute("takes.rename", new JsonObject { ["trackId"] = _trackId, ["takeId"] = l.Id, ["name"] = n }); }
                };
                var audition = new Button { Name = $"AuditionTake_{l.Id}", Content = Icons.Make(IconKind.PlayOutline, 10), Width = 28 };
                audition.Classes.Add("tb");
                audition.VerticalAlignment = VerticalAlignment.Center;
                Hint.SetText(audition, "Listen to the whole take through its channel without changing the comp. Click again to stop.");
                // The per-row button always selects the whole take and toggles auditioning of the
                // full take, with no range sent.
                audition.Click += (_, _) => { SelectTake(l.Id, whole: true);
                    if (_vm.Session.AuditioningTake is { TrackId: var auditionTrack, TakeId: var auditionTake } && auditionTrack == _trackId && auditionTake == l.Id) { _vm.Execute("takes.stopAudition", null); }
                    else { _vm.Execute("takes.audition", new JsonObject { ["trackId"] = _trackId, ["takeId"] = l.Id }); } };
                Grid.SetColumn(audition, 1);
                var header = new Grid { ColumnDefinitions = new("*,Auto"), Children = { pick, audition } };
                row = new StackPanel { Children = { header, canvas } };
                _rows[l.Id] = row;
            }
            // Runs for both new and existing rows: refreshes the name, the "on" state and whether
            // audition is allowed.
            var h = (Grid)row.Children[0];
            ((Button)h.Children[0]).Content = l.Name;
            ((Button)h.Children[1]).Classes.Set("on", _vm.Session.AuditioningTake is { TrackId: var at, TakeId: var atk } && at == _trackId && atk == l.Id);
            ((Button)h.Children[1]).IsEnabled = !_vm.Session.IsRecordingMidi && !_vm.Session.GetTransportState().Recording && !t.IsFrozen;
            // Starts loading each distinct audio file used by this take.
            foreach (var p in l.Clips.OfType<AudioClipModel>().Select(c => c.FilePath).Distinct()) { LoadWaveform(p); }
        }
        // Panel children are rebuilt only when the take order changes, and rows for removed takes
        // are discarded.
        if (!_order.SequenceEqual(ids))
        {
            _lanes.Children.Clear(); _order.Clear(); _order.AddRange(ids);
            foreach (var id in ids) { _lanes.Children.Add(_rows[id]); }
            foreach (var stale in _rows.Keys.Except(ids).ToArray()) { _rows.Remove(stale); }
        }
        // Editing commands stay disabled while audio or MIDI is recording and while the track is
        // frozen.
        bool ok = !_vm.Session.Engine.GetTransportState().Recording && !_vm.Session.IsRecordingMidi;
        _capture.IsEnabled = ok && t.Clips.Count > 0 && !t.IsFrozen;
        _delete.IsEnabled = ok && _selected is not null && !t.IsFrozen;
        _whole.IsEnabled = _apply.IsEnabled = ok && _selected is not null && !t.IsFrozen;
        _audition.IsEnabled = ok && _selected is not null && !t.IsFrozen;
        // Marks the range button as playing only when the audition matches this track and the
        // selected take.
        bool listening = _vm.Session.AuditioningTake is { TrackId: var playingTrack, TakeId: var playingTake } && playingTrack == _trackId && playingTake == _selected;
        _audition.Content = listening ? "Stop listen" : "Listen range"; _audition.Classes.Set("on", listening);
        _hint.Text = ids.Length == 0 ? "Capture clips or record an arrangement take." : "Drag a range on a take, then Use range. Gaps replace with silence.";
        // Clears the guard before redrawing so later user edits reach the handlers.
        _refresh=false; InvalidateLanes();
    }

    async void LoadWaveform(string file)
    {
        // Returns when the waveform is cached or a load is already running (Add returns false for
        // a known file).
        if (_vm.Waveforms.Get(file) is not null || !_loading.Add(file)) { return; }
        // An InvalidOperationException is swallowed and the file stays in _loading, so the lane
        // keeps drawing without that waveform.
        try
        {
            await _vm.Session.Samples.PreloadAsync([file]);
            // Redraws only while the window is visible.
            if (IsVisible) { InvalidateLanes(); }
        }
        catch (Exception ex) when (ex is InvalidOperationException) { }
    }
}
