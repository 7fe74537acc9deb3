namespace AlsaFen.Core.Licensing;

/// <summary>Holds the one long-lived secret per install — the token returned by activation, the one the
/// seat holds.
///
/// <para>Callers are responsible for propagating the <see cref="InvalidOperationException"/> any
/// implementation raises when its native store is unusable, and for distinguishing absent ("" from
/// <see cref="Read"/>) from unavailable (throw). Conflating the two would silently hide store-break bugs in
/// production.</para></summary>
public interface ISecretStore
{
    /// <summary>Identifies the store in logs, errors, and activation breadcrumbs.</summary>
    string Name { get; }

    /// <summary>Returns the stored secret for <paramref name="account"/> or "" when absent. THROWS
    /// <see cref="InvalidOperationException"/> when the store itself is unusable. Callers must catch the throw
    /// and distinguish from absent — conflating the two silently hides store-break bugs.</summary>
    string Read(string account);

    /// <summary>Stores or replaces the secret for <paramref name="account"/>. Throws
    /// <see cref="InvalidOperationException"/> when the store itself is unusable.</summary>
    void Write(string account, string secret);

    /// <summary>Removes the secret stored for <paramref name="account"/>. Idempotent: deleting an
    /// absent account is NOT an error.</summary>
    void Delete(string account);
}
