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
}
