using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlsaFen.Core;

/// <summary>Container format of an exported audio file.</summary>
public enum AudioExportFormat { Wav, OggFlac }

/// <summary>Sample encoding of an exported audio file.</summary>
public enum AudioExportEncoding { Pcm16, Pcm24, Float32 }

/// <summary>Export gain policy.</summary>
public enum AudioNormalization { None, Ceiling, Peak, Lufs, TruePeak }

/// <summary>
/// Export range, format and finishing options. Defaults: Wav, PCM24, dither on, no normalize, SampleRate 48000, Realtime false, TailSeconds 1.0.
/// </summary>
public record AudioExportOptions(
	double Start,
	double End,
	uint SampleRate = 48000u,
	AudioExportFormat Format = AudioExportFormat.Wav,
	AudioExportEncoding Encoding = AudioExportEncoding.Pcm24,
	bool Realtime = false,
	double TailSeconds = 1.0,
	bool Dither = true,
	AudioNormalization Normalize = AudioNormalization.None,
	double Target = -14.0,
	double Ceiling = -1.0,
	bool Analyze = false)
{
	/// <summary>Bit depth derived from <see cref="Encoding"/>.</summary>
	public int Bits => Encoding switch
	{
		AudioExportEncoding.Pcm16 => 16,
		AudioExportEncoding.Pcm24 => 24,
		_ => 32,
	};

	/// <summary>True when the exported range needs a normalization or analysis pass.</summary>
	public bool NeedsFinishing => Normalize is AudioNormalization.Peak or AudioNormalization.Lufs or AudioNormalization.TruePeak || Analyze;
}

/// <summary>Versioned JSON render request.</summary>
public record AudioRenderRequest(
	int Protocol,
	string Token,
	string Manifest,
	string Output,
	AudioExportOptions Options,
	ulong? TrackId = null,
	ulong?[]? Outputs = null,
	bool PostFader = true);

/// <summary>Source-generated JSON metadata for render requests.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AudioRenderRequest))]
internal sealed partial class AudioRenderJsonContext : JsonSerializerContext
{
}
