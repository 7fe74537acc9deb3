using System.Text.Json.Serialization;

namespace AlsaFen.Core.External;

/// <summary>Source-generated JSON for the paired-devices file of <see cref="RemoteDeviceStore"/>.</summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(RemoteDeviceStore.RemoteDevicesFile))]
internal sealed partial class RemoteDevicesJsonContext : JsonSerializerContext;
