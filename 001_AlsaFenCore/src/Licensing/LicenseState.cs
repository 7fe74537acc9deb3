namespace AlsaFen.Core.Licensing;

/// <summary>
/// Where this install's license stands. Only Licensed grants use; every failure ends up as
/// Unlicensed, Expired or Invalid.
/// </summary>
public enum LicenseState
{
    /// <summary>No stored token or read fell back with no fresh local cache.</summary>
    Unlicensed,

    /// <summary>A verified result is cached, wall-clock-valid, and the seat check passed.</summary>
    Licensed,

    /// <summary>Token once valid but its update window ran out, or the result grace lapsed with no fresh read.</summary>
    Expired,

    /// <summary>Credentials rejected, or cached signature fails verification, or the payload names another device.</summary>
    Invalid,
}
