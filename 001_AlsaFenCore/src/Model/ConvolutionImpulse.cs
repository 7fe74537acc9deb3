namespace AlsaFen.Core.Model;

/// <summary>The convolution reverb's impulse, carried in the device's state.
/// A prefixed reference is one the app ships; any other reference is a path the user chose.</summary>
public static class ConvolutionImpulse
{
    /// <summary>The convolution reverb's device type.</summary>
    public const string Type = "convolution";

    /// <summary>The hybrid reverb's device type. It takes the same state.</summary>
    public const string HybridType = "hybridreverb";

    /// <summary>A reference to one the app ships. An asset lives in its own folder under the app's
    /// data — the model can't name that folder without knowing where it went.</summary>
    public const string FactoryPrefix = "factory:";

    /// <summary>The factory impulse a reverb gets when it hasn't been told to play any other.</summary>
    public const string DefaultReference = FactoryPrefix + "large-hall";

    /// <summary>
    /// Both reverb types read the same state, so every impulse helper treats them alike.
    /// </summary>
    public static bool Is(string type) => type is Type or HybridType;
    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "Factory:" is read as a file path.
    /// </summary>
    public static bool IsFactory(string reference) => reference.StartsWith(FactoryPrefix, StringComparison.Ordinal);

    /// <summary>The factory impulse with this reference's name, or null when it names a file instead.</summary>
    public static Factory? FindFactory(string reference) => IsFactory(reference)
        ? FactorySet.FirstOrDefault(f => f.Id == reference[FactoryPrefix.Length..])
        : null;

    /// <summary>True when <paramref name="path"/> has one of the <see cref="FileExtensions"/>.</summary>
    public static bool IsSupportedFile(string path) => FileExtensions.Contains(
        System.IO.Path.GetExtension(path).ToLowerInvariant());

    /// <summary>The state opens with this magic line, followed by the reference the user named an impulse by
    /// (a path, or a factory name behind <see cref="FactoryPrefix"/>) on one line. Changing it is changing
    /// how every saved reverb reads back: don't.</summary>
    const string Magic = "VDIR1\n";

    /// <summary>
    /// Writes the magic line, the reference, then a newline, as UTF-8.
    /// </summary>
    public static byte[] ToState(string reference)
    {
        // The reference must fit on one line because Reference reads everything after the magic as
        // the reference; an embedded newline would not read back the same.
        if (string.IsNullOrWhiteSpace(reference) || reference.Contains('\n') || reference.Contains('\r'))
            throw new ArgumentException("Impulse reference must be one line.");
        return System.Text.Encoding.UTF8.GetBytes(Magic + reference + "\n");
    }

    /// <summary>
    /// A fresh reverb's state names the large hall factory impulse.
    /// </summary>
    public static byte[] DefaultState() => ToState(DefaultReference);

    /// <summary>The reference the state names — a path, or a <see cref="FactoryPrefix"/> reference — or
    /// null when it's not an impulse blob at all (no magic, nothing after it).</summary>
    public static string? Reference(byte[]? state)
    {
        // A missing state is treated the same as one that isn't an impulse blob.
        if (state is null) return null;
        var text = System.Text.Encoding.UTF8.GetString(state);
        // Blobs from other devices or formats lack the magic and return null rather than being
        // misread as a path.
        if (!text.StartsWith(Magic, StringComparison.Ordinal)) return null;
        // Only trailing line breaks are trimmed, so spaces at the ends of a path survive the round
        // trip.
        var reference = text[Magic.Length..].TrimEnd('\n', '\r');
        // The magic followed only by line breaks names nothing and gives null.
        return reference.Length > 0 ? reference : null;
    }

    /// <summary>The path it names — null when it's not an impulse blob, or when it names a factory
    /// asset instead.</summary>
    public static string? FilePath(string type, byte[]? state) => Is(type) && Reference(state) is { } r && !IsFactory(r) ? r : null;

    /// <summary>The same state with its path mapped through <paramref name="map"/>, or the state
    /// unchanged when there's no impulse path in it or the map leaves it as it was. A factory
    /// reference or malformed blob stays exactly as it was.</summary>
    public static byte[]? Remap(string type, byte[]? state, Func<string, string> map)
    {
        // Factory references, non-reverb types and malformed blobs all give no path here, which is
        // why they pass through untouched.
        var path = FilePath(type, state);
        if (path is null) return state;
        var mapped = map(path);
        // When the map returns the same path, the original array is returned rather than a
        // re-encoded copy.
        return mapped != path ? ToState(mapped) : state;
    }

    /// <summary>What to call a saved impulse reference — the factory impulse's proper name for one, else
    /// its file name without the extension.</summary>
    public static string DisplayName(string reference) => FindFactory(reference)?.Name
        ?? System.IO.Path.GetFileNameWithoutExtension(reference);

    /// <summary>The impulses the app ships, in the order they're offered.</summary>
    public static IReadOnlyList<Factory> FactorySet { get; } =
    [
        new("small-room", "Small Room", "Rooms", 2),
        new("medium-room", "Medium Room", "Rooms", 2),
        new("chamber", "Chamber", "Rooms", 2),
        new("large-hall", "Large Hall", "Halls", 2),
        new("concert-hall", "Concert Hall (True Stereo)", "Halls", 4),
        new("cathedral", "Cathedral", "Halls", 2),
        new("bright-plate", "Bright Plate", "Plates", 2),
        new("dark-plate", "Dark Plate", "Plates", 2),
        new("spring", "Spring", "Springs", 2),
        new("twin-spring", "Twin Spring", "Springs", 2),
    ];

    /// <summary>One impulse the app ships: its name on disk and in the menu, and where it's filed.</summary>
    public sealed record Factory(string Id, string Name, string Category, int Channels)
    {
        /// <summary>The reference that names it — what a reverb holds once one is picked.</summary>
        public string Reference => FactoryPrefix + Id;
    }

    /// <summary>The file types an impulse can be loaded from.</summary>
    public static IReadOnlyList<string> FileExtensions { get; } =
        [".wav", ".aif", ".aiff", ".flac", ".mp3", ".ogg"];
}
