namespace AlsaFen.Engine;

/// <summary>
/// Results returned by native calls: zero is success and every failure is negative.
/// </summary>
public enum EngineResult
{
    Ok = 0,
    InvalidArgument = -1,
    OutOfMemory = -2,
    Device = -3,
    State = -4,
    Unsupported = -5,
    Internal = -6,
    /// <summary>The requested data is not ready yet (for example no curve captured so far).</summary>
    Stale = -7,
    /// <summary>The named device, port or object is gone.</summary>
    Missing = -8,
}
