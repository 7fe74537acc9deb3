/*
 * Code-behind for a rack view that turns user input on the chain list into calls on the chain view
 * models. Each handler finds its chain with ChainOf, which walks up from the event source to the
 * nearest RackChainViewModel data context. A right-click builds a fresh context menu, and clicks
 * on row buttons are sorted by style class. A drag on a number box holds one zone gesture open
 * until the drag completes, and drops on a chain either move an existing device or add a browser
 * item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public partial class DeviceRackView : UserControl
{
    public DeviceRackView()
    {
        InitializeComponent();

        ChainsList.ContextRequested += (_, e) =>
        {
            // Closes any menu still open, so that only one menu shows at a time.
            ChainsList.ContextMenu?.Close();
            var chain = ChainOf(e.Source);
            // When the click is not on a chain, the menu is cleared so the list has no stale menu
            // to reopen.
            if (chain is null) { ChainsList.ContextMenu = null; return; }
            var menu = new ContextMenu();
            var rename = new MenuItem { Header = "Rename Chain…" };
            rename.Click += async (_, _) =>
            {
                // The prompt needs an owning Window, so nothing happens if the view is not hosted
                // in one.
                if (TopLevel.GetTopLevel(this) is not Window owner) return;
                var value = await TextPrompt.ShowAsync(owner, "Rename Chain", "Name", chain.Name);
                // A null value means the prompt was cancelled, and the name is left as it is.
                if (value is not null) chain.Rename(value);
            };
            menu.Items.Add(rename);
            // The MIDI effect submenu and the zone reset are offered only when the chain can take
            // an instrument.
            if (chain.CanAddInstrument)
            {
                var add = new MenuItem { Header = "Add MIDI Effect" };
                foreach (var type in DeviceTypes.BuiltIn.Where(d => d.Category == DeviceCategory.MidiEffect))
                {
                    var item = new MenuItem { Header = type.Name };
                    item.Click += (_, _) => chain.AddDevice(new BrowserItem(type.Type, type.Name, "Built-in", false,
                        Kind: BrowserItemKind.Device));
                    add.Items.Add(item);
                }
                menu.Items.Add(add);
                var reset = new MenuItem { Header = "Reset MIDI Zone" };
                reset.Click += (_, _) => chain.ResetZone();
                menu.Items.Add(reset);
            }
            ChainsList.ContextMenu = menu;
            menu.Open(ChainsList);
            e.Handled = true;
        };
        ZonesButton.Click += (_, _) => (DataContext as DeviceRackViewModel)?.ToggleZones();
        AddChainButton.Click += (_, _) => (DataContext as DeviceRackViewModel)?.AddChain();
        // One handler on the list covers the buttons of every row, because it also listens to
        // bubbled clicks.
        ChainsList.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Button { DataContext: RackChainViewModel chain } button) return;
            if (button.Classes.Contains("chainSelect")) chain.Select();
            else if (button.Classes.Contains("chainMute")) chain.ToggleMute();
            else if (button.Classes.Contains("chainDelete")) chain.Delete();
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Shared by the drag-start and drag-completed handlers below. It holds the gesture handle
        // from BeginZoneGesture until the drag completes.
        IDisposable? zoneGesture = null;
        ChainsList.AddHandler(DragNumberBox.DragStartedEvent, (_, e) =>
        {
            // Disposes any earlier handle that was never closed before starting a new one.
            zoneGesture?.Dispose();
            zoneGesture = ChainOf(e.Source)?.BeginZoneGesture();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ChainsList.AddHandler(DragNumberBox.DragCompletedEvent, (_, _) =>
        {
            zoneGesture?.Dispose();
            zoneGesture = null;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Whole-chain drop target: accepts devices dragged out of any rack
        // or from the browser's Devices section.
        ChainsList.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (ChainOf(e.Source) is not { } chain) return;
            // Devices dragged from a rack are moved. Browser items the chain accepts are copied,
            // and anything else is refused.
            e.DragEffects = e.DataTransfer.Contains(DragFormats.Device)
                ? DragDropEffects.Move
                : e.DataTransfer.TryGetValue(DragFormats.BrowserItem) is { } item && chain.CanAccept(item)
                    ? DragDropEffects.Copy
                    : DragDropEffects.None;
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ChainsList.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (ChainOf(e.Source) is not { } chain) return;
            // The device format is checked first, so a device move wins over a browser item.
            if (e.DataTransfer.TryGetValue(DragFormats.Device) is { } device)
            {
                chain.DropDevice(device);
                e.Handled = true;
            }
            else if (e.DataTransfer.TryGetValue(DragFormats.BrowserItem) is { } item && chain.CanAccept(item))
            {
                chain.AddDevice(item);
                e.Handled = true;
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Tries the source first and then its visual ancestors. Returns null if the source is not a
    /// Visual or if no chain is found.
    /// </summary>
    private static RackChainViewModel? ChainOf(object? source)
        => source is Visual visual
            ? new[] { visual }.Concat(visual.GetVisualAncestors()).OfType<StyledElement>().Select(v => v.DataContext)
                .OfType<RackChainViewModel>().FirstOrDefault()
            : null;
}
