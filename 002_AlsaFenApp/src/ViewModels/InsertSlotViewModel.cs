using System.Globalization;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;

namespace AlsaFen.App.ViewModels;

/// <summary>One place in a track's insert column. Filled slots carry the device; empty slots invite an effect.</summary>
public sealed partial class InsertSlotViewModel : ObservableObject
{
    /// <summary>A track shows a column of numbered slots whether or not they're used — eight at minimum.</summary>
    public const int MinSlots = 8;

    readonly TrackViewModel _track;
    ulong? _deviceId;
    string _type = "";
    string _name = "";
    bool _bypass;
    bool _isMissing;

    public InsertSlotViewModel(TrackViewModel track, int index)
    {
        _track = track;
        Index = index;
    }

    /// <summary>The track whose chain this belongs to.</summary>
    public TrackViewModel Track => _track;

    public int Index { get; }
    public string Number => (Index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Setting the device id raises IsEmpty, IsFilled and IsActive as well, because all three are
    /// derived from the id. A bound slot button would go stale without these raises.
    /// </summary>
    public ulong? DeviceId { get => _deviceId; private set { if (Set(ref _deviceId, value)) { Raise(nameof(IsEmpty)); Raise(nameof(IsFilled)); Raise(nameof(IsActive)); } } }
    public bool IsEmpty => _deviceId == null;
    public bool IsFilled => !IsEmpty;

    public string Type { get => _type; private set => Set(ref _type, value); }
    public string Name { get => _name; private set => Set(ref _name, value); }
    public bool Bypass { get => _bypass; private set { if (Set(ref _bypass, value)) Raise(nameof(IsActive)); } }

    /// <summary>Lit when the effect is running — not empty, not bypassed.</summary>
    public bool IsActive => IsFilled && !Bypass;

    /// <summary>The slot still holds its device, but the plugin couldn't be found.</summary>
    public bool IsMissing { get => _isMissing; private set => Set(ref _isMissing, value); }

    internal void Update(DeviceModel? device, bool missing)
    {
        DeviceId = device?.Id;
        Type = device?.Type ?? "";
        Name = device?.Name ?? "";
        Bypass = device?.Bypass ?? false;
        // A slot with no device is never shown as missing, even if the caller passes missing as
        // true.
        IsMissing = device != null && missing;
    }

    MainViewModel Owner => _track.Owner;

    /// <summary>Put a browsed effect here, replacing whatever the slot held.</summary>
    public void Insert(BrowserItem item)
    {
        // Instruments go on tracks, effects go in the chain.
        if (item.IsInstrument)
        {
            Owner.InfoText = "Inserts take audio effects. Instruments go on MIDI tracks from the browser.";
            return;
        }

        // Every command inside the gesture, including the remove, the browser insert and the
        // transfer, is grouped under one undoable name.
        using (Owner.BeginGesture(IsFilled ? "Replace Insert" : "Add Insert"))
        {
            if (_deviceId is ulong previous)
            {
                // If the old device is still there after removing it, leave the slot alone.
                Remove();
                // If the remove command leaves the device in place, the insert stops here, inside
                // the same gesture, and nothing new is added.
                if (Owner.Session.DevicesOf(_track.Id).Any(d => d.Id == previous)) return;
            }

            // The browser inserts at a chain position, and a rack counts as one position.
            // So count the positions before this slot and insert there.
            int position = DeviceSlots.Positions(Owner.Session.DevicesOf(_track.Id)).Count(p => p.End < Index);
            // This snapshot of existing ids is how the new device is found after Activate. The
            // browser doesn't return what it inserted, so whichever id wasn't here before is taken
            // as the added device.
            var before = Owner.Session.DevicesOf(_track.Id).Select(d => d.Id).ToHashSet();

            // Activate places the device at a chain position, which may not equal this slot's
            // index. For example, with a rack at slot 0, slot 3 would be position 3 only if slots
            // 1 and 2 are filled.
            Owner.Browser.Activate(item, _track.Id, position);

            // Move the newly inserted device into this slot.
            if (Owner.Session.DevicesOf(_track.Id).FirstOrDefault(d => !before.Contains(d.Id)) is { } added)
                Owner.Execute("insert.transfer", new System.Text.Json.Nodes.JsonObject
                {
                    ["trackId"] = _track.Id, ["deviceId"] = added.Id, ["toTrackId"] = _track.Id, ["slot"] = Index,
                });
        }
    }

    /// <summary>The LED on the slot button — a one-click way to compare with and without the effect.</summary>
    public void ToggleBypass()
    {
        if (_deviceId is not ulong id) return;
        Owner.Execute("device.setBypass", new System.Text.Json.Nodes.JsonObject { ["trackId"] = _track.Id, ["deviceId"] = id, ["bypass"] = !Bypass });
    }

    public void Remove()
    {
        if (_deviceId is not ulong id) return;
        // A rack fills its whole slot, so its delete command is the one that fits; anything else is just a device.
        if (Owner.Session.RacksOf(_track.Id).Any(r => r.Id == id))
            Owner.Execute("rack.delete", new System.Text.Json.Nodes.JsonObject { ["trackId"] = _track.Id, ["rackId"] = id });
        else
            Owner.Execute("device.remove", new System.Text.Json.Nodes.JsonObject { ["trackId"] = _track.Id, ["deviceId"] = id });
    }

    /// <summary>Tidying a chain — moving an effect up or down.</summary>
    public void MoveTo(int slot)
    {
        if (_deviceId is not ulong id) return;
        // A target past either end is clamped to the first or last slot of the track. A target
        // equal to this slot sends no command.
        int to = Math.Clamp(slot, 0, _track.Inserts.Count - 1);
        if (to != Index)
            Owner.Execute("insert.transfer", new System.Text.Json.Nodes.JsonObject { ["trackId"] = _track.Id, ["deviceId"] = id, ["toTrackId"] = _track.Id, ["slot"] = to });
    }

    /// <summary>Drag a slot button onto another track's slot — moves the device there, or copies it.</summary>
    public bool TransferTo(InsertSlotViewModel destination, bool copy = false)
    {
        // A slot can only transfer to a slot under the same main view model.
        if (_deviceId is not ulong id || Owner != destination.Owner) return false;
        // A null result from Execute is reported as a failed transfer, so a drop handler can
        // react.
        return Owner.Execute("insert.transfer", new System.Text.Json.Nodes.JsonObject
        {
            ["trackId"] = _track.Id, ["deviceId"] = id, ["toTrackId"] = destination.Track.Id, ["slot"] = destination.Index, ["copy"] = copy,
        }) != null;
    }

    public bool CanMoveUp => IsFilled && Index > 0;
    public bool CanMoveDown => IsFilled && Index < _track.Inserts.Count - 1;
}
