namespace AlsaFen.Core.Licensing;

/// <summary>
/// Why an activation or license check failed. Server values come from the response, client values
/// from local checks, and each maps to its own message.
/// </summary>
public enum LicenseError
{
    /// <summary>No error.</summary>
    None,

    /// <summary>No network reachable (connectivity, DNS, timeout, TLS).</summary>
    NoNetwork,

    /// <summary>Server responded but in a form we cannot interpret, or HTTP 5xx not otherwise mapped.</summary>
    ServerError,

    /// <summary>Client rejected the request before sending it (invalid email, empty code, missing field).</summary>
    InvalidInput,

    /// <summary>Server: unknown / revoked / expired code. UI: "enter license key".</summary>
    InvalidCode,

    /// <summary>Server: too many requests. UI: "try again shortly"; does not alter <see cref="LicenseState" />.</summary>
    RateLimited,

    /// <summary>Server: code already on all its seats and none reclaimable.</summary>
    DeviceLimit,

    /// <summary>Client: result envelope signature failed verification. UI: "could not be verified".</summary>
    InvalidSignature,

    /// <summary>Client: signature valid but payload names another device. UI: "was issued for another device".</summary>
    WrongDevice,

    /// <summary>Client: signature valid but the update window has passed. UI: "subscription ended".</summary>
    Expired,

    /// <summary>Client: no license record exists yet on this device. UI: "not activated yet".</summary>
    NotActivated,

    /// <summary>Client: this device was deactivated. UI: "this device is no longer activated".</summary>
    SiteLocked,

    /// <summary>Server: this deployment has no activate endpoint.</summary>
    ActivationClosed,

    /// <summary>Client: the user cancelled out of the sign-in.</summary>
    Cancelled,
}
