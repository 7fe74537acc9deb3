namespace AlsaFen.Core.Plugins;

/// <summary>One installed plug-in as the host's scan reports it, plus the
/// developer's <c>features</c> tags as the host lists them.</summary>
public sealed record PluginInfo(
    string Format,
    string Id,
    string Name,
    string Vendor,
    string Version,
    string Path,
    bool Instrument,
    string TypeId,
    IReadOnlyList<string> Features)
{
    /// <summary>An effect (audio in, audio out): every plug-in that is not an instrument.</summary>
    public bool IsEffect => !Instrument;
}

/// <summary>The result of the host's scan: the plug-ins found, plus an error
/// when the host is unavailable.</summary>
public sealed record PluginScanResult(IReadOnlyList<PluginInfo> Plugins, string? Error)
{
    /// <summary>True when the host produced a scan (even an empty one).</summary>
    public bool Ok => Error is null;
}
