/*
 * Presents one chain of a device rack, found by its numeric Id. Every getter reads the chain
 * afresh from the controller's rack. Renames, deletes and zone edits are sent to the controller as
 * named rack commands with JSON payloads. Selection, device drops and device additions are passed
 * to the parent rack view model. Refresh raises change notifications so that bindings read the
 * current model again.
 */
using System.Text.Json.Nodes;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;

namespace AlsaFen.App.ViewModels;

public sealed class RackChainViewModel(DeviceRackViewModel rack, ulong id) : ObservableObject
{
    private readonly DeviceRackViewModel _rack = rack;
    public ulong Id { get; } = id;
    /// <summary>
    /// First throws if no chain in the rack has this Id.
    /// </summary>
    public string Name => _rack.Controller.Rack.Chains.First(c => c.Id == Id).Name;
    public bool CanAddInstrument => _rack.Controller.Rack?.IsInstrument ?? false;
    public bool IsSelected => _rack.SelectedChainId == Id;
    /// <summary>
    /// Re-evaluated on every access. A chain without a zone falls back to the same values that
    /// ResetZone sends.
    /// </summary>
    private MidiZoneModel Zone => _rack.Controller.Rack.Chains.First(c => c.Id == Id).MidiZone ?? new MidiZoneModel(0, 127, 1, 127,0,0,0,0);
    public bool ShowZoneEditor => CanAddInstrument && IsSelected && _rack.ZonesExpanded;
    public bool ShowZoneSummary => CanAddInstrument && !ShowZoneEditor;

    /// <summary>
    /// Callers dispose the returned handle to end the "Edit MIDI Zone" gesture.
    /// </summary>
    public IDisposable BeginZoneGesture() => _rack.Controller.Owner.BeginGesture("Edit MIDI Zone");
    public string ZoneSummary => $"Keys {Zone.KeyLow}–{Zone.KeyHigh} · Vel {Zone.VelocityLow}–{Zone.VelocityHigh}";
    public string FadeSummary => $"Fade K {Zone.KeyFadeLow}/{Zone.KeyFadeHigh} · V {Zone.VelocityFadeLow}/{Zone.VelocityFadeHigh}";
    /// <summary>
    /// Raising the low bound above the high bound pulls the high bound up with it, so low never
    /// exceeds high in what is sent. For example, KeyLow = 70 with KeyHigh = 60 sends 70–70.
    /// </summary>
    public int KeyLow { get => Zone.KeyLow; set => SetZone(Zone with { KeyLow = value, KeyHigh = Math.Max(value, Zone.KeyHigh) }); }
    /// <summary>
    /// This mirrors KeyLow. For example, KeyHigh = 40 with KeyLow = 50 sends 40–40.
    /// </summary>
    public int KeyHigh { get => Zone.KeyHigh; set => SetZone(Zone with { KeyHigh = value, KeyLow = Math.Min(value, Zone.KeyLow) }); }
    public int VelocityLow { get => Zone.VelocityLow; set => SetZone(Zone with { VelocityLow = value, VelocityHigh = Math.Max(value, Zone.VelocityHigh) }); }
    public int VelocityHigh { get => Zone.VelocityHigh; set => SetZone(Zone with { VelocityHigh = value, VelocityLow = Math.Min(value, Zone.VelocityLow) }); }
    /// <summary>
    /// Only the four bounds go in this command. Fades are sent separately through SetFades.
    /// </summary>
    private void SetZone(MidiZoneModel zone) => _rack.Controller.RackCommand("rack.setChainZone", new JsonObject { ["chainId"] = Id, ["keyLow"] = zone.KeyLow, ["keyHigh"] = zone.KeyHigh, ["velocityLow"] = zone.VelocityLow, ["velocityHigh"] = zone.VelocityHigh });
    /// <summary>
    /// Each fade is capped so that both fades on one axis fit inside the range. For example, keys
    /// 36–60 with KeyFadeHigh = 10 limit KeyFadeLow to 60 - 36 - 10 = 14. Negative values become 0.
    /// </summary>
    public int KeyFadeLow { get => Zone.KeyFadeLow; set => SetFades(Zone with { KeyFadeLow = Math.Clamp(value, 0, Zone.KeyHigh - Zone.KeyLow - Zone.KeyFadeHigh) }); }
    public int KeyFadeHigh { get => Zone.KeyFadeHigh; set => SetFades(Zone with { KeyFadeHigh = Math.Clamp(value, 0, Zone.KeyHigh - Zone.KeyLow - Zone.KeyFadeLow) }); }
    public int VelocityFadeLow { get => Zone.VelocityFadeLow; set => SetFades(Zone with { VelocityFadeLow = Math.Clamp(value, 0, Zone.VelocityHigh - Zone.VelocityLow - Zone.VelocityFadeHigh) }); }
    public int VelocityFadeHigh { get => Zone.VelocityFadeHigh; set => SetFades(Zone with { VelocityFadeHigh = Math.Clamp(value, 0, Zone.VelocityHigh - Zone.VelocityLow - Zone.VelocityFadeLow) }); }
    private void SetFades(MidiZoneModel zone)
        => _rack.Controller.RackCommand("rack.setChainZoneFades", new JsonObject { ["chainId"] = Id, ["keyFadeLow"] = zone.KeyFadeLow, ["keyFadeHigh"] = zone.KeyFadeHigh, ["velocityFadeLow"] = zone.VelocityFadeLow, ["velocityFadeHigh"] = zone.VelocityFadeHigh });
    /// <summary>
    /// Both commands run inside one "Reset MIDI Zone" gesture. The using declaration ends the
    /// gesture when the method returns.
    /// </summary>
    public void ResetZone() { 
        using var gesture = _rack.Controller.Owner.BeginGesture("Reset MIDI Zone");
        SetFades(new(0,127,1,127,0,0,0,0));
        SetZone(new(0, 127, 1, 127, 0, 0, 0, 0));
    }

