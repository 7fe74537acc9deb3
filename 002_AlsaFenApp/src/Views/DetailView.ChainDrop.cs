/*
 * Handles drag and drop onto the detail view's device chain for three kinds of data: browser
 * device items, devices dragged within the chain, and audio file paths. Drag-over handlers turn
 * the pointer position into an insertion gap and place DropMarker there, and drop handlers turn
 * the same gap into a load or move call on the view model. When the chain drop handler processes a
 * browser item, it stores the event in _handledBrowserDrop. The browser drop handler then skips
 * that same event once and clears the record.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public partial class DetailView : UserControl
{
    /// Gap index and screen-space marker x-position for a potential chain drop.
    private (int Index, double X) EffectDropPosition(Avalonia.Point point)
    {
        // index counts non-instrument devices passed so far, and x tracks the right edge of the
        // last container, used when the pointer lies beyond every midpoint.
        var index = 0;
        var x = 0.0;
        foreach (var child in Chain.GetRealizedContainers())
        {
            if (child.TranslatePoint(new Avalonia.Point(0, 0), ChainArea) is not { } p) continue;
            if (child.DataContext is DeviceRackViewModel rack)
            {
                // A rack's non-instrument devices advance the running index, so a collapsed rack
                // counts as that many gaps.
                var columnDevices = ViewModel!.Device.Devices.Where(d => rack.Controller.Rack.Devices.Contains(d.DeviceId) && !d.IsInstrument).ToArray();
                if (rack.Controller.RackExpanded)
                {
                    // In an expanded rack, each non-instrument box is tested on its own, and its
                    // gap index comes from EffectIndex rather than the running counter.
                    foreach (var box in child.GetVisualDescendants().OfType<DeviceBox>())
                    {
                        if (box.DataContext is not DeviceBoxViewModel effect || effect.IsInstrument) continue;
                        if (box.TranslatePoint(new Avalonia.Point(0, 0), ChainArea) is not { } mp) continue;
                        // A pointer left of a box's midpoint picks the gap before it, with the
                        // marker 3 px left of its edge. Example: a box at x=100 with width 80 and
                        // the pointer at 130 (less than 140) gives a marker at 97.
                        if (point.X < mp.X + box.Bounds.Width / 2) return (ViewModel!.Device.EffectIndex(effect), mp.X - 3);
                    }
                }
                else if (point.X < p.X + child.Bounds.Width / 2) return (index, p.X - 3);
                index += columnDevices.Length;
            }
            else if (child.DataContext is DeviceBoxViewModel { IsInstrument: false })
            {
                if (point.X < p.X + child.Bounds.Width / 2) return (index, p.X - 3);
                index++;
            }
            // Updated for instrument containers too, so an end drop puts the marker after the last
            // visible container.
            x = p.X + child.Bounds.Width;
        }
        // The pointer is past every midpoint, so the gap is the end of the chain.
        return (index, x);
    }

    private static bool IsDeviceDrag(DragEventArgs e) =>
        e.DataTransfer.Contains(DragFormats.BrowserItem) || e.DataTransfer.Contains(DragFormats.Device);

    /// <summary>
    /// Requires a loadable device and a current track. Instruments and built-in MIDI effects also
    /// need a MIDI track.
    /// </summary>
    private bool CanLoadBrowserDevice(BrowserItem item) =>
        item.IsDevice && !item.Missing && ViewModel?.Device.TrackId is not null &&
        (!item.IsInstrument || ViewModel.Device.IsMidiTrack) &&
        (DeviceTypes.FindBuiltIn(item.TypeId) is not { } builtIn || builtIn.Category != DeviceCategory.MidiEffect || ViewModel.Device.IsMidiTrack);

    private bool HasDedicatedEffectTarget(object? source, BrowserItem item)
    {
        // A drum synth dropped over a pad belongs to the pad, so the chain ignores it.
        if (item.TypeId == "drumsynth")
            for (Visual? visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
                if (visual?.DataContext is PadViewModel)
                    return true;
        if (item.IsInstrument) return false;
        for (Visual? visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
            if (visual?.DataContext is InsertSlotViewModel or RackChainViewModel) return true;
        return false;
    }

    private bool InsideChain(object? source)
    {
        for (Visual? visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
            if (ReferenceEquals(visual, ChainArea)) return true;
        return false;
    }

    private void OnBrowserDeviceDragOver(object? sender, DragEventArgs e)
    {
        var item = e.DataTransfer.TryGetValue(DragFormats.BrowserItem);
        // Returns without setting Handled, so pads, insert slots or rack chains can take the drop.
        if (item?.IsDevice != true || HasDedicatedEffectTarget(e.Source, item)) return;
        if (InsideChain(e.Source)) { OnChainDragOver(sender, e); return; }
        e.DragEffects = CanLoadBrowserDevice(item) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnBrowserDeviceDrop(object? sender, DragEventArgs e)
    {
        // The chain drop handler already processed this event, so it is skipped once here and the
        // record is cleared.
        if (ReferenceEquals(_handledBrowserDrop, e)) { _handledBrowserDrop = null; return; }
        var item = e.DataTransfer.TryGetValue(DragFormats.BrowserItem);
        if (item?.IsDevice != true || HasDedicatedEffectTarget(e.Source, item)) return;
        // Calling the chain handler directly sets _handledBrowserDrop, which is reset at once
        // because no second pass follows.
        if (InsideChain(e.Source)) { OnChainDrop(sender, e); _handledBrowserDrop = null; return; }
        if (CanLoadBrowserDevice(item)) ViewModel!.Browser.Activate(item, ViewModel.Device.TrackId);
        e.Handled = true;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        var viewModel = ViewModel;
        if (viewModel is null) return;
        var paths = DragFormats.AudioPaths(e.DataTransfer);
        // Only the first dropped path is loaded.
        if (paths is null or { Count: 0 }) return;
        var path = paths[0];
        if (path is null) return;
        viewModel.ShowDevices = true;
        viewModel.Device.LoadSample(path);
    }

    private void OnChainDragOver(object? sender, DragEventArgs e)
    {
        if (!IsDeviceDrag(e)) return;
        var browserItem = e.DataTransfer.TryGetValue(DragFormats.BrowserItem);
        if (browserItem is not null && !CanLoadBrowserDevice(browserItem))
        {
            DropMarker.IsVisible = false;
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        if (browserItem?.IsInstrument == true)
        {
            // The marker is hidden because instruments are not inserted at a gap. The drop passes
            // a null index for them.
            DropMarker.IsVisible = false;
            e.DragEffects = ViewModel?.Device.IsMidiTrack == true ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            return;
        }
        var (_, x) = EffectDropPosition(e.GetPosition(ChainArea));
        // Clamped because the first gap's x minus 3 can be negative.
        DropMarker.SetValue(Canvas.LeftProperty, Math.Max(0.0, x));
        DropMarker.Height = ChainArea.Bounds.Height;
        DropMarker.IsVisible = true;
        e.DragEffects = browserItem is not null ? DragDropEffects.Copy : DragDropEffects.Move;
        e.Handled = true;
    }

    private void OnChainDrop(object? sender, DragEventArgs e)
    {
        DropMarker.IsVisible = false;
        if (ViewModel is not { } viewModel || !IsDeviceDrag(e)) return;
        e.Handled = true;
        var (index, _) = EffectDropPosition(e.GetPosition(ChainArea));
        if (e.DataTransfer.TryGetValue(DragFormats.BrowserItem) is { } item)
        {
            _handledBrowserDrop = e;
            if (CanLoadBrowserDevice(item))
                viewModel.Browser.Activate(item, viewModel.Device.TrackId, item.IsInstrument ? null : index);
            return;
        }
        // Only devices from this track can be rearranged.
        if (e.DataTransfer.TryGetValue(DragFormats.Device) is not { } dragged || dragged.TrackId != viewModel.Device.TrackId) return;
        // Removing the dragged device shifts later gaps down by one. Example: with from=1 and gap
        // 3, the move target is 2. A rack controller is moved through its command with the raw gap
        // index instead.
        var from = viewModel.Device.EffectIndex(dragged);
        if (dragged.IsRackController) dragged.RackCommand("rack.move", new System.Text.Json.Nodes.JsonObject { ["index"] = index });
        else viewModel.Device.MoveEffect(dragged, index > from ? index - 1 : index);
    }
}
