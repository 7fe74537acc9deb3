/*
 * Builds the view state of an expanded device rack: its chain list, the devices shown for the
 * selected chain, and a mixed list of device boxes and nested rack views. Update is the central
 * refresh; it reconciles Chains, VisibleDevices and VisibleItems against the rack model and
 * replaces a collection only when its contents differ. User actions go out as Owner.Execute
 * commands and then reselect a chain, which reruns Update with the last member list. ToggleZones
 * only sends a command; the zone flag changes solely in SetZonesVisible.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.App.ViewModels;

public sealed class DeviceRackViewModel : Infrastructure.ObservableObject
{
    DeviceBoxViewModel[] _members;
    ulong? _selectedChain;

    public DeviceRackViewModel(DeviceBoxViewModel controller)
    {
        Controller = controller;
        VisibleItems = new();
        VisibleDevices = new();
        Chains = new();
        _members = [];
    }

    public DeviceBoxViewModel Controller { get; }
    public ObservableCollection<object> VisibleItems { get; }
    public ObservableCollection<DeviceBoxViewModel> VisibleDevices { get; }
    public ObservableCollection<RackChainViewModel> Chains { get; }
    /// <summary>
    /// A null Rack makes the last test false, so ShowChains is false without a rack.
    /// </summary>
    public bool ShowChains => Controller.RackExpanded && !Controller.IsCollapsed && Controller.Rack?.IsParallel == true;
    public ulong? SelectedChainId => _selectedChain;
    public bool CanShowZones => ShowChains && Controller.Rack?.IsInstrument == true;
    bool _zonesExpanded;
    public bool ZonesExpanded => _zonesExpanded;

    /// <summary>Toggles whether zone strips are expanded.</summary>
    public void ToggleZones()
    {
        // The request carries the inverse of the stored flag, but the flag itself is not touched
        // here.
        Controller.Owner.Execute("view.rack.setZonesVisible", new JsonObject
        {
            ["trackId"] = Controller.TrackId,
            ["rackId"] = Controller.DeviceId,
            ["visible"] = !_zonesExpanded,
        });
    }

    internal void SetZonesVisible(bool visible)
    {
        _zonesExpanded = visible;
        Raise(nameof(ZonesExpanded));
        // Chain views are refreshed after the flag is stored so they read the new value.
        foreach (var chain in Chains) chain.Refresh();
    }

    internal void Update(IEnumerable<DeviceBoxViewModel> members)
    {
        _members = members.ToArray();
        var model = Controller.Rack.Chains;
        // A missing or removed selection falls back to the first chain, or null when the rack has
        // none; e.g. chains [5, 7] with selection 9 selects 5.
        if (!model.Any(c => c.Id == _selectedChain)) _selectedChain = model.FirstOrDefault()?.Id;
        // Existing chain view models are reused by id, so only chains with new ids get a fresh
        // RackChainViewModel.
        var chains = model.Select(c => Chains.FirstOrDefault(vm => vm.Id == c.Id) ?? new RackChainViewModel(this, c.Id)).ToArray();
        // Rebuilding only on a difference in order or membership avoids needless collection change
        // notifications.
        if (!Chains.SequenceEqual(chains)) { Chains.Clear(); foreach (var chain in chains) Chains.Add(chain); }
        foreach (var chain in Chains) chain.Refresh();
        Raise(nameof(ShowChains));
        Raise(nameof(CanShowZones));
        Raise(nameof(SelectedChainId));
        // ids is null when no chain is selected, and then no chain filter is applied below.
        var ids = model.FirstOrDefault(c => c.Id == _selectedChain)?.Devices;
        // The controller always comes first; other members appear only while expanded and not
        // collapsed, limited to the selected chain's devices and excluding any device whose id
        // equals the selected chain id.
        var devices = new[] { Controller }.Concat(Controller.RackExpanded && !Controller.IsCollapsed ? _members.Where(d => d != Controller && (ids is null || (ids.Contains(d.DeviceId) && d.DeviceId != _selectedChain))) : []).ToArray();
        if (!VisibleDevices.SequenceEqual(devices))
        {
            VisibleDevices.Clear();
            foreach (var device in devices) VisibleDevices.Add(device);
        }
        var items = new List<object>();
        var added = new HashSet<ulong>();
        // Only racks nested directly in this rack, found by ParentRackId.
        var racks = Controller.Owner.Session.RacksOf(Controller.TrackId).Where(r => r.ParentRackId == Controller.DeviceId).ToArray();
        foreach (var box in devices)
        {
            // A device inside a nested rack is replaced by that rack's view, and `added` keeps
            // each nested rack to one entry at its first device's position; e.g. [ctrl, a, b, c]
            // with b and c in rack R gives [ctrl, a, view(R)].
            var childRack = racks.FirstOrDefault(r => r.Devices.Contains(box.DeviceId));
            if (childRack is null) items.Add(box);
            else if (added.Add(childRack.Id)) items.Add(Controller.Owner.Device.ViewForRack(childRack.Id));
        }
        if (!VisibleItems.SequenceEqual(items))
        {
            VisibleItems.Clear();
            foreach (var item in items) VisibleItems.Add(item);
        }
    }

    /// <summary>
    /// Reuses the stored members, so a selection change needs no new member list.
    /// </summary>
    public void SelectChain(ulong id) { _selectedChain = id; Update(_members); }

    public void AddChain()
    {
        var response = Controller.Owner.Execute("rack.addChain", new JsonObject
        {
            ["trackId"] = Controller.TrackId,
            ["rackId"] = Controller.DeviceId,
        });
        // A null response or a missing chainId leaves the selection unchanged.
        var chain = response?["chainId"];
        if (chain is not null) SelectChain(chain.GetValue<ulong>());
    }

    /// <summary>
    /// Single throws when no device, or more than one, has this id.
    /// </summary>
    internal DeviceBoxViewModel Mixer(ulong id) => Controller.Owner.Device.Devices.Single(d => d.DeviceId == id);

    /// <summary>Drag drop for a device of the same track: moves it into the chain via `rack.assignChain`.</summary>
    public bool DropDevice(DeviceBoxViewModel device, ulong chainId)
    {
        // Devices from another track or owner are refused without sending a command.
        if (device.TrackId != Controller.TrackId || device.Owner != Controller.Owner) return false;
        // Any non-null response counts as a successful move.
        var moved = Controller.Owner.Execute("rack.assignChain", new JsonObject
        {
            ["trackId"] = Controller.TrackId,
            ["rackId"] = Controller.DeviceId,
            ["chainId"] = chainId,
            ["deviceId"] = device.DeviceId,
        }) is not null;
        if (moved) SelectChain(chainId);
        return moved;
    }

    /// <summary>Adds a device from the browser into the selected chain: instruments replace the chain instrument,
    /// audio effects are appended, MIDI effects go into the chain's MIDI effect chain. The chain is selected afterwards.</summary>
    public void AddDevice(BrowserItem item, ulong chainId)
    {
        if (item.IsInstrument)
        {
            var isolate = Controller.Owner.IsolateByDefault(item.TypeId);
            var args = new JsonObject
            {
                ["trackId"] = Controller.TrackId,
                ["rackId"] = Controller.DeviceId,
                ["chainId"] = chainId,
                ["type"] = item.TypeId,
                ["name"] = item.Name,
            };
            // The isolated key is sent only when true.
            if (isolate) args["isolated"] = true;
            var response = Controller.Owner.Execute("rack.setChainInstrument", args);
            var deviceId = response?["deviceId"];
            if (deviceId is not null)
                Controller.Owner.ShowAddedDeviceEditor(Controller.TrackId, deviceId.GetValue<ulong>());
            SelectChain(chainId);
            return;
        }
        // Only built-in types can be recognised as MIDI effects; other types fall through to the
        // audio effect path.
        if (AlsaFen.Core.Model.DeviceTypes.FindBuiltIn(item.TypeId)?.Category == Core.Model.DeviceCategory.MidiEffect)
        {
            Controller.Owner.Execute("rack.addChainMidiEffect", new JsonObject
            {
                ["trackId"] = Controller.TrackId,
                ["rackId"] = Controller.DeviceId,
                ["chainId"] = chainId,
                ["type"] = item.TypeId,
                ["name"] = item.Name,
            });
            SelectChain(chainId);
            return;
        }
        // The gesture groups the browser insertion and the chain assignment, and is disposed when
        // the method returns.
        using var group = Controller.Owner.BeginGesture("Add Effect to Rack Chain");
        // Snapshot of existing ids so the newly inserted device can be found by difference
        // afterwards.
        var old = Controller.Owner.Session.DevicesOf(Controller.TrackId).Select(d => d.Id).ToHashSet();
        // Index of the last track device that belongs to this rack, or -1 when none does.
        var insertIndex = Controller.Owner.Session.DevicesOf(Controller.TrackId).FindLastIndex(d => Controller.Rack.Devices.Contains(d.Id));
        Controller.Owner.Browser.Activate(item, Controller.TrackId, insertIndex, true);
        // If nothing new was inserted, no assignment is made but the chain is still selected.
        var device = Controller.Owner.Session.DevicesOf(Controller.TrackId).FirstOrDefault(d => !old.Contains(d.Id));
        if (device is not null) Controller.Owner.Execute("rack.assignChain", new JsonObject
        {
            ["trackId"] = Controller.TrackId,
            ["rackId"] = Controller.DeviceId,
            ["chainId"] = chainId,
            ["deviceId"] = device.Id,
        });
        SelectChain(chainId);
    }
}
