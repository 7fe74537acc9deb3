/*
 * Describes a loudness meter device: the index layout of its output array, a list of loudness
 * targets, a text state blob that stores only a reference audio file path, and display helpers.
 * ToState, ReferencePath, FilePath and Remap share one header-plus-path format, and Remap rebuilds
 * the blob through ToState.
 */
using System.Globalization;

namespace AlsaFen.Core.Model;

/// <summary>ITU/EBU mode and target layout shared by projects, UI and audio.</summary>
public static class LoudnessMeterLayout
{
    public const string Type = "loudnessmeter";
    private const string Magic = "VDLM1\n";

    /// <summary>
    /// There are twelve reading slots per block, so the input block covers 0 to 11 and the
    /// reference block, starting at Reference, covers 12 to 23.
    /// </summary>
    public const int Momentary = 0, ShortTerm = 1, Integrated = 2, Range = 3, TruePeak = 4;
    public const int PeakLeft = 5, PeakRight = 6, Correlation = 7, Width = 8, Balance = 9;
    public const int MaxMomentary = 10, MaxShortTerm = 11, Readings = 12;
    public const int Input = 0, Reference = 12;
    public const int Status = 24;
    public const int RefIntegrated = 25, RefRange = 26, RefTruePeak = 27;
    public const int RefLength = 28, RefPosition = 29, RefGain = 30, Listen = 31;
    /// <summary>
    /// The scope points start at Scope and number 256, so OutputCount is 33 + 256 = 289.
    /// </summary>
    public const int ScopeHead = 32, Scope = 33, ScopePoints = 256;
    public const int OutputCount = Scope + ScopePoints;

    public sealed record Target(string Name, double Lufs, double TruePeak, string Use);

    public static IReadOnlyList<Target> Targets { get; } =
    [
        new("Streaming", -14, -1, "Spotify, YouTube, Tidal, Amazon Music"),
        new("Apple Music", -16, -1, "Apple Music, Sound Check"),
        new("Podcast", -16, -1, "Spoken word, audiobooks"),
        new("Loud Master", -9, -0.3, "Loud pop / EDM masters, CD"),
        new("Club", -6, -0.1, "DJ promos and club play"),
        new("EBU R128", -23, -1, "European broadcast"),
        new("ATSC A/85", -24, -2, "US broadcast")
    ];

    /// <summary>The file reader decoders; the audio thread only sees finished samples.</summary>
    public static IReadOnlyList<string> FileExtensions { get; } =
        [".wav", ".aif", ".aiff", ".flac", ".mp3", ".ogg"];

    public static Target TargetAt(double value)
        => Targets[Math.Clamp((int)Math.Round(value), 0, Targets.Count - 1)];

    public static bool Is(string type) => type == Type;

    /// <summary>Decoded formats the disk thread can read.</summary>
    public static bool IsSupportedFile(string path)
        => FileExtensions.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant());

    /// <summary>The durable reference path. Other state belongs to this codec, not the project.</summary>
    public static byte[] ToState(string path)
    {
        // A null path is stored as empty, which ReferencePath later reads back as null.
        path ??= "";
        if (path.Contains('\n') || path.Contains('\r')) throw new ArgumentException("The reference path must be one line.");
        return System.Text.Encoding.UTF8.GetBytes(Magic + path + "\n");
    }

    public static string? ReferencePath(byte[]? state)
    {
        if (state is null) return null;
        var text = System.Text.Encoding.UTF8.GetString(state);
        if (!text.StartsWith(Magic, StringComparison.Ordinal)) return null;
        // Everything after the header, minus trailing line breaks, is the path.
        var path = text[Magic.Length..].TrimEnd('\n', '\r');
        return path.Length == 0 ? null : path;
    }

    public static string? FilePath(string type, byte[]? state) => Is(type) ? ReferencePath(state) : null;

    public static byte[] Remap(string type, byte[] state, Func<string, string> map)
    {
        var old = FilePath(type, state);
        if (old is null) return state;
        var path = map(old);
        // The blob holds nothing but the path, so rebuilding it through ToState loses no state.
        return path == old ? state : ToState(path);
    }

    public static string Format(double lufs, string format = "0.0")
        => double.IsFinite(lufs) && lufs > -70
            ? lufs.ToString(format, CultureInfo.InvariantCulture).Replace('-', '−')
            : "—";

    /// <summary>Reference analysis outside the audio thread.</summary>
    public enum ReferenceStatus : int { None, Loading, Loaded, Failed }
}
