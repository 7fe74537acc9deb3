/*
 * Persists the master channel's level, pan, devices, racks and automation. Racks is typed directly
 * as the model class DeviceRackModel, so its serialized shape follows that model. The nullable
 * lists stay null when absent instead of defaulting to empty.
 */
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

public sealed class MasterDto
{
    public double                  VolumeDb     { get; set; }
    public double                  Pan          { get; set; }
    public List<DeviceDto>?        Devices      { get; set; }
    public List<DeviceRackModel>?  Racks        { get; set; }
    public ulong                   NextDeviceId { get; set; }
    public List<AutomationDto>?    Automation   { get; set; }
    public ChannelDto?             Channel      { get; set; }
}
