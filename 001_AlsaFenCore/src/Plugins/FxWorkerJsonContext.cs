using System.Text.Json.Serialization;
using AlsaFen.Engine;

namespace AlsaFen.Core.Plugins;

/// <summary>Source-generated JSON of the parameter list the FX worker reports at init.</summary>
[JsonSerializable(typeof(DeviceParamInfo[]))]
internal sealed partial class FxWorkerJsonContext : JsonSerializerContext;
