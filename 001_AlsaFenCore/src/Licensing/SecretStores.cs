namespace AlsaFen.Core.Licensing;

/// <summary>
/// The platform secret store the license tokens live in: the macOS Keychain or the
/// Windows Credential Manager.
/// </summary>
public static class SecretStores
{
    /// <summary>The service name the tokens are stored under.</summary>
    public const string Service = "GAS Music Studio License";

    /// <summary>Service name older builds used before the rename.</summary>
    public const string LegacyService = "VibeDAW License";

    /// <summary>
    /// The store for this platform, or null when there is none reachable (Linux, or a macOS build
    /// without a signing identity). Reads fall back to the older builds' service name and move
    /// what they find under the current one.
    /// </summary>
    public static ISecretStore? Platform()
    {
        if (OperatingSystem.IsMacOS())
        {
            // Without a Team ID the build could not read its own Keychain items later, so the
            // tokens stay in the file.
            if (!UsesKeychain(MacCodeSignature.TeamId())) return null;
            return new MigratingSecretStore(
                new MacKeychainStore(Service), new MacKeychainStore(LegacyService));
        }
        // Any other platform has no store; the tokens then live in the licence file.
        return OperatingSystem.IsWindows()
            ? new MigratingSecretStore(new WindowsCredentialStore(Service), new WindowsCredentialStore(LegacyService))
            : null;
    }

    /// <summary>
    /// Where this build no longer reads the token from. A Keychain item carries its creator's
    /// signing identity, so a build without a stable signature cannot rely on reading what another
    /// build wrote; such a build keeps the tokens in the file and takes them from the Keychain once.
    /// </summary>
    public static ISecretStore? Retired()
    {
        // Only an unsigned macOS build has a retired store: the current service name, read once to
        // bring tokens into the file.
        if (OperatingSystem.IsMacOS() && !UsesKeychain(MacCodeSignature.TeamId()))
            return new MacKeychainStore(Service);
        return null;
    }

    /// <summary>True when this build can read what it writes: it has a stable signing identity.</summary>
    public static bool UsesKeychain(string? teamId) => !string.IsNullOrEmpty(teamId);
}
