using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Modular ──────────────

    /// <summary>Whether a parameter id is a Modular device's slot ("x"+n) that its patch no longer exposes.</summary>
    private static bool ModularSlotGone(DeviceModel? device, string param) =>
        device is not null && Modular.ModularCatalog.IsModular(device.Type)
        && Modular.ModularExposed.SlotOf(param) is { } slot
        && Modular.ModularPatch.FromState(device.State).Exposed.All(e => e.Slot != slot);
}
