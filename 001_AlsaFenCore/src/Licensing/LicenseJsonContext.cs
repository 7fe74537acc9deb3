using System.Text.Json.Serialization;

namespace AlsaFen.Core.Licensing;

/// <summary>Source-generated JSON metadata for the licence payload, the stored record and the licence file.</summary>
[JsonSerializable(typeof(LicenseDocument))]
[JsonSerializable(typeof(LicenseRecord))]
[JsonSerializable(typeof(LicenseFile))]
internal sealed partial class LicenseJsonContext : JsonSerializerContext;
