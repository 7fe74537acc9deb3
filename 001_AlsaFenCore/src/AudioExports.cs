using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlsaFen.Core;

/// <summary>Container format of an exported audio file.</summary>
public enum AudioExportFormat { Wav, Aiff, Flac }

/// <summary>Sample encoding of an exported audio file.</summary>
public enum AudioExportEncoding { Pcm16, Pcm24, Pcm32, Float32 }

/// <summary>Export gain policy.</summary>
public enum AudioNormalization { None, Peak, Loudness }

/// <summary>Source-generated JSON metadata for render requests.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AudioRenderRequest))]
internal sealed partial class AudioRenderJsonContext : JsonSerializerContext
{
}