    /// <summary>
    /// The mixer is looked up on each access, so a refresh picks up whatever parameter instance is
    /// current.
    /// </summary>
    public ParamViewModel Gain => _rack.Mixer(Id).Param("gain");
    public ParamViewModel Pan => _rack.Mixer(Id).Param("pan");
    public ParamViewModel Mute => _rack.Mixer(Id).Param("mute");

    public void Select() => _rack.SelectChain(Id);
    public void ToggleMute() => Mute.Toggle();
    public void Rename(string name) => _rack.Controller.RackCommand("rack.renameChain", new JsonObject { ["chainId"] = Id, ["name"] = name });
    public void Delete() => _rack.Controller.RackCommand("rack.deleteChain", new JsonObject { ["chainId"] = Id });
    public bool DropDevice(DeviceBoxViewModel device) => _rack.DropDevice(device, Id);
    /// <summary>
    /// An item counts as an instrument if it is flagged as one or if its built-in type is in the
    /// Instrument category. Such items are accepted only when the rack is an instrument rack. All
    /// other items are always accepted.
    /// </summary>
    public bool CanAccept(BrowserItem item) => !(item.IsInstrument || DeviceTypes.FindBuiltIn(item.TypeId) is { } d && d.Category == DeviceCategory.Instrument) || CanAddInstrument;
    public void AddDevice(BrowserItem item) => _rack.AddDevice(item, Id);

    /// <summary>
    /// Every displayed property is computed from the model, so each one must be raised here to
    /// update its bindings.
    /// </summary>
    internal void Refresh() { Raise(nameof(Name)); Raise(nameof(IsSelected)); Raise(nameof(Gain)); Raise(nameof(Pan)); Raise(nameof(Mute)); Raise(nameof(CanAddInstrument)); Raise(nameof(ShowZoneEditor)); Raise(nameof(ShowZoneSummary)); Raise(nameof(ZoneSummary)); Raise(nameof(KeyLow)); Raise(nameof(KeyHigh)); Raise(nameof(VelocityLow)); Raise(nameof(VelocityHigh)); Raise(nameof(KeyFadeLow)); Raise(nameof(KeyFadeHigh)); Raise(nameof(VelocityFadeLow)); Raise(nameof(VelocityFadeHigh)); Raise(nameof(FadeSummary)); }
}
