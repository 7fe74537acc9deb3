namespace AlsaFen.Core.Licensing;

/// <summary>The keys and server a build is configured with.</summary>
public static class LicenseKeyring
{
    /// <summary>Product id the licensing server expects.</summary>
    public const string ProductId = "daw";

    /// <summary>The default licensing host.</summary>
    public const string DefaultServer = "https://licensing.example";

    /// <summary>Resolves the licensing server, honouring the build override.</summary>
    public static string ServerFromEnvironment() =>
        Environment.GetEnvironmentVariable("VIBEDAW_LICENSE_SERVER") is { Length: > 0 } value
            ? value.TrimEnd('/') : DefaultServer;

    /// <summary>The trusted signing keys; always the embedded production keys.</summary>
    public static IReadOnlyDictionary<string, byte[]> KeysFromEnvironment() => Production;

    /// <summary>
    /// Parses "kid=base64url;…". Used by tests and by a build that points at a test
    /// server; a build with no override keeps the embedded production keys.
    /// </summary>
    internal static IReadOnlyDictionary<string, byte[]> ParseKeys(string? spec)
    {
        // A blank spec keeps the production keys.
        if (string.IsNullOrWhiteSpace(spec)) return Production;
        var parsed = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var part in spec.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = part.IndexOf('=');
            // A part with no '=' or with an empty key id is skipped.
            if (separator <= 0) continue;
            try { parsed[part[..separator]] = Base64Url.Decode(part[(separator + 1)..]); }
            catch (FormatException) { /* a malformed key fails validation, not the app */ }
        }
        // When nothing usable was parsed the production keys are returned, so a bad spec never
        // leaves the build with no trusted keys.
        return parsed.Count > 0 ? parsed : Production;
    }

    /// <summary>Only https, or plain http on a loopback address (local development).</summary>
    public static bool IsAcceptableServer(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    /// <summary>The embedded production signing keys, by key id.</summary>
    public static readonly IReadOnlyDictionary<string, byte[]> Production = new Dictionary<string, byte[]>(StringComparer.Ordinal)
    {
        ["license-1"] = Base64Url.Decode("M4XNhXXGgPSxjmVj93bd7EIgZRWFYiG5ROJQoc1FXqM"),
    };
}
