using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using AlsaFen.Core;

namespace AlsaFen.App.Infrastructure;

/// <summary>
/// MIDI Map Mode's overlay over a panel: every mappable control (<see cref="MidiMap"/>) is
/// outlined, with the controller message it is mapped to; the control being learnt is
/// highlighted. Hidden outside the mode; it never takes a click.
/// </summary>
public sealed class MidiMapOverlay
{
    private readonly Control _host;
    private readonly Canvas _canvas = new() { IsHitTestVisible = false, IsVisible = false };

    public MidiMapOverlay(Control host)
    {
        _host = host;
        // An adorner lies over the host at its size, above everything in it.
        AdornerLayer.SetAdorner(host, _canvas);
    }

    /// <summary>Redraws the marks from the session's mappings and learn target.</summary>
    public void Update(DawSession session)
    {
        _canvas.Children.Clear();
        _canvas.IsVisible = session.MidiMapMode;
        if (!session.MidiMapMode) return;
        var accent = _host.TryFindResource("Nd.Brush.Accent", _host.ActualThemeVariant, out var a) && a is IBrush b ? b : Brushes.Orange;
        foreach (var control in _host.GetVisualDescendants().OfType<Control>())
        {
            if (MidiMap.GetControl(control) is not { Length: > 0 } || !control.IsEffectivelyVisible) continue;
            if (MidiMap.TargetOf(control) is not var (trackId, target)) continue;
            if (control.TranslatePoint(default, _host) is not { } at) continue;
            var mapping = session.FindMidiMapping(trackId, target);
            bool learning = session.MidiLearnTarget == (trackId, target);
            var mark = new Border
            {
                Width = control.Bounds.Width,
                Height = control.Bounds.Height,
                BorderBrush = accent,
                BorderThickness = new Thickness(learning ? 2 : 1),
                Background = new SolidColorBrush(Colors.Orange, learning ? 0.35 : mapping is null ? 0.08 : 0.2),
                Child = mapping is null ? null : new TextBlock
                {
                    Text = mapping.Source.Display,
                    FontSize = 9,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Canvas.SetLeft(mark, at.X);
            Canvas.SetTop(mark, at.Y);
            _canvas.Children.Add(mark);
        }
    }
}
