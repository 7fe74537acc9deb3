/*
 * Declares the JSON shape of a license file. System.Text.Json maps each property to the snake_case
 * name in its attribute, and every string starts as empty, so a missing key reads as "" rather
 * than null.
 */
using System.Text.Json.Serialization;

namespace AlsaFen.Core.Licensing;

/// <summary>
/// The <c>license.gaslic</c> envelope: a signed license document wrapped with the
/// identity of the signing key (format <c>jalmevel-license/1</c>).
/// </summary>
public sealed class LicenseFile
{
    public const string Format = "jalmevel-license/1";
    public const string Extension = ".gaslic";
    public const int MaxBytes = 65536;

    /// <summary>
    /// Named FormatName because C# forbids a property sharing the name of the constant Format; the
    /// JSON key is still "format".
    /// </summary>
    [JsonPropertyName("format")] public string FormatName { get; set; } = "";
    [JsonPropertyName("issuer")] public string Issuer { get; set; } = "";
    [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
    [JsonPropertyName("product")] public string Product { get; set; } = "";
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("device_name")] public string DeviceName { get; set; } = "";
    [JsonPropertyName("plan")] public string Plan { get; set; } = "";
    [JsonPropertyName("license_type")] public string LicenseType { get; set; } = "";
    /// <summary>
    /// Dates here are kept as strings, unlike the Unix-second longs in LicenseDocument.
    /// </summary>
    [JsonPropertyName("issued_at")] public string IssuedAt { get; set; } = "";
    [JsonPropertyName("valid_until")] public string ValidUntil { get; set; } = "";
    [JsonPropertyName("key_id")] public string KeyId { get; set; } = "";
    [JsonPropertyName("public_key")] public string PublicKey { get; set; } = "";
    /// <summary>
    /// Payload and Signature form the same pair as LicenseEnvelope's two fields.
    /// </summary>
    [JsonPropertyName("payload")] public string Payload { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";
}
