namespace AlsaFen.Core.RoomCorrection;

/// <summary>The names room correction settings take, normalized the way the state text reads and writes them.</summary>
public static class RoomCorrection
{
    /// <summary>"fir" stays "fir"; any other mode, or none, is "peq".</summary>
    public static string NormalizeMode(string? mode) =>
        string.Equals(mode?.Trim(), "fir", StringComparison.OrdinalIgnoreCase) ? "fir" : "peq";

    /// <summary>"house" and "custom" stay as they are; any other target, or none, is "flat".</summary>
    public static string NormalizeTarget(string? target) =>
        target?.Trim().ToLowerInvariant() is "house" or "custom" ? target.Trim().ToLowerInvariant() : "flat";
}
