namespace AlsaFen.Engine;

/// <summary>Engine setup; plugin validation is disabled by default.</summary>
public sealed record EngineOptions(
    uint SampleRate = 48000,
    uint MaxBlockSize = 512,
    uint OutputChannels = 2,
    PluginPreflight? PluginValidation = null);
