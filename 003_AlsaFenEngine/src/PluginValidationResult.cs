namespace AlsaFen.Engine;

/// <summary>
/// Pure managed validation summary for a CLAP descriptor+factory before it is
/// allowed to cross the native ABI boundary.
/// </summary>
public sealed record PluginValidationResult(
    string TypeId,
    bool Ok,
    string Stage,
    string Error,
    DateTimeOffset CheckedAt,
    bool Cached = false,
    string Scope = "load");
