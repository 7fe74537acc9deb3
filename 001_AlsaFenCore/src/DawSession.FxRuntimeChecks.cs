namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── FX runtime checks ──────────────

    /// <summary>
    /// Keeps a runtime check's result, replacing the earlier one of the same plug-in and kind,
    /// unless the project was replaced while it ran. Returns the result either way.
    /// </summary>
    private FxRuntimeCheckResult Store(FxRuntimeCheckResult result, long generation)
    {
        if (generation == ProjectGeneration && !IsDisposed)
        {
            _fxRuntimeResults.RemoveAll(r => r.TypeId == result.TypeId && r.Proxy == result.Proxy);
            _fxRuntimeResults.Add(result);
        }
        return result;
    }
}
