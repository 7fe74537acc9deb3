/*
 * Builds the list of LFO presets and saves new user presets. The list holds a fixed set of factory
 * snapshots, followed by user presets read as JSON from a data directory. The factory presets are
 * built once by a helper that fills in the full parameter map. Loading skips files that fail to
 * parse or hold non-finite values, and saving checks the name and then writes through a temporary
 * file.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// A named LFO parameter snapshot. <see cref="Params" /> maps the LFO's
/// parameter ids to their values.
/// </summary>
public sealed record LfoPreset(
    string Id,
    string Name,
    string Category,
    ImmutableDictionary<string, double> Params);

/// <summary>
/// Factory presets shared by every LFO, plus user-saved snapshots in
/// DataDirectory/Presets/LFO/*.ndlfo.
/// </summary>
public static class LfoPresets
{
    public static string DirectoryPath => Path.Combine(AppPaths.DataDirectory, "Presets", "LFO");

    /// <summary>
    /// The id is the name lowercased with spaces turned into hyphens, so "Sample Hold" becomes
    /// "factory:sample-hold". Every factory preset is tempo-synced, full amount and bipolar, with
    /// zero phase, jitter and offset; only shape, skew, steps, smooth and division differ.
    /// </summary>
    private static LfoPreset Factory(string name, string category, int shape, double skew = 0,
        int steps = 0, double smooth = 0, int division = 3) => new(
        "factory:" + name.ToLowerInvariant().Replace(' ', '-'), name, category,
        new Dictionary<string, double>
        {
            ["shape"] = shape, ["sync"] = 1, ["sync_rate"] = division, ["rate"] = 1, ["amount"] = 1,
            ["phase"] = 0, ["bipolar"] = 1, ["skew"] = skew, ["steps"] = steps, ["jitter"] = 0,
            ["smooth"] = smooth, ["offset"] = 0
        }.ToImmutableDictionary());

    public static IReadOnlyList<LfoPreset> FactoryPresets { get; } =
    [
        Factory("Sine", "Classic", 0), Factory("Triangle", "Classic", 1), Factory("Rise", "Classic", 2),
        Factory("Fall", "Classic", 3), Factory("Square", "Classic", 4), Factory("Sample Hold", "Classic", 5),
        Factory("Smooth Random", "Classic", 6),
        Factory("Soft Duck", "Ducking", 7, 0.45), Factory("Fast Duck", "Ducking", 7, -0.65),
        Factory("Pump", "Ducking", 2, -0.7), Factory("Pulse", "Ducking", 8), Factory("Slow Recovery", "Ducking", 7, 0.8),
        Factory("Stairs", "Steps", 10), Factory("Four Steps", "Steps", 2, steps: 4), Factory("Eight Steps", "Steps", 2, steps: 8),
        Factory("Trance", "Steps", 9), Factory("Ratchet", "Steps", 14), Factory("Stepped Sine", "Steps", 0, steps: 8),
        Factory("Orbit", "Complex", 12), Factory("Orbit Steps", "Complex", 12, steps: 16), Factory("Bounce", "Complex", 11),
        Factory("Cascade", "Complex", 14, 0.7), Factory("Zigzag", "Complex", 1, steps: 12), Factory("Tidal", "Complex", 13, 0.5),
        Factory("Wobble", "Wubs", 13, division: 5), Factory("Wide Wobble", "Wubs", 13, -0.5, division: 4),
        Factory("Double Wub", "Wubs", 9, smooth: 0.35, division: 4), Factory("Growl", "Wubs", 12, division: 6)
    ];

    public static IReadOnlyList<LfoPreset> All()
    {
        var presets = FactoryPresets.ToList();
        if (!Directory.Exists(DirectoryPath)) return presets;
        // Sorting the paths keeps user presets in a stable order after the factory ones.
        foreach (var path in Directory.EnumerateFiles(DirectoryPath, "*.ndlfo").Order())
        {
            try
            {
                var document = JsonSerializer.Deserialize(File.ReadAllText(path), LfoPresetJsonContext.Default.LfoPreset);
                // A file is kept only if it parses to a preset whose parameter map exists and
                // holds only finite values, so a single NaN or infinity drops the whole file. The
                // stored id and category are replaced, and the id is taken from the file name.
                if (document is not null && document.Params is not null &&
                    document.Params.Values.All(double.IsFinite))
                    presets.Add(document with { Id = "user:" + Path.GetFileNameWithoutExtension(path), Category = "User" });
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        }
        return presets;
    }

    public static void Save(string name, ImmutableDictionary<string, double> parameters)
    {
        name = name.Trim();
        // Rejecting empty names, "." and "..", and invalid file-name characters keeps the file
        // name a plain name inside DirectoryPath.
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Invalid preset name.");
        Directory.CreateDirectory(DirectoryPath);
        var path = Path.Combine(DirectoryPath, name + ".ndlfo");
        // The random suffix gives each save its own temporary file beside the target. The move
        // then overwrites any preset of the same name, and the finally block deletes the temporary
        // file if the write or move failed.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(
                new LfoPreset("user:" + name, name, "User", parameters), LfoPresetJsonContext.Default.LfoPreset));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
