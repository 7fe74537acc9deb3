/*
 * Shows the loudness meter's reference track and takes audio files dropped on it, passing the
 * first one to LoadFile, which sends a "loudness.setReference" command with the box's track and
 * device ids. Path comes from the session and Status combines it with live output 24. Render draws
 * one of three views: a drop prompt when there is no path, a single loading or failure line, or
 * the reference's figures from outputs 25 to 30 with a bar. While an acceptable drag hovers,
 * _dropping makes Render draw an accent border.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;


/// <summary>
/// The reference track the Loudness Meter compares against. Drop or browse a
/// file; the display shows its loudness figures, the input's difference from
/// it and the loading progress.
/// </summary>
public sealed class LoudnessReferenceDisplay : LiveDisplay
{
    /// <summary>
    /// Asks the session to load <paramref name="path"/> as the device's
    /// reference track.
    /// </summary>
    public static void LoadFile(DeviceBoxViewModel box, string path) =>
        box.Owner.Execute("loudness.setReference", new JsonObject
        {
            ["trackId"] = box.TrackId,
            ["deviceId"] = box.DeviceId,
            ["path"] = path,
        });

    /// <summary>
    /// True while a drag carrying an audio path is over the control.
    /// </summary>
    private bool _dropping;

    public LoudnessReferenceDisplay(DeviceBoxViewModel box) : base(box)
    {
        FollowsFrames = true;
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Copy is offered only when the drag carries at least one audio path; otherwise None
            // refuses the drop.
            e.DragEffects = DragFormats.AudioPaths(e.DataTransfer).Count > 0
                ? DragDropEffects.Copy : DragDropEffects.None;
            SetDropping(e.DragEffects != DragDropEffects.None);
            e.Handled = true;
        });
        // Clears the border when the drag leaves without dropping.
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => { SetDropping(false); });
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            SetDropping(false);
            // When several files are dropped, only the first audio path is loaded.
            if (DragFormats.AudioPaths(e.DataTransfer).FirstOrDefault() is { } path)
            {
                LoadFile(Box, path);
            }
            e.Handled = true;
        });
    }

    /// <summary>
    /// DragOver fires repeatedly while the pointer moves, so the control redraws only when the
    /// value actually changes.
    /// </summary>
    private void SetDropping(bool value)
    {
        if (_dropping == value)
        {
            return;
        }
        _dropping = value;
        InvalidateVisual();
    }

    /// <summary>
    /// Missing outputs read as NaN, which the checks in Render show as a dash.
    /// </summary>
    private double Live(int output) =>
        output < Box.LiveOutputs.Count ? Box.LiveOutputs[output] : double.NaN;

    public string? Path
    {
        get
        {
            // An ArgumentException from the session lookup counts as no reference, so Render shows
            // the drop prompt.
            try { return Box.Owner.Session.LoudnessReference(Box.TrackId, Box.DeviceId); }
            catch (ArgumentException) { return null; }
        }
    }

    /// <summary>
    /// No path gives None, a path with a non-finite output 24 gives Loading, and otherwise output
    /// 24 is truncated to an int and cast to the status.
    /// </summary>
    public LoudnessMeterLayout.ReferenceStatus Status =>
        Path is null ? LoudnessMeterLayout.ReferenceStatus.None
            : !double.IsFinite(Live(24)) ? LoudnessMeterLayout.ReferenceStatus.Loading
            : (LoudnessMeterLayout.ReferenceStatus)(int)Live(24);

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        ctx.DrawRectangle(
            Brush("Nd.Brush.DisplayFill"),
            _dropping ? new Pen(Brush("Nd.Brush.DisplayAccent")) : null,
            new Rect(size).Deflate(0.5)
        );
        var path = Path;
        var status = Status;
        if (path is null)
        {
            Text(ctx, "Drop a reference track here", new Point(size.Width / 2, size.Height / 2 - 12), "Nd.Brush.DisplayTitle", center: true);
            Text(ctx, "or use the folder button", new Point(size.Width / 2, size.Height / 2 + 1), "Nd.Brush.DisplayScale", center: true);
            return;
        }
        Text(ctx, System.IO.Path.GetFileNameWithoutExtension(path), new Point(4, 1), "Nd.Brush.DisplayTitle", 10);
        switch (status)
        {
            case LoudnessMeterLayout.ReferenceStatus.Loading:
                Text(ctx, "Loading and measuring…", new Point(4, 16), "Nd.Brush.DisplayScale");
                return;
            case LoudnessMeterLayout.ReferenceStatus.Failed:
                // Checks the disk at render time to tell a missing file from one that exists but
                // was not decoded.
                Text(ctx, System.IO.File.Exists(path) ? "Could not be decoded" : "File not found", new Point(4, 16), "Nd.Brush.DisplayAccent2");
                return;
        }
        // Outputs 25 to 27 are shown as the reference's integrated loudness, range and true peak.
        var integrated = Live(25);
        var range = Live(26);
        var truePeak = Live(27);
        Text(ctx, $"{LoudnessMeterLayout.Format(integrated, "0.0")} LUFS · LRA {(double.IsFinite(range) ? Fmt.Num(range, "0.0") : "—")} · TP {LoudnessMeterLayout.Format(truePeak)}", new Point(4, 15), "Nd.Brush.DisplayScale");
        var liveLi = Live(2);
        // The input's integrated reading (output 2) minus the reference's, for example -16 against
        // -14 gives -2 LU; it is NaN if either is missing.
        var delta = double.IsFinite(liveLi) && double.IsFinite(integrated) ? liveLi - integrated : double.NaN;
        var gain = Live(30);
        Text(ctx, $"Input {(double.IsFinite(delta) ? Fmt.Signed(delta) + " LU" : "—")} · Ref gain {(double.IsFinite(gain) ? Fmt.Signed(gain) + " dB" : "—")}", new Point(4, 26), "Nd.Brush.DisplayScale");

        var progress = Live(28);
        var bias = Live(29);
        var bar = new Rect(4, size.Height - 7, size.Width - 8, 3);
        ctx.DrawRectangle(Brush("Nd.Brush.DisplayLine"), null, bar);
        // The fill's width is output 29 divided by output 28, clamped to 0 to 1, so 0.3 over 0.6
        // fills half the bar; it is drawn only when output 28 is positive and both are finite,
        // which keeps the division well defined.
        if (double.IsFinite(progress) && progress > 0 && double.IsFinite(bias))
        {
            ctx.DrawRectangle(
                Brush(Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale"),
                null,
                new Rect(bar.X, bar.Y, bar.Width * Math.Clamp(bias / progress, 0, 1), bar.Height)
            );
        }
    }
}
