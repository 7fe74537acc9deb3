namespace AlsaFen.Core.Licensing;

/// <summary>Raised when the platform secret store cannot be reached or refused.</summary>
public sealed class SecretStoreException(string message) : Exception(message);

/// <summary>
/// Process-local storage, used by tests; never persisted.
/// </summary>
public sealed class MemorySecretStore : ISecretStore
{
    /// <summary>
    /// Every access locks the dictionary, so tests may use one instance from several threads.
    /// </summary>
    private readonly Dictionary<string, string> _secrets = [];

    /// <inheritdoc />
    public string Name => "Memory";

    /// <inheritdoc />
    public string? Read(string account) { lock (_secrets) return _secrets.GetValueOrDefault(account); }

    /// <inheritdoc />
    public void Write(string account, string secret) { lock (_secrets) _secrets[account] = secret; }

    /// <inheritdoc />
    public void Delete(string account) { lock (_secrets) _secrets.Remove(account); }
}
