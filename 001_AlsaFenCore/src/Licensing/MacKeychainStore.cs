/*
 * Keeps one secret per account as a generic-password Keychain item under a fixed service name,
 * calling the Security framework directly through P/Invoke. Each call takes its Security and Core
 * Foundation constants from a Symbols instance built once on first use. It builds its strings,
 * data and query dictionaries inside a Scope that releases every Core Foundation object it created
 * when the call ends. Secrets travel as UTF-8 bytes in both directions, and statuses the code does
 * not handle become a SecretStoreException through Check.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace AlsaFen.Core.Licensing;

/// <summary>
/// Stores the secret as a generic-password item in the user's Keychain, under the given
/// service name.
/// </summary>
public sealed class MacKeychainStore(string service) : ISecretStore
{
    /// <inheritdoc />
    public string Name => "Keychain";

    /// <inheritdoc />
    public string? Read(string account)
    {
        var symbols = s_symbols.Value;
        using var scope = new Scope();
        var query = scope.Dictionary(symbols,
            (symbols.Class, symbols.GenericPassword),
            (symbols.ServiceKey, scope.String(service)),
            (symbols.AccountKey, scope.String(account)),
            (symbols.ReturnData, symbols.True),
            (symbols.MatchLimit, symbols.MatchLimitOne));
        // The result is a reference returned by a Copy call that the scope does not own, so the
        // finally below releases it separately, and only once the status shows it was filled.
        var status = SecItemCopyMatching(query, out var result);
        if (status == NotFound) return null;
        Check(status, "read");
        try
        {
            // The bytes are copied into a managed array because the pointer from CFDataGetBytePtr
            // stays valid only while the result is alive.
            var bytes = new byte[CFDataGetLength(result)];
            Marshal.Copy(CFDataGetBytePtr(result), bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally { CFRelease(result); }
    }

    /// <inheritdoc />
    public void Write(string account, string secret)
    {
        var symbols = s_symbols.Value;
        using var scope = new Scope();
        var data = scope.Data(Encoding.UTF8.GetBytes(secret));
        var match = scope.Dictionary(symbols,
            (symbols.Class, symbols.GenericPassword),
            (symbols.ServiceKey, scope.String(service)),
            (symbols.AccountKey, scope.String(account)));
        var attributes = scope.Dictionary(symbols, (symbols.ValueData, data));
        // Updating first changes only the data of an existing item, and only a missing item leads
        // to an add.
        var status = SecItemUpdate(match, attributes);
        if (status == NotFound)
        {
            // The label is set only when the item is created, and later writes change just the
            // data.
            status = SecItemAdd(scope.Dictionary(symbols,
                (symbols.Class, symbols.GenericPassword),
                (symbols.ServiceKey, scope.String(service)),
                (symbols.AccountKey, scope.String(account)),
                (symbols.Label, scope.String(service)),
                (symbols.ValueData, data)), nint.Zero);
            // Duplicate means the item appeared between the update and the add, for example
            // written by another process, so the update is tried once more.
            if (status == Duplicate) status = SecItemUpdate(match, attributes);
        }
        // Check runs on the final status, so a failed add or a failed retried update still throws.
        Check(status, "save");
    }

    /// <inheritdoc />
    public void Delete(string account)
    {
        var symbols = s_symbols.Value;
        using var scope = new Scope();
        var status = SecItemDelete(scope.Dictionary(symbols,
            (symbols.Class, symbols.GenericPassword),
            (symbols.ServiceKey, scope.String(service)),
            (symbols.AccountKey, scope.String(account))));
        // A missing item is not an error.
        if (status != NotFound) Check(status, "delete");
    }

    private static void Check(int status, string what)
    {
        // Zero is success, and any other status is kept in the message.
        if (status != 0)
            throw new SecretStoreException($"Keychain could not {what} the license token (OSStatus {status}).");
    }

    /// <summary>
    /// Security and Core Foundation constants, resolved once per process through s_symbols.
    /// </summary>
    private sealed class Symbols
    {
        public readonly nint Class, GenericPassword, ServiceKey, AccountKey, Label;
        public readonly nint ValueData, ReturnData, MatchLimit, MatchLimitOne, True;
        public readonly nint KeyCallBacks, ValueCallBacks;

        public Symbols()
        {
            var coreFoundation = NativeLibrary.Load(CoreFoundationPath);
            var security = NativeLibrary.Load(SecurityPath);
            Class = ReadConstant(security, "kSecClass");
            GenericPassword = ReadConstant(security, "kSecClassGenericPassword");
            ServiceKey = ReadConstant(security, "kSecAttrService");
            AccountKey = ReadConstant(security, "kSecAttrAccount");
            Label = ReadConstant(security, "kSecAttrLabel");
            ValueData = ReadConstant(security, "kSecValueData");
            ReturnData = ReadConstant(security, "kSecReturnData");
            MatchLimit = ReadConstant(security, "kSecMatchLimit");
            MatchLimitOne = ReadConstant(security, "kSecMatchLimitOne");
            True = ReadConstant(coreFoundation, "kCFBooleanTrue");
            // These exports are the callback structures themselves, so their addresses are passed
            // as they are rather than dereferenced like the constants above. They make each
            // dictionary retain its keys and values.
            KeyCallBacks = NativeLibrary.GetExport(coreFoundation, "kCFTypeDictionaryKeyCallBacks");
            ValueCallBacks = NativeLibrary.GetExport(coreFoundation, "kCFTypeDictionaryValueCallBacks");
        }
        // An exported constant's address holds the Core Foundation reference itself.
        internal static nint ReadConstant(nint lib, string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(lib, name));
    }

    private sealed class Scope : IDisposable
    {
        private readonly List<nint> _owned = [];
        /// <summary>
        /// Throwing before the add means a zero handle never reaches the release list.
        /// </summary>
        private nint Own(nint cf)
        {
            if (cf == nint.Zero) throw new SecretStoreException("Core Foundation allocation failed.");
            _owned.Add(cf);
            return cf;
        }
        public nint String(string text)
        {
            const uint Utf8 = 0x08000100;
            var bytes = Encoding.UTF8.GetBytes(text);
            return Own(CFStringCreateWithBytes(nint.Zero, bytes, bytes.Length, Utf8, 0));
        }
        public nint Data(byte[] bytes) => Own(CFDataCreate(nint.Zero, bytes, bytes.Length));
        /// <summary>
        /// Keys and values are split into parallel arrays in pair order. For example, Read passes
        /// five pairs, so the count is 5.
        /// </summary>
        public nint Dictionary(Symbols s, params (nint K, nint V)[] pairs) => Own(CFDictionaryCreate(
            nint.Zero,
            pairs.Select(p => p.K).ToArray(),
            pairs.Select(p => p.V).ToArray(),
            pairs.Length,
            s.KeyCallBacks,
            s.ValueCallBacks));
        /// <summary>
        /// Each created object is released once. The dictionaries retain what they hold, so the
        /// order of release within the list does not matter, and clearing makes a second Dispose do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (var cf in _owned) CFRelease(cf);
            _owned.Clear();
        }
    }

    /// <summary>
    /// The frameworks are loaded at the first Keychain call, not when a store is constructed.
    /// </summary>
    private static readonly Lazy<Symbols> s_symbols = new(() => new Symbols());

    private const string CoreFoundationPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string SecurityPath = "/System/Library/Frameworks/Security.framework/Security";
    private const uint Utf8 = 0x08000100;
    /// <summary>
    /// Security status codes compared against call results: the item is absent, or it already
    /// exists.
    /// </summary>
    private const int NotFound = -25300, Duplicate = -25299;

    [DllImport(CoreFoundationPath)]
    private static extern nint CFStringCreateWithBytes(nint alloc, byte[] bytes, nint length, uint encoding, byte external);

    [DllImport(CoreFoundationPath)]
    private static extern nint CFDataCreate(nint alloc, byte[] bytes, nint length);

    [DllImport(CoreFoundationPath)]
    private static extern nint CFDataGetBytePtr(nint data);

    [DllImport(CoreFoundationPath)]
    private static extern nint CFDataGetLength(nint data);

    [DllImport(CoreFoundationPath)]
    private static extern nint CFDictionaryCreate(nint alloc, nint[] keys, nint[] values, nint count, nint keyCallBacks, nint valueCallBacks);

    [DllImport(CoreFoundationPath)]
    private static extern void CFRelease(nint cf);

    [DllImport(SecurityPath)]
    private static extern int SecItemCopyMatching(nint query, out nint result);

    [DllImport(SecurityPath)]
    private static extern int SecItemAdd(nint attributes, nint result);

    [DllImport(SecurityPath)]
    private static extern int SecItemUpdate(nint query, nint attributes);

    [DllImport(SecurityPath)]
    private static extern int SecItemDelete(nint query);
}
