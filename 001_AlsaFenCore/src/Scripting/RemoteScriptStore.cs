/*
 * Keeps incoming scripts as one JSON file per entry in a directory, keyed by a 32-character hex
 * ID. A new entry starts unapproved; approval and later use both require the caller to present the
 * SHA-256 of the source they reviewed. Every read re-checks the stored hash against the source,
 * and editing the file makes the entry unreadable until it is staged again. Saves and removals
 * raise Changed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlsaFen.Core.Scripting;

public sealed record RemoteScriptEntry(string Id, string Name, string Source, string Sha256, bool Approved);

public sealed class RemoteScriptStore(string directory)
{
    public const int MaxSourceBytes = 16_384, MaxEntries = 32;
    public event EventHandler? Changed;
    /// <summary>
    /// Takes the first 32 files in directory order, then sorts them by name; one damaged file makes
    /// the whole listing throw, because Read throws.
    /// </summary>
    public IReadOnlyList<RemoteScriptEntry> List() =>
        Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*.json").Take(32).Select(p => Read(Path.GetFileNameWithoutExtension(p)!)).OrderBy(s => s.Name, StringComparer.Ordinal).ToArray()
            : [];
    public RemoteScriptEntry Write(string name, string source)
    {
        if (name.Length is < 1 or > 64 || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ' ' and not '-' and not '_' and not '.'))
            throw new ArgumentException("Use a label of 1..64 ASCII letters, digits, spaces, dots, underscores or dashes.");
        if (string.IsNullOrWhiteSpace(source) || Encoding.UTF8.GetByteCount(source) > MaxSourceBytes)
            throw new ArgumentException("Script source must contain 1..16 KiB of UTF-8 text.");
        // The limit counts existing files, so the 33rd Write is refused until one is removed.
        if (List().Count >= MaxEntries) throw new ArgumentException("Incoming scripts are full (32). Remove an entry in Scripts → Incoming.");
        var entry = new RemoteScriptEntry(Guid.NewGuid().ToString("N"), name, source, Hash(source), false);
        Save(entry); return entry;
    }
    public RemoteScriptEntry Read(string id)
    {
        // Files over 128 KiB are refused before parsing, on top of the 16 KiB source limit.
        var path = PathOf(id); if (!File.Exists(path) || new FileInfo(path).Length > 131_072) throw new ArgumentException("Incoming script not found or too large.");
        RemoteScriptEntry entry;
        try { entry = JsonSerializer.Deserialize<RemoteScriptEntry>(File.ReadAllText(path)) ?? throw new ArgumentException("Invalid incoming script."); }
        catch (JsonException e) { throw new ArgumentException("Invalid incoming script. Remove the damaged inbox file or stage the source again.", e); }
        // The stored Id must equal the file name, so a copied or renamed file is rejected.
        if (entry.Id != id || entry.Source is null || entry.Name is null || Encoding.UTF8.GetByteCount(entry.Source) > MaxSourceBytes || Hash(entry.Source) != entry.Sha256)
            throw new ArgumentException("Incoming script has changed; stage it again for review.");
        return entry;
    }
    public RemoteScriptEntry RequireApproved(string id, string hash)
    { var entry = Read(id); if (!entry.Approved || entry.Sha256 != hash) throw new ArgumentException("Review this exact script in Scripts → Incoming and approve it first."); return entry; }
    /// <summary>
    /// Approval records the flag only; RequireApproved still compares the hash on every use.
    /// </summary>
    public void Approve(string id, string hash) { var e = Read(id); if (e.Sha256 != hash) throw new ArgumentException("Displayed source changed. Review the new entry first."); Save(e with { Approved = true }); }
    public void Revoke(string id) => Save(Read(id) with { Approved = false });
    public void Remove(string id) { File.Delete(PathOf(id)); Changed?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// Only the 32 hex digits of a Guid "N" string pass, so an ID cannot add separators or dots to
    /// the path.
    /// </summary>
    private string PathOf(string id) => id.Length != 32 || id.Any(c => !char.IsAsciiHexDigit(c)) ? throw new ArgumentException("Invalid incoming script ID.") : Path.Combine(directory, id + ".json");
    private void Save(RemoteScriptEntry entry)
    {
        Directory.CreateDirectory(directory); var path = PathOf(entry.Id); var temp = path + ".tmp";
        // The temporary file replaces the entry in one move, and the finally block deletes the
        // temporary file if writing or moving fails.
        try { File.WriteAllText(temp, JsonSerializer.Serialize(entry), new UTF8Encoding(false)); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        Changed?.Invoke(this, EventArgs.Empty);
    }
    private static string Hash(string source) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
}
