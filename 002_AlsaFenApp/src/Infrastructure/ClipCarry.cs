/*
 * Carries a drag inside one window by hit-testing under the pointer itself and raising the
 * DragEnter, DragOver, DragLeave and Drop routed events directly on the nearest AllowDrop control.
 * A label ghost follows the pointer in the overlay layer. The static `Active` keeps at most one
 * carry alive. `Start` attaches tunnel handlers on the TopLevel, and `End` detaches them, removes
 * the ghost, then either drops on the current target or sends it DragLeave. Tab runs the supplied
 * view-switch callback and re-targets; Escape cancels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace AlsaFen.App.Infrastructure;

// Carries a clip between the two editing surfaces: drag inside one TopLevel until the pointer
// leaves it, then continue as an ordinary OLE drag.
internal sealed class ClipCarry
{
    private readonly TopLevel _top;
    private readonly IDataTransfer _data;
    private readonly PointerPressedEventArgs _press;
    private PointerEventArgs _last;
    private readonly System.Action _switchView;
    private readonly Border _ghost;
    private readonly OverlayLayer? _layer;

    private Interactive? _over;
    private DragDropEffects _effects;

    public static ClipCarry? Active { get; private set; }

    private ClipCarry(TopLevel top, PointerPressedEventArgs press, PointerEventArgs trigger,
        IDataTransfer data, string label, System.Action switchView)
    {
        _top = top;
        _data = data;
        _press = press;
        _last = trigger;
        _switchView = switchView;

        _ghost = new()
        {
            [!Border.BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.ControlOn"),
            Child = new TextBlock { Text = label, FontSize = 10, Margin = new(6, 2), [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Nd.Brush.ControlOnText") },
            CornerRadius = new(4),
            Opacity = .85,
            IsHitTestVisible = false,
            MaxWidth = 220,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
        };
        _layer = OverlayLayer.GetOverlayLayer(top);
        _layer?.Children.Add(_ghost);

        // With `handledEventsToo` set to true and tunnel routing, the carry sees pointer and key
        // events before child controls do, even ones they mark handled.
        top.AddHandler(InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel, true);
        top.AddHandler(InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel, true);
        top.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel, true);
    }

    public static ClipCarry? Start(Visual source, PointerPressedEventArgs press, PointerEventArgs trigger,
        IDataTransfer data, string label, System.Action switchView)
    {
        var top = TopLevel.GetTopLevel(source);
        // A source with no TopLevel yields null and no carry is started.
        if (top is null) return null;
        // Any earlier carry is cancelled first, so its target receives DragLeave.
        Active?.End(drop: false);
        Active = new(top, press, trigger, data, label, switchView);
        // Moving immediately places the ghost and raises the first DragEnter without waiting for a
        // pointer move.
        Active.Move(trigger.GetPosition(top), trigger.KeyModifiers);
        return Active;
    }

    // _last tracks the real pointer, so switching mid-carry keeps the target under the pointer.
    public void SwitchView()
    {
        _switchView();
        // Re-target only after the swap has arranged; Post with Background lets layout land.
        Dispatcher.UIThread.Post(() =>
        {
            // The carry may have ended before this posted callback runs, so it re-targets only if
            // it is still the active one.
            if (Active == this)
                Move(_last.GetPosition(_top), _last.KeyModifiers);
        }, DispatcherPriority.Background);
    }

    private void OnMoved(object? sender, PointerEventArgs e)
    {
        _last = e;
        var p = e.GetPosition(_top);
        // Leaving the window bounds cancels the in-window carry and hands the same data to the
        // platform drag, using the original press event. That task is not awaited.
        if (p.X < 0 || p.Y < 0 || p.X > _top.Bounds.Width || p.Y > _top.Bounds.Height)
        {
            End(drop: false);
            _ = DragDrop.DoDragDropAsync(_press, _data, DragDropEffects.Copy | DragDropEffects.Move);
            return;
        }
        Move(p, e.KeyModifiers);
    }

    private void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A final `Move` updates the target and the accepted effect for the release position
        // before deciding whether to drop.
        Move(e.GetPosition(_top), e.KeyModifiers);
        End(drop: true, e.KeyModifiers);
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab)
        {
            SwitchView();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            End(drop: false);
            e.Handled = true;
        }
    }

    private Interactive? Target(Point p)
    {
        // Walks from the hit-tested visual up through its visual parents and returns the first
        // `Interactive` that allows drop, or null if there is none.
        for (var v = _top.InputHitTest(p) as Visual; v is not null; v = v.GetVisualParent())
            if (v is Interactive { } i && DragDrop.GetAllowDrop(i)) return i;
        return null;
    }

    private DragEventArgs Raise(RoutedEvent<DragEventArgs> routed, Interactive target, Point p,
        KeyModifiers modifiers)
    {
        // The point is translated into the target's coordinates, falling back to window
        // coordinates when translation yields null.
        var routedEvent = new DragEventArgs(routed, _data, target,
            target is Visual v ? _top.TranslatePoint(p, v) ?? p : p, modifiers);
        // Every event starts by offering Copy and Move. Handlers may narrow `DragEffects`, and
        // `Move` stores whatever remains after the DragOver.
        routedEvent.DragEffects = DragDropEffects.Copy | DragDropEffects.Move;
        target.RaiseEvent(routedEvent);
        return routedEvent;
    }

    private void Move(Point p, KeyModifiers modifiers)
    {
        // The ghost is aligned top-left in the overlay, so its margin places it 12,10 pixels right
        // of and below the pointer.
        _ghost.Margin = new(p.X + 12, p.Y + 10, 0, 0);
        var target = Target(p);
        if (target != _over)
        {
            // DragLeave is raised on the old target before DragEnter on the new one.
            if (_over is not null) Raise(DragDrop.DragLeaveEvent, _over, p, modifiers);
            _over = target;
            if (target is not null) Raise(DragDrop.DragEnterEvent, target, p, modifiers);
        }
        _effects = target is null
            ? DragDropEffects.None
            : Raise(DragDrop.DragOverEvent, target, p, modifiers).DragEffects;
        // The ghost dims to 0.45 when the current target would refuse the data.
        _ghost.Opacity = _effects == DragDropEffects.None ? .45 : .9;
    }

    private void End(bool drop, KeyModifiers modifiers = KeyModifiers.None)
    {
        if (Active != this) return; // idempotent: release, escape and leaving the window can each reach here
        Active = null;
        _top.RemoveHandler(InputElement.PointerMovedEvent, OnMoved);
        _top.RemoveHandler(InputElement.PointerReleasedEvent, OnReleased);
        _top.RemoveHandler(InputElement.KeyDownEvent, OnKey);
        _layer?.Children.Remove(_ghost);
        // With no target under the pointer there is nothing to notify.
        if (_over is not { } target) return;
        // This position comes from the last pointer-move event, not from the release event.
        var p = _last.GetPosition(_top);
        // A drop is raised only if the last DragOver accepted something. Otherwise the target
        // receives DragLeave.
        if (drop && _effects != DragDropEffects.None) Raise(DragDrop.DropEvent, target, p, modifiers);
        else Raise(DragDrop.DragLeaveEvent, target, p, modifiers);
    }
}
