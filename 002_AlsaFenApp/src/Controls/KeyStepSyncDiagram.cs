/*
 * Draws a fixed-size diagram of the KeyStep's clock routing from the four values last passed to
 * Show, and turns a click on a source box into a ReceiveClicked request. Receive values 0–3 index
 * Sources and 4 means Auto. The send and both transport settings are only compared with 1, so null
 * or any other value shows them as off. A click never changes the control's own values, so the
 * picture only updates when the caller calls Show again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Controls;

/// <summary>
/// Where the KeyStep's clock comes from and where it goes: four receive sources (Internal, USB, MIDI,
/// Sync In, or Auto for whichever runs) and three sends (USB, MIDI Out, Sync Out). Lit paths are the current
/// settings and clicking a receive source sets it (clicking the current one again sets Auto).
/// </summary>
public sealed class KeyStepSyncDiagram : KeyStepControl
{
    /// <summary>
    /// Index 3 is drawn with the label "Sync In". The order of the entries fixes the receive values
    /// that clicks report.
    /// </summary>
    private static readonly string[] Sources = ["Internal", "USB", "MIDI", "Clock"];
    private int? _receive, _send, _transportSend, _transportReceive;

    public KeyStepSyncDiagram()
    {
        Name = "KeyStep.SyncDiagram";
        Cursor = new Cursor(StandardCursorType.Hand);
        Hint.SetText(this, "Where the KeyStep takes its clock from and where it sends it. Click a source to make it the Clock Receive; Auto follows whichever runs.");
    }

    public event Action<int>? ReceiveClicked;

    public void Show(int? receive, int? send, int? transportSend, int? transportReceive)
    {
        (_receive, _send, _transportSend, _transportReceive) = (receive, send, transportSend, transportReceive);
        InvalidateVisual();
    }

    /// <summary>
    /// The width reaches the right edge of the destination boxes at 360 + 80, and the height leaves
    /// room for the status text at y 124.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(440, 132);

    private static Rect SourceRect(int i) => new(0, i * 30 + 6, 78, 24);
    private static Rect AutoRect => new(0, 120, 78, 0);

    public override void Render(DrawingContext context)
    {
        var line = Brush("Nd.Brush.DisplayLine");
        var lit = Brush("Nd.Brush.DisplayAccent");
        var keyStep = new Rect(170, 30, 100, 56);
        // With Auto, every source except Internal is lit and drawn with a dashed path, since any
        // of them may be the running input.
        var auto = _receive == 4;

        // Sources → Clock Receive.
        for (var i = 0; i < Sources.Length; i++)
        {
            var rect = SourceRect(i);
            var current = _receive == i || (auto && i > 0);
            context.DrawRectangle(Brush("Nd.Brush.Display"), new Pen(current ? lit : line, current ? 1.5 : 1), rect, 3, 3);
            CenterText(context, i == 3 ? "Sync In" : Sources[i], rect, 10, current ? lit : Brush("Nd.Brush.DisplayTitle"));
            var path = new Pen(current ? lit : line, current ? 1.5 : 1, auto && i > 0 ? DashStyle.Dash : null);
            context.DrawLine(path, new Point(rect.Right, rect.Center.Y), new Point(keyStep.X, keyStep.Center.Y));
        }
        if (auto)
            DrawText(context, "Auto: the running input wins", new Point(96, 112), 9, Brush("Nd.Brush.DeviceText"));

        // The KeyStep box.
        context.DrawRectangle(Brush("Nd.Brush.DeviceSection"), PenOf("Nd.Brush.ControlFrame"), keyStep, 4, 4);
        CenterText(context, "KeyStep", new Rect(keyStep.X, keyStep.Y + 8, keyStep.Width, 18), 12,
            Brush("Nd.Brush.DeviceText"), true);
        // Only a transport receive of exactly 1 shows "Start/Stop in"; null falls into "ignores
        // Start/Stop".
        CenterText(context, _transportReceive == 1 ? "Start/Stop in" : "ignores Start/Stop", new Rect(keyStep.X, keyStep.Y + 30, keyStep.Width, 14), 9, Brush("Nd.Brush.DeviceText"));

        // Sends from it.
        var destinations = new[] { "USB", "MIDI Out", "Sync Out" };
        for (var i = 0; i < 3; i++)
        {
            var rect = new Rect(360, i * 36 + 14, 80, 24);
            // The send setting is a single value, so all three destinations light together when it
            // is 1, and all draw with dashed paths when it is not.
            var current = _send == 1;
            context.DrawRectangle(Brush("Nd.Brush.Display"), new Pen(current ? lit : line), rect, 3, 3);
            CenterText(context, destinations[i], rect, 10, current ? lit : Brush("Nd.Brush.DisplayTitle"));
            context.DrawLine(new Pen(current ? lit : line, current ? 1.5 : 1, current ? null : DashStyle.Dash),
                new Point(keyStep.Right, keyStep.Center.Y), new Point(rect.X, rect.Center.Y));
        }
        DrawText(context, (_send == 1 ? "Clock out" : "No clock out") + (_transportSend == 1 ? " + Start/Stop" : ""), new Point(360, 124), 9, Brush("Nd.Brush.DeviceText"));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetPosition(this);
        for (var i = 0; i < Sources.Length; i++)
            if (SourceRect(i).Contains(point))
            {
                // Clicking the current source asks for Auto (4). Otherwise the clicked index is
                // reported, also when Auto or no value is current. Auto has no clickable box of
                // its own, and the gaps between source boxes hit nothing.
                ReceiveClicked?.Invoke(_receive == i ? 4 : i);
                e.Handled = true;
                return;
            }
    }
}
