/*
 * Shows a convolution device's impulse response. While attached, a timer asks the session for an
 * ImpulseInfo every 150 ms, keeps it only when its content differs from the last one, and redraws.
 * The drawing is a mirrored envelope normalized to its peak, a dB decay curve, time ticks, the
 * impulse name and status text. A dropped audio file becomes a convolution.loadImpulseFile command
 * on the box's owner, and the drop highlight is a flag that Render reads.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using System.Linq;

namespace AlsaFen.App.Controls;

/// <summary>
/// Convolution's impulse readout; accepts a dropped audio file as the impulse source.
/// </summary>
public sealed class ImpulseDisplay : LiveDisplay
{
    /// <summary>
    /// Envelope resolution requested from the session on each poll.
    /// </summary>
    private const int Points = 220;
    /// <summary>
    /// Bottom of the decay curve: amplitudes below -72 dB are clamped here, at the lower edge of
    /// the plot.
    /// </summary>
    private const double FloorDb = -72;

    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private ImpulseInfo? _info;
    private bool _dropping;

    public ImpulseDisplay(DeviceBoxViewModel box, string prefix = "") : base(box,
        prefix + "size", prefix + "decay", prefix + "start", prefix + "reverse")
    {
        _poll.Tick += (_, _) => Refresh();
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Copy is offered only when the drag carries at least one audio path, and the
            // highlight follows that result.
            e.DragEffects = DragFormats.AudioPaths(e.DataTransfer).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            SetDropping(e.DragEffects != 0); e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => SetDropping(false), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Only the first audio path is loaded; any others in the same drop are ignored.
        AddHandler(DragDrop.DropEvent, (_, e) => { SetDropping(false); if (DragFormats.AudioPaths(e.DataTransfer).FirstOrDefault() is { } path) LoadFile(Box, path); e.Handled = true; }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    public ImpulseInfo? Info => _info;

    public static void LoadFile(DeviceBoxViewModel box, string path) => box.Owner.Execute("convolution.loadImpulseFile", new System.Text.Json.Nodes.JsonObject { ["trackId"] = box.TrackId, ["deviceId"] = box.DeviceId, ["path"] = path });
    /// <summary>
    /// Invalidates only on an actual change, so the stream of DragOver events doesn't force a
    /// redraw each time.
    /// </summary>
    private void SetDropping(bool value) { if (_dropping != value) { _dropping = value; InvalidateVisual(); } }

    public void Refresh()
    {
        ImpulseInfo? next;
        // An ArgumentException from the lookup gives a null info, so the display shows nothing
        // instead of throwing on a timer tick.
        try { next = Box.Owner.Session.ConvolutionInfo(Box.TrackId, Box.DeviceId, Points); }
        catch (ArgumentException) { next = null; }
        // Each poll may return a new object, so equality is by content; an unchanged impulse
        // causes no redraw.
        if (Same(next, _info)) return;
        _info = next;
        InvalidateVisual();
    }

    /// <summary>
    /// Two nulls are equal and one null is unequal; otherwise the scalar fields are compared and
    /// the envelopes element by element.
    /// </summary>
    private static bool Same(ImpulseInfo? a, ImpulseInfo? b)
        => a is null || b is null ? ReferenceEquals(a, b)
           : a.Reference == b.Reference && a.Seconds == b.Seconds
           && a.Building == b.Building && a.Loaded == b.Loaded && a.Error == b.Error
           && a.Envelope.AsSpan().SequenceEqual(b.Envelope);

    /// <summary>
    /// Refreshes at once so the first frame doesn't wait a full poll interval; the timer runs only
    /// while attached.
    /// </summary>
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) { base.OnAttachedToVisualTree(e); Refresh(); _poll.Start(); }
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) { _poll.Stop(); base.OnDetachedFromVisualTree(e); }

    /// <summary>
    /// Channel counts other than 1, 2 or 4 give an empty label, leaving only the duration.
    /// </summary>
    public static string Layout(int channels) => channels switch { 1 => "Mono", 2 => "Stereo", 4 => "True Stereo", _ => "" };

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;

        var info = _info;
        var line = new Pen(Alpha("Nd.Brush.DisplayLine", 0.7), 1);
        // The baseline sits at 55% of the height with a 38% half-span, so the envelope covers 17%
        // to 93%.
        var mid = size.Height * 0.55;
        ctx.DrawLine(line, new Point(0, mid), new Point(size.Width, mid));
        if (info is { Loaded: true, Envelope.Length: > 0 } loaded)
        {
            // The 1E-9 floor avoids dividing by zero when every envelope value is zero.
            var maximum = Math.Max(1E-9f, loaded.Envelope.Max());
            var half = size.Height * 0.38;
            var top = new List<Point>();
            var bottom = new List<Point>();
            var decay = new List<Point>();
            for (var i = 0; i < loaded.Envelope.Length; i++)
            {
                // With 220 points and a width of 440, x = 440·i/219, so the last point lands on
                // the right edge; Max(1, …) guards a single-point envelope.
                var x = size.Width * i / Math.Max(1, loaded.Envelope.Length - 1);
                var amplitude = loaded.Envelope[i] / maximum;
                top.Add(new Point(x, mid - amplitude * half));
                bottom.Add(new Point(x, mid + amplitude * half));
                // Amplitude 1 gives 0 dB at y = 14; amplitude 0.001 gives -60 dB at 14 +
                // (h−18)·60/72.
                var db = Math.Max(FloorDb, 20 * Math.Log10(Math.Max(1E-9, amplitude)));
                decay.Add(new Point(x, 14 + (size.Height - 18) * db / FloorDb));
            }
            var envelope = new StreamGeometry();
            using (var context = envelope.Open())
            {
                context.BeginFigure(top[0], true);
                foreach (var point in top.Skip(1)) context.LineTo(point, true);
                // Walking the bottom edge backwards closes top and bottom into one filled outline.
                for (var i = bottom.Count - 1; i >= 0; i--) context.LineTo(bottom[i], true);
                context.EndFigure(true);
            }
            var bodyRole = Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale";
            // A fill at 0.2 opacity marks an impulse that is still building; a finished one uses
            // 0.45.
            ctx.DrawGeometry(Alpha(bodyRole, loaded.Building ? .2 : .45), new Pen(Brush(bodyRole), 1), envelope);
            ctx.DrawGeometry(null, new Pen(Alpha("Nd.Brush.DisplayAccent2", .8), 1), Polyline(decay, false));
            // At 5 s the step is 1, giving ticks at 1–4 s; the 0.25-step margin keeps a tick from
            // being drawn at or just before the right edge.
            var gridStep = loaded.Seconds > 8 ? 2 : loaded.Seconds > 3 ? 1 : loaded.Seconds > 1 ? .5 : .1;
            for (var time = gridStep; time < loaded.Seconds - gridStep * .25; time += gridStep)
            {
                var gridX = size.Width * time / loaded.Seconds;
                ctx.DrawLine(line, new Point(gridX, size.Height - 4), new Point(gridX, size.Height));
            }
        }
        var name = info is null ? "" : ConvolutionImpulse.DisplayName(info.Reference);
        Text(ctx, name, new Point(4, 2), "Nd.Brush.DisplayTitle", 10, italic: false);
        // On error, a reference that exists on disk or is a factory impulse reads "Cannot load";
        // otherwise it reads "Missing file".
        var duration = info is null ? ""
            : info.Error.Length > 0 ? File.Exists(info.Reference) || ConvolutionImpulse.IsFactory(info.Reference) ? "Cannot load" : "Missing file"
            : info.Building ? "Building…"
            : $"{Fmt.Num(info.Seconds, info.Seconds < 10 ? "0.00" : "0.0")} s  {Layout(info.Channels)}";
        Text(ctx, duration, new Point(size.Width - 4, 2), info?.Error.Length > 0 ? "Nd.Brush.Handle2" : "Nd.Brush.DisplayScale", 9, right: true);
        // The sample rate is shown only when it is known and there is no error.
        if (info is not null && info.SourceRate > 0 && info.Error is { Length: 0 }) Text(ctx, Fmt.Num(info.SourceRate / 1000.0, "0.#") + " kHz", new Point(size.Width - 4, 14), "Nd.Brush.DisplayScale", 9, right: true);
        if (_dropping) ctx.DrawRectangle(null, new Pen(Brush("Nd.Brush.DisplayAccent"), 1.5), new Rect(size).Deflate(1));
    }
}
