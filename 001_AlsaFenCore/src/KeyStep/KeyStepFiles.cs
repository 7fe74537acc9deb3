/*
 * Converts controller settings and saved patterns between in-memory values and two text formats.
 * Settings are written as pairs of lines in a fixed id order. They are read back in those pairs
 * and checked against the global parameter table. Patterns go to a JSON document with a format
 * tag, a version, and one entry per pattern holding its slot text, named settings, per-step note
 * triples and the base64 blob. Reading starts each pattern from its blob when one is present, then
 * lays the named settings over it. Slot and ParseSlot convert between zero-based indexes and the
 * bank-pattern text used in entries.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.KeyStep;

/// <summary>
/// Reading and writing controller settings and pattern files.
/// Settings files are plain “<c>id_64⏎value⏎</c>” text. Patterns are JSON, and the packed
/// pattern blob (<see cref="KeyStepPattern.FromBlob"/>) rides along for the values that have
/// no names.
/// </summary>
public static class KeyStepFiles
{
    public const string SettingsExtension = ".keystep2_ds";
    public const string PatternExtension = ".kspattern";
    /// <summary>
    /// ReadPatterns rejects any document whose root "format" value differs from this tag.
    /// </summary>
    private const string PatternFormat = "gas-keystep-patterns";

    // ------------------------------------------------------------------
    // Settings (.keystep2_ds)
    // ------------------------------------------------------------------

    /// <summary>The device settings file — “<c>id_64⏎value⏎</c>”, in the settings file order.</summary>
    public static string WriteSettings(IReadOnlyDictionary<int, int> settings)
    {
        var builder = new StringBuilder();
        // Output order comes from SettingsFileOrder, not from the dictionary, so ids missing from
        // that order are never written.
        foreach (var id in KeyStepParameters.SettingsFileOrder)
        {
            if (!settings.TryGetValue(id, out var value)) continue;
            // For example, id 12 with value 3 becomes the two lines "12_64" and "3".
            builder.Append(id.ToString(CultureInfo.InvariantCulture)).Append("_64\n")
                .Append(value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>Reads a settings file. Parameters that are unknown or unlabeled here are
    /// skipped rather than guessed; a value out of a known parameter’s range is an error.</summary>
    public static Dictionary<int, int> ReadSettings(string text)
    {
        // Blank lines are dropped and entries trimmed, so CRLF endings still pair up; an odd count
        // means a key without its value.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0 || lines.Length % 2 != 0)
            throw new FormatException("Not a KeyStep device settings file.");
        var result = new Dictionary<int, int>();
        for (var i = 0; i < lines.Length; i += 2)
        {
            var key = lines[i];
            var separator = key.IndexOf('_');
            // A key with no underscore, or one starting with it, is rejected, and the text after
            // the underscore is not checked. NumberStyles.None refuses signs and spaces, so
            // negative values fail here.
            if (separator <= 0
                || !int.TryParse(key.AsSpan(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                || !int.TryParse(lines[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var value))
                throw new FormatException($"Bad line “{key}” in the KeyStep settings file.");
            var parameter = KeyStepParameters.Global.FirstOrDefault(p => p.Id == id);
            if (parameter is null || parameter.Unlabeled) continue;     // not one we know
            // Only the upper bound needs a check, because the parse above cannot yield a negative
            // value.
            if (value >= parameter.Count)
                throw new FormatException($"{parameter.Name}: value {value} is out of range.");
            // If an id appears twice, the later value wins.
            result[id] = value;
        }
        return result;
    }

    // ------------------------------------------------------------------
    // Patterns (.kspattern)
    // ------------------------------------------------------------------

    /// <summary>Patterns as JSON, with their slot numbers. The packed blob is included so
    /// nothing the named table doesn’t cover is lost, and each parameter is written under its
    /// key.</summary>
    public static string WritePatterns(IEnumerable<(int Slot, KeyStepPattern Pattern)> patterns)
    {
        var entries = new JsonArray();
        foreach (var (slot, pattern) in patterns)
        {
            var settings = new JsonObject();
            // Only parameters the pattern actually holds are written, each under its key as text
            // from Format.
            foreach (var parameter in KeyStepParameters.Pattern)
                if (pattern.Settings.TryGetValue(parameter.Id, out var value))
                    settings[parameter.Key] = parameter.Format(value);
            var steps = new JsonArray();
            for (var s = 0; s < pattern.Length; s++)
                steps.Add(new JsonArray([..pattern.Notes(s).Select(n => (JsonNode)new JsonArray(n.Pitch, n.Velocity, n.Length))]));
            entries.Add(new JsonObject
            {
                ["slot"] = Slot(slot),
                ["settings"] = settings,
                ["steps"] = steps,
                ["blob"] = Convert.ToBase64String(pattern.ToBlob()),
            });
        }
        return new JsonObject { ["format"] = PatternFormat, ["version"] = 1, ["patterns"] = entries }
            .ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public static List<(int Slot, KeyStepPattern Pattern)> ReadPatterns(string json)
    {
        JsonNode? root;
        // JSON errors are rethrown as FormatException, so callers handle one exception type for
        // any bad file.
        try { root = JsonNode.Parse(json); }
        catch (JsonException ex) { throw new FormatException("Not a KeyStep pattern file: " + ex.Message); }
        if (root?["format"]?.GetValue<string>() != PatternFormat || root["patterns"] is not JsonArray entries)
            throw new FormatException("Not a KeyStep pattern file.");

        var result = new List<(int, KeyStepPattern)>();
        foreach (var node in entries)
        {
            // Null array entries are skipped rather than failing the whole file.
            if (node is null) continue;
            var blob = node["blob"]?.GetValue<string>();
            // The blob, when present, supplies every value the named table does not cover; without
            // it the pattern starts from Init.
            var pattern = blob is not null ? KeyStepPattern.FromBlob(Convert.FromBase64String(blob)) : KeyStepPattern.Init();
            // Named settings override the blob's values; unknown keys and unparsable text are
            // ignored.
            if (node["settings"] is JsonObject settings)
                foreach (var (key, value) in settings)
                {
                    var parameter = KeyStepParameters.FindPattern(key);
                    var reading = value?.GetValue<string>();
                    if (parameter is not null && reading is not null && parameter.TryParse(reading, out var raw))
                        pattern.Settings[parameter.Id] = raw;
                }
            // The steps array is read only when there is no blob, and at most 64 steps. A step
            // that is not an array clears that step, and each note needs three integers.
            if (node["steps"] is JsonArray steps && node["blob"] is null)
                for (var s = 0; s < steps.Count && s < 64; s++)
                    pattern.SetNotes(s, (steps[s] as JsonArray ?? new JsonArray()).OfType<JsonArray>().Select(n =>
                        new KeyStepNote(n[0]!.GetValue<int>(), n[1]!.GetValue<int>(), n[2]!.GetValue<int>())));
            // An entry without a slot lands in slot "1-1", index 0.
            result.Add((ParseSlot(node["slot"]?.GetValue<string>() ?? "1-1"), pattern));
        }
        return result;
    }

    /// <summary>A zero‑based slot index as the “1‑1 … 4‑16” bank‑pattern form.</summary>
    public static string Slot(int index) => $"{index / 16 + 1}-{index % 16 + 1}";

    /// <summary>Accepts “2‑5”, “2/5”, “2.5”, or a bare zero‑based index.</summary>
    public static int ParseSlot(string slot)
    {
        var parts = slot.Split('-', '/', '.');
        // For example "2-5" gives (2 − 1) × 16 + (5 − 1) = 20.
        if (parts.Length == 2 && int.TryParse(parts[0], out var bank) && int.TryParse(parts[1], out var pattern)
            && bank is >= 1 and <= 4 && pattern is >= 1 and <= 16)
            return (bank - 1) * 16 + (pattern - 1);
        // A bare number must already be zero-based, 0 to 63.
        if (parts.Length == 1 && int.TryParse(parts[0], out var index) && index is >= 0 and < 64)
            return index;
        throw new FormatException($"Pattern slot “{slot}” must be bank-pattern, e.g. 1-1 … 4-16.");
    }
}
