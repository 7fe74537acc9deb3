/*
 * Keeps a list of paired client devices, each stored only with the SHA-256 hex hash of a random
 * bearer token, and optionally persists it as JSON. A client gets a short-lived code from
 * CreateCode, then Pair trades a matching code for a new device entry and returns the plain token
 * once. Authenticate later matches tokens by hash. One lock guards devices, codes and failure
 * counters. Changed is raised outside the lock after pairing, renaming or a successful revoke.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlsaFen.Core.External;

/// <summary>
/// Secure storage and revocation for trusted mobile/browser clients.
/// </summary>
public sealed class RemoteDeviceStore
{
    public const int MaxDevices=16;public const int MaxNameLength=40;public static readonly TimeSpan CodeLifetime=TimeSpan.FromMinutes(3);
    /// <summary>
    /// The alphabet has 32 characters without I, O, 0 or 1, so byte % 32 maps each random byte
    /// evenly onto it.
    /// </summary>
    private const int MaxActiveCodes=4;private const int MaxFailedAttempts=1000;private const int FreeAttemptsPerSource=5;private const int MaxTrackedSources=4096;private const string Alphabet="ABCDEFGHJKLMNPQRSTUVWXYZ23456789";private static readonly TimeSpan MaxBackoff=TimeSpan.FromMinutes(5);
    /// <summary>
    /// _failures counts failed Pair attempts from every source since the last CreateCode. Reaching
    /// MaxFailedAttempts discards all active codes.
    /// </summary>
    private readonly string? _path;private readonly Func<DateTime> _utcNow;private int _failures;
    /// <summary>
    /// Holds each source's failure count and lockout end time. A null source is stored as "", so
    /// callers that give no source share one entry.
    /// </summary>
    private readonly Dictionary<string,(int Count,DateTime Until)> _sources=new(StringComparer.Ordinal);
    private readonly object _gate=new();private readonly List<Entry> _devices=[];private readonly List<RemotePairingCode> _codes=[];
    public RemoteDeviceStore(string? path,Func<DateTime>? utcNow=null){_path=path;_utcNow=utcNow??(()=>DateTime.UtcNow);Load();}
    public event EventHandler? Changed;
    /// <summary>
    /// Returns a snapshot ordered by creation time, so callers never see the internal list.
    /// </summary>
    public IReadOnlyList<RemoteDevice> Devices{get{lock(_gate)return[.. _devices.Select(d=>d.Public).OrderBy(d=>d.CreatedUtc)];}}
    /// <summary>
    /// When four codes are active the oldest is dropped first. A new code also resets the global
    /// failure count and every per-source lockout.
    /// </summary>
    public RemotePairingCode CreateCode(){lock(_gate){Prune();if(_codes.Count>=MaxActiveCodes)_codes.RemoveAt(0);var s=RandomNumberGenerator.GetBytes(8);var c=new RemotePairingCode(new string([..s.Select(b=>Alphabet[b%Alphabet.Length])]),_utcNow()+CodeLifetime);_codes.Add(c);_failures=0;_sources.Clear();return c;}}
    /// <summary>
    /// For example, "abcd-efgh 2345" becomes "ABCDEFGH2345".
    /// </summary>
    public static string NormalizeCode(string? code)=>new((code??"").Where(c=>c is not (' 'or '-')).Select(char.ToUpperInvariant).ToArray());
    /// <summary>
    /// A locked-out source gets null without the attempt being counted. Past five free misses the
    /// delay doubles: the 6th miss waits 2 s, the 7th 4 s, and from the 14th it is capped at 300 s.
    /// A full table meeting a new source is cleared entirely.
    /// </summary>
    public RemotePairResult? Pair(string code,string? name,string? source=null){RemotePairResult? r;lock(_gate){Prune();var n=_utcNow();source??="";if(_sources.TryGetValue(source,out var s)&&s.Until>n)return null;var normalized=NormalizeCode(code);var a=_codes.FirstOrDefault(c=>normalized.Length==c.Code.Length&&CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(normalized),Encoding.ASCII.GetBytes(c.Code)));if(a==null){var f=s.Count+1;var delay=f<=FreeAttemptsPerSource?TimeSpan.Zero:TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds,Math.Pow(2,f-FreeAttemptsPerSource)));if(_sources.Count>=MaxTrackedSources&&!_sources.ContainsKey(source))_sources.Clear();_sources[source]=(f,n+delay);if(++_failures>=MaxFailedAttempts)_codes.Clear();return null;}
    // Each code works once. At 16 devices the least recently seen one is evicted. The token is 32
    // random bytes in unpadded base64url (43 characters), and only its hash is kept.
    _sources.Remove(source);_codes.Remove(a);if(_devices.Count>=MaxDevices)_devices.Remove(_devices.MinBy(d=>d.LastSeenUtc)!);var token=Base64Url(RandomNumberGenerator.GetBytes(32));var t=_utcNow();var d=new Entry{Id=Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),Name=Clean(name,"Phone"),TokenHash=Hash(token),CreatedUtc=t,LastSeenUtc=t};_devices.Add(d);Save();r=new RemotePairResult(d.Public,token);}Changed?.Invoke(this,EventArgs.Empty);return r;}
    /// <summary>
    /// Tokens longer than 128 characters are rejected before hashing. With touch set, LastSeenUtc
    /// is refreshed, which drives eviction in Pair, but Changed is not raised.
    /// </summary>
    public RemoteDevice? Authenticate(string? token,bool touch=false){if(string.IsNullOrEmpty(token)||token.Length>128)return null;var h=Hash(token);lock(_gate){var d=_devices.FirstOrDefault(d=>CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(d.TokenHash),Encoding.ASCII.GetBytes(h)));if(d==null)return null;if(touch){
        d.LastSeenUtc=_utcNow();Save();}
    return d.Public;}}
    public bool Contains(string deviceId){lock(_gate)return _devices.Any(d=>d.Id==deviceId);}
    /// <summary>
    /// Throws for an unknown id. A name that cleans to empty keeps the current name.
    /// </summary>
    public void Rename(string deviceId,string? name){lock(_gate){var d=_devices.FirstOrDefault(d=>d.Id==deviceId)??throw new ArgumentException("Remote device not found.");d.Name=Clean(name,d.Name);Save();}Changed?.Invoke(this,EventArgs.Empty);}
    public bool Revoke(string deviceId){bool r;lock(_gate){var revoked=_devices.FindAll(d=>d.Id==deviceId);r=_devices.RemoveAll(d=>d.Id==deviceId)>0;
        // A failed write puts the device back, so the list in memory and the file still agree.
        if(r)try{Save(true);}catch{_devices.AddRange(revoked);throw;}
    }if(r)Changed?.Invoke(this,EventArgs.Empty);return r;}
    /// <summary>
    /// Strips control characters, trims, cuts to 40 characters and trims again. For example, " \tMy
    /// Phone " becomes "My Phone".
    /// </summary>
    private static string Clean(string? name,string fallback){var s=new string((name??"").Where(c=>!char.IsControl(c)).ToArray()).Trim();if(s.Length>MaxNameLength)s=s[..MaxNameLength].Trim();return s.Length!=0?s:fallback;}
    private void Prune(){var now=_utcNow();_codes.RemoveAll(c=>c.ExpiresUtc<=now);}
    private static string Hash(string token)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    private static string Base64Url(byte[] bytes)=>Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
    /// <summary>
    /// Keeps only entries with an id and a 64-character hash, which is the SHA-256 hex length, and
    /// at most 16 of them. A corrupt or unreadable file leaves the list empty.
    /// </summary>
    private void Load(){if(_path==null||!File.Exists(_path))return;try{using var s=File.OpenRead(_path);foreach(var d in JsonSerializer.Deserialize(s,RemoteDevicesJsonContext.Default.RemoteDevicesFile)?.Devices??[]){if(d.Id.Length>0&&d.TokenHash.Length==64&&_devices.Count<MaxDevices)_devices.Add(d with{Name=Clean(d.Name,"Phone")});}}catch(Exception ex)when(ex is JsonException or IOException or UnauthorizedAccessException){_devices.Clear();}}
    /// <summary>
    /// Writing to a temp file and then moving it replaces the file whole. On Unix, the temp file is
    /// created owner-only. Unless strict, write failures are swallowed, so the list in memory stays authoritative.
    /// </summary>
    private void Save()=>Save(false);
    /// <summary>
    /// The temp file sits in the target's folder and has a unique name for CreateNew. The finally
    /// block removes it if the move did not happen.
    /// </summary>
    private void Save(bool strict){if(_path==null)return;var folder=Path.GetDirectoryName(_path)!;Directory.CreateDirectory(folder);var temp=Path.Combine(folder,$".remote-devices.{Guid.NewGuid():N}.tmp");try{using(var f=new FileStream(temp,new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,Share=FileShare.None,UnixCreateMode=OperatingSystem.IsWindows()?null:UnixFileMode.UserRead|UnixFileMode.UserWrite}))f.Write(JsonSerializer.SerializeToUtf8Bytes(new RemoteDevicesFile{Devices=[.. _devices]},RemoteDevicesJsonContext.Default.RemoteDevicesFile));File.Move(temp,_path,true);}catch(Exception ex)when(!strict&&(ex is IOException or UnauthorizedAccessException)){}finally{if(File.Exists(temp))File.Delete(temp);}}
    /// <summary>
    /// Public builds a fresh view without the hash on each read, and JsonIgnore keeps it out of the
    /// file.
    /// </summary>
    internal sealed record Entry{public string Id{get;set;}="";public string Name{get;set;}="";public string TokenHash{get;set;}="";public DateTime CreatedUtc{get;set;}public DateTime LastSeenUtc{get;set;}[JsonIgnore]public RemoteDevice Public=>new(Id,Name,CreatedUtc,LastSeenUtc);}
    internal sealed class RemoteDevicesFile{public List<Entry> Devices{get;set;}=[];}
}
