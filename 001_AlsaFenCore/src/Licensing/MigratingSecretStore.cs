namespace AlsaFen.Core.Licensing;

/// <summary>
/// Reads from the current store and falls back to an older key, then moves what it found.
/// Writes touch only the current key; deletes remove both, and a refusal on the old key is
/// ignored so it never turns into the device being logged out.
/// </summary>
public sealed class MigratingSecretStore(ISecretStore current, ISecretStore legacy) : ISecretStore
{
    /// <inheritdoc />
    public string Name => current.Name;

    /// <inheritdoc />
    public string? Read(string account)
    {
        // A failure on the current store is not caught and reaches the caller.
        var secret = current.Read(account);
        if (secret is not null) return secret;
        string? old;
        try { old = legacy.Read(account); }
        catch (SecretStoreException) { return null; } // expected denial: nothing to migrate
        if (old is null) return null;
        // Move it under the current name, then drop the old item; failing to drop it is ignored.
        current.Write(account, old);
        try { legacy.Delete(account); } catch (SecretStoreException) { }
        return old;
    }

    /// <inheritdoc />
    public void Write(string account, string secret) => current.Write(account, secret);

    /// <inheritdoc />
    public void Delete(string account)
    {
        // A failure on the current key propagates; only the legacy delete is best effort.
        current.Delete(account);
        try { legacy.Delete(account); } catch (SecretStoreException) { }
    }
}
