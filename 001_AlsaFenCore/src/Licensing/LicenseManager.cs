/*
 * Holds this computer's license state and runs every way of changing it. Load rebuilds the state
 * from the stored record by verifying its signed document against the trusted keys for this
 * product and device. The online flows (site unlock, code request, activation, refresh,
 * deactivation, access token) and the offline file import each save an updated record through the
 * store, then set Record, Document and State. Async flows take a one-slot semaphore through Enter;
 * disposing the returned Releaser clears Busy and raises Changed. Each call builds a fresh
 * LicenseClient from the factory, and most failures pass through Fail, which records LastError and
 * LastMessage before the exception propagates.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;

namespace AlsaFen.Core.Licensing;

public sealed class LicenseManager : IDisposable
{
    /// <summary>
    /// NeedsRenewal compares the remaining offline validity against this span; with 6 days left, 6
    /// &lt; 7, so renewal is due.
    /// </summary>
    public static readonly TimeSpan RenewBefore = TimeSpan.FromDays(7);
    /// Free plans: re-authenticate occasionally.
    public static readonly TimeSpan FreeCheckEvery = TimeSpan.FromDays(90);

    private readonly LicenseStore _store;
    /// <summary>
    /// Handed unchanged to every LicenseVerifier.Verify call.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _keys;
    /// <summary>
    /// Defaults to UtcNow; every expiry comparison and ActivatedAt stamp reads this function
    /// instead of the system clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<LicenseClient> _clientFactory;
    /// <summary>
    /// Admits one flow at a time; Enter takes it and Releaser gives it back.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Challenge from RequestCodeAsync, held only in memory until ActivateAsync consumes it, so a
    /// restart loses it.
    /// </summary>
    private LicenseChallenge? _pending;
    /// <summary>
    /// Most recent background renewal, checked so that a second call does not start a parallel
    /// refresh.
    /// </summary>
    private Task? _background;
    /// <summary>
    /// Cached access token with its expiry, filled by RememberAccess and reused by AccessTokenAsync
    /// while more than 60 seconds remain.
    /// </summary>
    private string? _accessToken;
    private DateTimeOffset _accessExpires;
    /// <summary>
    /// Empty when no cookie is known; Load restores it from the record, and it is copied into each
    /// new client and each saved record.
    /// </summary>
    private string _siteGate = "";

    public LicenseManager(LicenseStore store, string serverUrl,
        IReadOnlyDictionary<string, byte[]> trustedKeys, string deviceId, string appVersion,
        HttpMessageHandler? handler = null, Func<DateTimeOffset>? clock = null,
        string productId = "daw")
    {
        // Rejects a malformed id before any field is set, so Verify and the server calls only ever
        // see a well-formed device id.
        if (!HardwareId.IsValidDeviceId(deviceId)) throw new ArgumentException("device id must be 32 lowercase hex digits", nameof(deviceId));
        _store = store;
        _keys = trustedKeys;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        ServerUrl = serverUrl;
        DeviceId = deviceId;
        ProductId = productId;
        AppVersion = appVersion;
        // The lambda reads _siteGate when it runs, not at construction, so a cookie obtained later
        // by UnlockSiteAsync or Load reaches every client created afterwards.
        _clientFactory = () => new LicenseClient(serverUrl, appVersion, handler) { SiteGate = _siteGate };
    }

    public static LicenseManager CreateDefault(string dataDirectory, string appVersion)
    {
        var store = new LicenseStore(Path.Combine(dataDirectory, "license.json"), SecretStores.Platform(), SecretStores.Retired());
        return new LicenseManager(store, LicenseKeyring.ServerFromEnvironment(), LicenseKeyring.KeysFromEnvironment(), HardwareId.DeviceId, appVersion);
    }

    public string ServerUrl { get; }
    public string DeviceId { get; }
    public string ProductId { get; }
    public string AppVersion { get; }
    /// <summary>
    /// Assigned only by Load, ImportFile, ActivateWithTokens, DeactivateAsync and DropFreeLicense.
    /// </summary>
    public LicenseState State { get; private set; }
    public LicenseDocument? Document { get; private set; }
    public LicenseRecord? Record { get; private set; }
    public string LastMessage { get; private set; } = "";
    public LicenseError LastError { get; private set; }
    /// <summary>
    /// True from Enter until the Releaser is disposed.
    /// </summary>
    public bool Busy { get; private set; }
    public string? PendingEmail => _pending?.Email;
    /// Pre-launch server asks for the site access password.
    public bool SiteLocked => LastError == LicenseError.SiteLocked;
    /// A gate-cookie jar is already in place (remembered or just unlocked).
    public bool HasSiteGate => _siteGate.Length > 0;
    public string StorePath => _store.FilePath;
    public string TokenStorage => _store.TokenStorage;

    /// Raised whenever the license state, the local document or the busy flag changes.
    public event Action? Changed;

    public bool IsLicensed => State == LicenseState.Licensed;
    public bool IsPaid => Document?.IsPaid ?? false;
    /// <summary>
    /// Every path that sets State to Licensed also sets Document, so the null-forgiving access runs
    /// only once IsLicensed has confirmed a document exists.
    /// </summary>
    public bool HasEntitlement(string name) => IsLicensed && Document!.HasEntitlement(name);

    /// <summary>
    /// A licensed free document shows no end date because it renews itself. A paid one shows its
    /// offline validity as a local short date. Expired wording depends on whether the record came
    /// from a file.
    /// </summary>
    public string StatusText => State switch
    {
        LicenseState.Licensed => Document is { IsPaid: false } f
            ? PlanLabel(f) + " · " + AccountLabel + " · renews automatically"
            : Document is { } d
                ? $"{PlanLabel(d)} · {AccountLabel} · valid until {d.OfflineValidUntilUtc.ToLocalTime():d}"
                : "Not activated · activation is free",
        LicenseState.Expired => Record?.Source == "file"
            ? "License file expired · " + AccountLabel + " · load a new file or activate online"
            : "Expired · " + AccountLabel + " · renew online",
        LicenseState.Invalid => "License is not valid for this computer",
        _ => "Not activated · activation is free",
    };

    /// True while the signed document arrived as a .syririx file.
    public bool IsFromFile => Record?.Source == "file";
    /// <summary>
    /// Prefers the stored e-mail, falls back to "license file" for file-sourced records, and is
    /// otherwise empty.
    /// </summary>
    public string AccountLabel => Record?.Email is { Length: > 0 } e ? e : Record?.Source == "file" ? "license file" : "";

    /// <summary>
    /// Unknown license types fall back to the raw plan name.
    /// </summary>
    public static string PlanLabel(LicenseDocument d) => d.LicenseType switch
    {
        "FREE" => "Free plan",
        "TRIAL" => "Trial (" + d.Plan + ")",
        "SUBSCRIPTION_MONTHLY" => "Subscription (" + d.Plan + ", monthly)",
        "SUBSCRIPTION_YEARLY" => "Subscription (" + d.Plan + ", yearly)",
        "PERPETUAL" => "Perpetual (" + d.Plan + ")",
        "DEVELOPER" => "Developer",
        "BETA_TESTER" => "Beta tester",
        _ => d.Plan,
    };

    /// <summary>
    /// Rebuilds state from disk without any network call. A missing record, a missing license or a
    /// record for another product gives Unlicensed; otherwise the stored envelope is verified again
    /// against the current clock.
    /// </summary>
    public void Load()
    {
        Record = _store.Load();
        // Restored even when no license is stored, so a remembered site unlock survives a restart.
        _siteGate = Record?.SiteGate ?? "";
        // Cleared first so that a failed verification leaves no document from an earlier load.
        Document = null;
        if (Record?.License is null || Record.ProductId != ProductId)
        {
            State = LicenseState.Unlicensed;
        }
        else
        {
            try
            {
                Document = LicenseVerifier.Verify(Record.License, _keys, ProductId, DeviceId, _clock());
                State = LicenseState.Licensed;
            }
            catch (LicenseException e)
            {
                // Only the Expired error code maps to the Expired state; any other verification
                // error code makes the state Invalid.
                State = e.Error == LicenseError.Expired ? LicenseState.Expired : LicenseState.Invalid;
                LastError = e.Error;
                LastMessage = e.Message;
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// True only when a refresh token is stored and one of three holds: the license is expired; a
    /// licensed document's offline validity ends within RenewBefore; or a free document was issued
    /// at least FreeCheckEvery ago. Example: a free document issued 91 days ago with 30 days of
    /// validity left still renews, because 91 &gt;= 90.
    /// </summary>
    public bool NeedsRenewal =>
        Record?.RefreshToken is { Length: > 0 } &&
            (State == LicenseState.Expired ||
             (State == LicenseState.Licensed &&
              (Document!.OfflineValidUntilUtc - _clock() < RenewBefore ||
               (!Document.IsPaid && _clock() - Document.IssuedAtUtc >= FreeCheckEvery))));

    /// Fire-and-forget renewal when NeedsRenewal.
    public Task RenewInBackgroundIfNeeded()
    {
        // While a renewal is running, that task is returned instead of starting another. When none
        // is needed, the earlier task or a completed one comes back.
        if (!NeedsRenewal || _background is { IsCompleted: false }) return _background ?? Task.CompletedTask;
        return _background = Task.Run(async () =>
        {
            // LicenseException is dropped because RefreshAsync has already written LastError and
            // LastMessage; any other exception stays in the returned task.
            try { await RefreshAsync(CancellationToken.None); }
            catch (LicenseException) { /* reflected in the state */ }
        });
    }

    /// Pre-launch servers: exchange the site password for the gate cookie, remember it.
    /// The password is not stored.
    public async Task UnlockSiteAsync(string password, CancellationToken ct)
    {
        // The discard holds the gate for the whole method, and its disposal at the end of scope
        // clears Busy even when an exception escapes.
        await using var _ = await Enter(ct);
        if (string.IsNullOrEmpty(password)) throw Fail(new LicenseException(LicenseError.InvalidInput, "Enter the site access password."));
        using var client = _clientFactory();
        try
        {
            _siteGate = await client.UnlockSiteAsync(password, ct);
            // Without a record, a minimal one is created just to persist the cookie; Load treats
            // it as Unlicensed because its License is null.
            var record = Record ?? new LicenseRecord { DeviceId = DeviceId, ProductId = ProductId, Server = ServerUrl };
            record.SiteGate = _siteGate;
            _store.Save(record);
            Record = record;
            LastError = LicenseError.None;
            // An empty cookie from the server means no password was needed, and HasSiteGate then
            // stays false.
            LastMessage = _siteGate.Length > 0 ? "Site access granted. Request the code now." : "The site needs no password.";
        }
        catch (LicenseException e) { Fail(e); throw; }
    }

    /// Loads a .syririx offline license file. Verified exactly like the online document.
    public LicenseDocument ImportFile(string path)
    {
        // Reads and checks the file, verifies it exactly like a downloaded envelope, then merges
        // it into the existing record or a new one and marks the state Licensed.
        LicenseFile? file;
        try
        {
            var info = new FileInfo(path);
            // These LicenseExceptions pass through the catch below, because its filter only takes
            // JSON, I/O and permission errors.
            if (!info.Exists) throw Fail(new LicenseException(LicenseError.InvalidInput, "The license file was not found."));
            // Files over 64 KiB (65536 bytes) are rejected before any byte is read.
            if (info.Length > 64 * 1024) throw Fail(new LicenseException(LicenseError.InvalidInput, "This is not a license file (too large)."));
            file = System.Text.Json.JsonSerializer.Deserialize(File.ReadAllBytes(path), LicenseJsonContext.Default.LicenseFile);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            // JSON, I/O and permission errors all become InvalidInput, with the original kept as
            // the inner exception.
            throw Fail(new LicenseException(LicenseError.InvalidInput, "This is not a readable license file: " + e.Message, e));
        }
        // Only the jalmevel-license/1 format is accepted; the payload and signature are then
        // checked exactly like an online envelope.
        if (file is null || file.FormatName != "jalmevel-license/1") throw Fail(new LicenseException(LicenseError.InvalidInput, "This is not a jalmevel-license/1 license file."));
        // Repackaging payload and signature as an envelope lets the same verifier run and gives
        // the same stored shape as online activation.
        var envelope = new LicenseEnvelope { Payload = file.Payload, Signature = file.Signature };
        LicenseDocument doc;
        try { doc = LicenseVerifier.Verify(envelope, _keys, ProductId, DeviceId, _clock()); }
        catch (LicenseException e)
        {
            // A file for another Machine ID is useless here; name both IDs.
            throw Fail(e.Error == LicenseError.WrongDevice && file.DeviceId.Length > 0 && file.DeviceId != DeviceId
                ? new LicenseException(LicenseError.WrongDevice, $"This file was issued for Machine ID {file.DeviceId}; this computer is {DeviceId}.", e)
                : e);
        }
        // An existing record keeps its refresh token and e-mail; only the license, user id,
        // activation time, and possibly source and device name change.
        var record = Record ?? new LicenseRecord { DeviceId = DeviceId, ProductId = ProductId, Server = ServerUrl, SiteGate = _siteGate };
        record.License = envelope;
        record.UserId = doc.UserId;
        record.ActivatedAt = _clock().ToUnixTimeSeconds();
        record.Source = record.RefreshToken.Length > 0 ? record.Source : "file"; // file wins when no online token exists
        // An empty device name in the file leaves the stored one untouched.
        if (file.DeviceName.Length > 0) record.DeviceName = file.DeviceName;
        _store.Save(record);
        Record = record;
        Document = doc;
        State = LicenseState.Licensed;
        LastError = LicenseError.None;
        LastMessage = $"License file accepted: {PlanLabel(doc)}, valid until {doc.OfflineValidUntilUtc.ToLocalTime():d}.";
        Changed?.Invoke();
        return doc;
    }

    // ----- Client flows -----
    public async Task<LicenseChallenge> RequestCodeAsync(string email, CancellationToken ct)
    {
        // The returned challenge is kept in _pending for ActivateAsync; a second request replaces
        // the first.
        await using var _ = await Enter(ct);
        using var client = _clientFactory();
        try
        {
            _pending = await client.RequestCodeAsync(email, DeviceId, HardwareId.DeviceName, HardwareId.Platform, ct);
            LastError = LicenseError.None;
            LastMessage = $"Code sent to {_pending.Email}. Enter it within {_pending.ExpiresIn / 60} minutes.";
            return _pending;
        }
        catch (LicenseException e) { Fail(e); throw; }
    }

    public async Task<LicenseDocument> ActivateAsync(string code, CancellationToken ct)
    {
        await using var _ = await Enter(ct);
        // With no RequestCodeAsync earlier in this process there is nothing to confirm.
        var challenge = _pending ?? throw Fail(new LicenseException(LicenseError.InvalidInput, "Request a code first."));
        using var client = _clientFactory();
        try
        {
            var tokens = await client.ConfirmCodeAsync(challenge, code, ct);
            // The challenge is consumed as soon as the code is accepted. If the document fetch
            // then fails, the refresh token already saved by ActivateWithTokens lets RefreshAsync
            // retry without a new code.
            _pending = null;
            var doc = await ActivateWithTokens(client, tokens, challenge.Email, ct);
            LastError = LicenseError.None;
            LastMessage = "Activated: " + PlanLabel(doc) + ".";
            return doc;
        }
        catch (LicenseException e) { Fail(e); throw; }
    }

    public async Task<LicenseDocument> RefreshAsync(CancellationToken ct)
    {
        await using var _ = await Enter(ct);
        // Falls back to the store when nothing has been loaded into memory yet.
        var record = Record ?? _store.Load();
        if (record?.RefreshToken is not { Length: > 0 })
            throw Fail(new LicenseException(LicenseError.NotActivated, "This computer is not activated."));
        using var client = _clientFactory();
        try
        {
            var tokens = await client.RefreshAsync(record.RefreshToken, ct);
            // ActivateWithTokens writes a fresh record; fields it does not set, such as Source and
            // DeviceName, are not carried over from the old one.
            var doc = await ActivateWithTokens(client, tokens, record.Email, ct);
            LastError = LicenseError.None;
            LastMessage = "License renewed: " + PlanLabel(doc) + ".";
            return doc;
        }
        catch (LicenseException e)
        {
            // A dead session: forget the token so NeedsRenewal stops retrying on launch.
            if (e.Error == LicenseError.InvalidCode) ForgetSession();
            // Activation closed: the free document leaves the machine.
            if (e.Error == LicenseError.ActivationClosed && Document is { IsPaid: false }) DropFreeLicense();
            Fail(e);
            throw;
        }
    }

    public async Task DeactivateAsync(CancellationToken ct)
    {
        // With a refresh token, the server side is handled first: refresh for an access token,
        // unbind this device, log out. Local data is then removed, even when the server reports
        // the session already dead.
        await using var _ = await Enter(ct);
        var record = Record ?? _store.Load();
        if (record is null) throw Fail(new LicenseException(LicenseError.NotActivated, "This computer is not activated."));
        using var client = _clientFactory();
        try
        {
            // A file-only record has no refresh token, so no server call is made and only local
            // data is removed.
            if (record.RefreshToken.Length > 0)
            {
                var tokens = await client.RefreshAsync(record.RefreshToken, ct);
                try
                {
                    // InvalidInput from unbind is ignored, so logout and local cleanup still run.
                    await client.UnbindAsync(tokens.AccessToken, ProductId, DeviceId, ct);
                }
                catch (LicenseException e) when (e.Error == LicenseError.InvalidInput) { }
                await client.LogoutAsync(tokens.AccessToken, ct);
            }
        }
        catch (LicenseException e) when (e.Error == LicenseError.InvalidCode) { /* already away */ }
        catch (LicenseException e) { Fail(e); throw; }
        // Reached on success or on InvalidCode; after any other server error the method has
        // already rethrown and the local record stays.
        _store.Delete();
        _accessToken = null;
        Record = null;
        Document = null;
        State = LicenseState.Unlicensed;
        if (_siteGate.Length > 0)
        {
            // Keep the site remembered; the account login is gone.
            Record = new LicenseRecord { DeviceId = DeviceId, ProductId = ProductId, Server = ServerUrl, SiteGate = _siteGate, Email = record.Email };
            _store.Save(Record);
        }
        LastError = LicenseError.None;
        // The wording depends on whether the removed record had a refresh token, that is, whether
        // the server was contacted.
        LastMessage = record.RefreshToken.Length > 0
            ? "Deactivated. This computer no longer uses the license."
            : "The license file was removed from this computer. Unbind the PC on the account page to free its slot.";
        Changed?.Invoke();
    }

    /// <summary>
    /// Shared by ActivateAsync and RefreshAsync. It saves the new tokens first, then fetches and
    /// verifies the signed document and saves it into the same record. If fetching or verification
    /// throws, disk and Record hold the new refresh token with the previous license, while Document
    /// and State are left unchanged.
    /// </summary>
    private async Task<LicenseDocument> ActivateWithTokens(LicenseClient client, LicenseTokens tokens, string email, CancellationToken ct)
    {
        var record = new LicenseRecord
        {
            Email = email,
            UserId = tokens.UserId,
            DeviceId = DeviceId,
            ProductId = ProductId,
            Server = ServerUrl,
            RefreshToken = tokens.RefreshToken,
            ActivatedAt = _clock().ToUnixTimeSeconds(),
            License = Record?.License, // keep the previous document in case the fetch fails
            SiteGate = _siteGate,
        };
        _store.Save(record); // token survives even if the signed document cannot be fetched right now
        Record = record;
        RememberAccess(tokens);
        // Uses the access token from this exchange directly, not the cached one.
        var envelope = await client.ActivateAsync(tokens.AccessToken, ProductId, ct);
        var doc = LicenseVerifier.Verify(envelope, _keys, ProductId, DeviceId, _clock());
        record.License = envelope;
        _store.Save(record);
        Document = doc;
        State = LicenseState.Licensed;
        return doc;
    }

    /// Account id of the remembered login (null: no account on this computer).
    public string? UserId => Record?.UserId is { Length: > 0 } id ? id : null;
    public string SiteGate => _siteGate;

    /// A short-lived access token for the signed-in account — refreshed on demand with the
    /// stored refresh token, exactly like an expired document is renewed.
    /// Throws NotActivated when no account is signed in on this computer.
    public async Task<string> AccessTokenAsync(CancellationToken ct)
    {
        // Fast path without the gate: the cached token is reused while more than 60 seconds remain
        // before its expiry.
        if (_accessToken is { } cached && _accessExpires - _clock() > TimeSpan.FromSeconds(60)) return cached;
        await using var _ = await Enter(ct);
        // Checked again after Enter, because another caller may have refreshed the token while
        // this one waited.
        if (_accessToken is { } again && _accessExpires - _clock() > TimeSpan.FromSeconds(60)) return again;
        var record = Record ?? _store.Load();
        if (record?.RefreshToken is not { Length: > 0 })
            throw new LicenseException(LicenseError.NotActivated, "Sign in to your account (File → License…) to collaborate.");
        using var client = _clientFactory();
        try
        {
            var tokens = await client.RefreshAsync(record.RefreshToken, ct);
            record.RefreshToken = tokens.RefreshToken; // rotated with every refresh
            // An empty user id from the server keeps the stored one.
            if (tokens.UserId.Length > 0) record.UserId = tokens.UserId;
            _store.Save(record);
            Record = record;
            RememberAccess(tokens);
            return tokens.AccessToken;
        }
        catch (LicenseException e)
        {
            // Unlike RefreshAsync, this path does not call Fail, so LastError and LastMessage stay
            // as they were.
            if (e.Error == LicenseError.InvalidCode) ForgetSession();
            throw;
        }
    }

    private void RememberAccess(LicenseTokens tokens)
    {
        _accessToken = tokens.AccessToken;
        // Lifetime is clamped to at least 60 seconds: ExpiresIn 900 gives now plus 15 minutes, and
        // 20 gives now plus 60 seconds.
        _accessExpires = _clock().AddSeconds(Math.Max(60, tokens.ExpiresIn));
    }

    private void DropFreeLicense()
    {
        // Keeps the record and its refresh token but removes the stored document, so Load reports
        // Unlicensed afterwards.
        if (Record is not null)
        {
            Record.License = null;
            _store.Save(Record);
        }
        Document = null;
        State = LicenseState.Unlicensed;
        Changed?.Invoke();
    }

    /// The remembered login is dead (server session revoked or expired): stop renewal
    /// attempts until the person has requested a new code.
    private void ForgetSession()
    {
        // The in-memory token is cleared even without a record; with a record, the emptied refresh
        // token makes NeedsRenewal false from now on.
        _accessToken = null;
        if (Record is null) return;
        Record.RefreshToken = "";
        _store.Save(Record);
    }

    /// <summary>
    /// Returns its argument so callers can record the status and throw in one expression, as in
    /// throw Fail(...).
    /// </summary>
    private LicenseException Fail(LicenseException ex)
    {
        LastError = ex.Error;
        LastMessage = ex.Message;
        return ex;
    }

    /// <summary>
    /// If the token is cancelled, WaitAsync throws without taking the gate. Otherwise Busy is set
    /// and listeners are told; the returned Releaser must be disposed to let the next flow in.
    /// </summary>
    private async Task<Releaser> Enter(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        Busy = true;
        Changed?.Invoke();
        return new Releaser(this);
    }

    /// <summary>
    /// Captures the manager through its primary constructor and undoes Enter synchronously, in
    /// order: Busy, release, notify.
    /// </summary>
    private readonly struct Releaser(LicenseManager owner) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            owner.Busy = false;
            owner._gate.Release();
            owner.Changed?.Invoke();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// State is lowercased, so Licensed becomes "licensed". Dates use the round-trip "O" format and
    /// are null without a document, and error is null when LastError is None.
    /// </summary>
    public JsonObject Status() => new()
    {
        ["state"] = State.ToString().ToLowerInvariant(),
        ["licensed"] = IsLicensed,
        // Paid plan vs the no-charge Free document.
        ["paid"] = IsPaid,
        ["busy"] = Busy,
        ["deviceId"] = DeviceId,
        ["productId"] = ProductId,
        ["server"] = ServerUrl,
        ["email"] = Record?.Email,
        ["plan"] = Document?.Plan,
        ["licenseType"] = Document?.LicenseType,
        ["expiresAt"] = Document?.ExpiresAtUtc.ToString("O"),
        ["offlineValidUntil"] = Document?.OfflineValidUntilUtc.ToString("O"),
        ["pendingEmail"] = PendingEmail,
        ["siteLocked"] = SiteLocked,
        ["source"] = Record?.Source, // "file" = offline license file
        ["error"] = LastError == LicenseError.None ? null : LastError.ToString(),
        ["message"] = LastMessage,
        ["statusText"] = StatusText,
        ["tokenStorage"] = _store.TokenStorage,
    };

    public void RegisterCommands(CommandRegistry r)
    {
        // Registration happens once per registry: if license.status already exists, the whole set
        // is skipped.
        if (r.Find("license.status") is not null) return;
        // Every command here sets AllowInScripts false and the License category, and the async
        // ones pass CancellationToken.None, so no token can cancel them.
        r.Register(new CommandInfo("license.status", "License Status",
            "State of this computer's license; never returns tokens.", [],
            "{state,licensed,paid,deviceId,email,plan,licenseType,expiresAt,offlineValidUntil,statusText}")
        { AllowInScripts = false, Category = "License" }, _ => Status());
        r.RegisterAsync(new CommandInfo("license.requestCode", "Request Activation Code",
            "E-mail a one-time sign-in code for the account address.",
            [new CommandParameter("email", CommandParamType.String, "Account e-mail address.")],
            "{email,expiresIn}") { AllowInScripts = false, Category = "License" }, async a =>
        {
            // Only the e-mail and expiry of the challenge are returned; the challenge itself stays
            // in _pending.
            var c = await RequestCodeAsync(a.String("email"), CancellationToken.None);
            return new JsonObject { ["email"] = c.Email, ["expiresIn"] = c.ExpiresIn };
        });
        r.RegisterAsync(new CommandInfo("license.activate", "Activate License",
            "Confirm the e-mailed code and bind the license to this computer.",
            [new CommandParameter("code", CommandParamType.String, "Six-digit code from the e-mail.")],
            "license.status") { AllowInScripts = false, Category = "License" }, async a =>
        {
            await ActivateAsync(a.String("code"), CancellationToken.None);
            return Status();
        });
        r.Register(new CommandInfo("license.importFile", "Load License File",
            "Import a .syririx offline license file issued for this Machine ID; verified like the online document.",
            [new CommandParameter("path", CommandParamType.String, "Absolute path of the .syririx file.")],
            "license.status") { AllowInScripts = false, Category = "License" }, a => { ImportFile(a.String("path")); return Status(); });
        r.RegisterAsync(new CommandInfo("license.unlockSite", "Unlock License Server",
            "Pre-launch servers: exchange the site access password for the gate cookie; the password is not stored.",
            [new CommandParameter("password", CommandParamType.String, "Site access password.")],
            "license.status") { AllowInScripts = false, Category = "License" }, async a =>
        {
            await UnlockSiteAsync(a.String("password"), CancellationToken.None);
            return Status();
        });
        r.RegisterAsync(new CommandInfo("license.refresh", "Renew License",
            "Fetch a fresh signed document for this computer.", [],
            "license.status") { AllowInScripts = false, Category = "License" }, async _ =>
        {
            await RefreshAsync(CancellationToken.None);
            return Status();
        });
        r.RegisterAsync(new CommandInfo("license.deactivate", "Deactivate License",
            "Unbind this computer from the license and remove the local document.", [],
            "license.status") { AllowInScripts = false, Category = "License" }, async _ =>
        {
            await DeactivateAsync(CancellationToken.None);
            return Status();
        });
    }

    /// <summary>
    /// The semaphore is the only resource disposed here; clients are disposed per call by their
    /// using statements.
    /// </summary>
    public void Dispose() => _gate.Dispose();
}
