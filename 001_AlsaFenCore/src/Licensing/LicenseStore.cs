using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Licensing;

/// <summary>
/// The local license file: the signed license. The refresh token and site gate are stored
/// separately in the platform secret store when one is available.
/// </summary>
public sealed class LicenseStore(string path, ISecretStore? secrets = null, ISecretStore? retired = null)
{
    /// <summary>Full path of the license file.</summary>
    public string FilePath { get; } = path;

    /// <summary>Where the tokens ended up: the secret store's name, or "File".</summary>
    public string TokenStorage { get; private set; } = secrets?.Name ?? "File";

    /// <summary>Why the secret store could not be used this run; null when it could.</summary>
    public string? TokenStorageProblem { get; private set; }

    /// <summary>The account name this file's secrets are stored under.</summary>
    private static string Account(string path) => "license-" + Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path)))).ToLowerInvariant()[..16];

    /// <summary>Reads the file; null when it is absent or unreadable.</summary>
    public LicenseRecord? Load()
    {
        // The file is only parsed when it exists; a missing, unreadable or malformed file all read
        // as "no licence" rather than as an error.
        LicenseRecord? record;
        try
        {
            if (!File.Exists(FilePath)) return null;
            using var stream = File.OpenRead(FilePath);
            record = JsonSerializer.Deserialize(stream, LicenseJsonContext.Default.LicenseRecord);
            if (record is null) return null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // With no secret store, whatever tokens the file holds are returned as they are.
        if (secrets is null)
        {
            // Without a usable secret store the tokens live in the file; tokens an older build
            // left in the retired store are brought over once.
            if (retired is not null && !record.RetiredStoreChecked)
                MoveFromRetired(record);
            return record;
        }

        // Migrate a token still living in the file (older build, or a first run that could not
        // reach the store): move it out so the file stops holding secrets.
        if (record.RefreshToken.Length > 0 || record.SiteGate.Length > 0)
        {
            // Save writes the tokens to the store and rewrites the file without them, so the next
            // Load finds empty tokens and reads the store instead.
            Save(record);
            return record;
        }
        try
        {
            // An empty or absent store entry leaves the record's tokens empty; a stored JSON value
            // that is not an object is ignored the same way.
            var json = secrets.Read(Account(FilePath));
            if (json is { Length: > 0 } && JsonNode.Parse(json) is JsonObject o)
            {
                record.RefreshToken = (string?)o["refresh_token"] ?? "";
                record.SiteGate = (string?)o["site_gate"] ?? "";
            }
            TokenStorage = secrets.Name;
            TokenStorageProblem = null;
        }
        catch (Exception ex) when (ex is SecretStoreException or JsonException or DllNotFoundException or EntryPointNotFoundException)
        {
            // The record is still returned with empty tokens, so a store failure never hides the
            // signed licence.
            TokenStorageProblem = ex.Message;
        }
        return record;
    }

    /// <summary>Writes the file atomically (a partial write must not erase a signed licence).</summary>
    public void Save(LicenseRecord record)
    {
        // Stays the full record when the store fails, so the tokens are written into the file
        // instead of being lost.
        var toWrite = record;
        if (secrets is not null)
        {
            try
            {
                // Empty tokens delete the store entry, so a stale token cannot come back on the
                // next Load.
                if (record.RefreshToken.Length > 0 || record.SiteGate.Length > 0)
                    secrets.Write(Account(FilePath), new JsonObject
                    {
                        ["refresh_token"] = record.RefreshToken,
                        ["site_gate"] = record.SiteGate,
                    }.ToJsonString());
                else
                    secrets.Delete(Account(FilePath));
                // The file keeps the signed licence but not the tokens: anyone who can read the
                // home directory would otherwise hold a refresh token.
                toWrite = WithoutSecrets(record);
                TokenStorage = secrets.Name;
                TokenStorageProblem = null;
            }
            catch (Exception ex) when (ex is SecretStoreException or DllNotFoundException or EntryPointNotFoundException)
            {
                TokenStorage = "File";
                TokenStorageProblem = ex.Message;
                // fall through: the tokens go into the file instead
            }
        }
        // The temporary file sits in the same directory so the final move is a rename on one
        // volume rather than a copy.
        var directory = Path.GetDirectoryName(FilePath)!;
        Directory.CreateDirectory(directory);
        // A fresh GUID name together with CreateNew means a leftover temporary file from another
        // run is never reused or written through.
        var temporary = Path.Combine(directory,
            $".{Path.GetFileName(FilePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
            };
            // Owner read and write only, set at creation, so the file is never readable by others
            // even for a moment.
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temporary, options))
                JsonSerializer.Serialize(stream, toWrite, LicenseJsonContext.Default.LicenseRecord);
            // The rename replaces the old file in one step: readers see either the old licence or
            // the new one, never a partial write.
            File.Move(temporary, FilePath, overwrite: true);
        }
        finally
        {
            // Only left behind when serialising or the move threw; after a successful move the
            // temporary name no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>Reads the tokens from the store this build no longer uses and saves them into the file.</summary>
    private void MoveFromRetired(LicenseRecord record)
    {
        // Only online licences with no tokens in the file are looked up; in every case the flag
        // below is set so the retired store is checked only once.
        if (record.Source == "online" && record.RefreshToken.Length == 0 && record.SiteGate.Length == 0)
        {
            try
            {
                var json = retired!.Read(Account(FilePath));
                if (json is { Length: > 0 } && JsonNode.Parse(json) is System.Text.Json.Nodes.JsonObject o)
                {
                    record.RefreshToken = (string?)o["refresh_token"] ?? "";
                    record.SiteGate = (string?)o["site_gate"] ?? "";
                }
            }
            catch (Exception ex) when (ex is SecretStoreException or JsonException or DllNotFoundException or EntryPointNotFoundException)
            {
                TokenStorageProblem = ex.Message;
            }
        }
        // Set even when the read failed, so a store that keeps refusing is not asked again on
        // every Load.
        record.RetiredStoreChecked = true;
        Save(record);
    }

    /// <summary>Forgets the license entirely (sign out).</summary>
    public void Delete()
    {
        // The file goes first so sign-out holds locally even when the secret store refuses the
        // delete.
        if (File.Exists(FilePath)) File.Delete(FilePath);
        try { secrets?.Delete(Account(FilePath)); }
        catch (Exception ex) when (ex is SecretStoreException or DllNotFoundException or EntryPointNotFoundException)
        { TokenStorageProblem = ex.Message; }
    }

    /// <summary>
    /// Round-trips through JSON to get a copy, so blanking the tokens leaves the caller's record
    /// unchanged.
    /// </summary>
    static LicenseRecord WithoutSecrets(LicenseRecord record)
    {
        var copy = JsonSerializer.Deserialize(
            JsonSerializer.Serialize(record, LicenseJsonContext.Default.LicenseRecord),
            LicenseJsonContext.Default.LicenseRecord)!;
        copy.RefreshToken = "";
        copy.SiteGate = "";
        return copy;
    }
}
