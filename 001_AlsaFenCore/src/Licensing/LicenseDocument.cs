using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlsaFen.Core.Licensing;

/// <summary>
/// The signed form a license travels in: the payload and its detached signature.
/// </summary>
public sealed class LicenseEnvelope
{
    [JsonPropertyName("payload")] public string Payload { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";
}

/// <summary>
/// The DECODED payload of an envelope. Additive server changes must decode safely on
/// older software, hence the lenient members: entitlements map to booleans by name,
/// type and plan strings are kept verbatim.
/// </summary>
public sealed class LicenseDocument
{
    /// <summary>
    /// Nothing here rejects an unknown version; the payload is decoded as it is.
    /// </summary>
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("license_id")] public string LicenseId { get; set; } = "";
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
    [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("license_type")] public string LicenseType { get; set; } = "";
    [JsonPropertyName("plan")] public string Plan { get; set; } = "";
    /// <summary>
    /// JsonElement values keep non-boolean entitlements such as numbers or objects readable;
    /// HasEntitlement treats them as false.
    /// </summary>
    [JsonPropertyName("entitlements")] public Dictionary<string, JsonElement>? Entitlements { get; set; }
    /// <summary>
    /// The times are Unix seconds in UTC; 0 converts to 1970-01-01 in the properties below.
    /// </summary>
    [JsonPropertyName("issued_at")] public long IssuedAt { get; set; }
    [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
    [JsonPropertyName("offline_valid_until")] public long OfflineValidUntil { get; set; }
    [JsonPropertyName("key_id")] public string KeyId { get; set; } = "";

    /// <summary>
    /// FromUnixTimeSeconds throws ArgumentOutOfRangeException for values outside the years
    /// 0001–9999.
    /// </summary>
    public DateTimeOffset IssuedAtUtc => DateTimeOffset.FromUnixTimeSeconds(IssuedAt);
    public DateTimeOffset ExpiresAtUtc => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt);
    public DateTimeOffset OfflineValidUntilUtc => DateTimeOffset.FromUnixTimeSeconds(OfflineValidUntil);

    /// <summary>True for every license type other than FREE or an empty type.</summary>
    public bool IsPaid => LicenseType is not ("FREE" or "");

    /// <summary>Boolean entitlement lookup; unknown entitlements read as false.</summary>
    public bool HasEntitlement(string name)
        => Entitlements != null && Entitlements.TryGetValue(name, out var value)
           && value.ValueKind == JsonValueKind.True;
}

/// <summary>
/// What this application remembers about its own license: the RAW signed envelope to
/// re-verify every start (offline grace), plus the session used to refresh it.
/// </summary>
public sealed class LicenseRecord
{
    /// <summary>Account e-mail the session belongs to ("Signed in as …").</summary>
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
    /// <summary>
    /// License server this device activated against (normalized, no trailing slash).
    /// Empty for records saved before this field existed — the caller falls back to
    /// its configured server.
    /// </summary>
    [JsonPropertyName("server")] public string Server { get; set; } = "";
    /// <summary>
    /// Only the refresh token is persisted; a new access token is obtained on demand.
    /// </summary>
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
    /// <summary>
    /// Null until an activation succeeds. This is the envelope exactly as signed, so it can be
    /// re-verified offline.
    /// </summary>
    [JsonPropertyName("license")] public LicenseEnvelope? License { get; set; }
    [JsonPropertyName("activated_at")] public long ActivatedAt { get; set; }
    /// <summary>App Gate cookie value for pre-launch test servers; empty when the server is open.</summary>
    [JsonPropertyName("site_gate")] public string SiteGate { get; set; } = "";
    /// <summary>"online" (verified during sign-in) or "restored" (an older save recovered it).</summary>
    [JsonPropertyName("source")] public string Source { get; set; } = "online";
    /// <summary>Human name of the computer at activation.</summary>
    [JsonPropertyName("device_name")] public string DeviceName { get; set; } = "";

    /// <summary>
    /// True once the retired store has been checked for this account's e-mail on this
    /// device. A client-side flag, not an access-control boundary. Records without
    /// this field read as false.
    /// </summary>
    [JsonPropertyName("retired_store_checked")] public bool RetiredStoreChecked { get; set; }
}
