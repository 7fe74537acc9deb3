using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace AlsaFen.App.Infrastructure;

/// <summary>
/// Runtime interface translation from English. Catalogs live in
/// <c>Assets/Localization/{language}.json</c> and map English source text to its
/// translation, with <c>{0}</c>/<c>{1}</c> placeholders for variable parts.
/// <para>
/// Translation is a no-op while the language is English. In another language a global
/// hook translates every <see cref="TextBlock"/> text and window title as it is set; the
/// original text is remembered per block, so marking a block with the attached
/// <see cref="RawProperty"/> afterwards restores it. Strings with no catalog entry pass
/// through unchanged.
/// </para>
/// </summary>
public static class Localization
{
    public const string English = "en";

    /// <summary>Supported languages: ISO code and its endonym (languages name themselves).</summary>
    public static readonly string[] Languages = ["en", "ru"];

    public static readonly string[] LanguageLabels = ["English", "Русский"];

    /// <summary>
    /// Opts a <see cref="TextBlock"/> (and, inherited, its descendants) out of
    /// translation, showing its content literally. Used where user content may
    /// coincide with a UI string.
    /// </summary>
    public static readonly AttachedProperty<bool> RawProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Raw", typeof(Localization), false, inherits: true);

    public static bool GetRaw(Control control) => control.GetValue(RawProperty);

    public static void SetRaw(Control control, bool value) => control.SetValue(RawProperty, value);

    public static bool IsActive => Language != English;

    public static string Language { get; private set; } = English;

    /// <summary>
    /// Exact English strings, case-sensitive: short UI labels ("OK", "meter", …) must
    /// not capture unrelated text that happens to contain them.
    /// </summary>
    private static Dictionary<string, string> _exact = new(StringComparer.Ordinal);

    /// <summary>
    /// Patterns keyed by the first <see cref="PrefixLength"/> characters of their leading
    /// literal, so <see cref="MatchPatterns"/> tries only those sharing the text's first
    /// characters. Patterns are tried in catalog order.
    /// </summary>
    private static Dictionary<string, List<Pattern>> _byPrefix = new(StringComparer.Ordinal);

    /// <summary>Patterns whose leading literal is shorter than <see cref="PrefixLength"/>.</summary>
    private static List<Pattern> _general = [];

    /// <summary>Literal-prefix index width; see <see cref="_byPrefix"/>.</summary>
    private const int PrefixLength = 3;

    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);
    private static bool _hooked;
    [ThreadStatic]
    private static bool _setting;

    private static readonly ConditionalWeakTable<TextBlock, string> Originals = new();

    /// <summary>Switches the interface language, loading its catalog from the application assets.</summary>
    public static void Use(string language)
    {
        // Unsupported codes fall back to English. A repeat call returns early only when the
        // language is English or its catalog already holds exact entries, so a non-English
        // language whose earlier load failed is tried again.
        language = Languages.Contains(language) ? language : English;
        if (language == Language && (language == English || _exact.Count > 0))
            return;

        if (language == English)
        {
            Load(English, null);
            return;
        }

        try
        {
            // Avalonia asset URIs use the application assembly's NAME (the csproj's
            // <AssemblyName>), not this class's namespace (which is AlsaFen.App.*).
            using var stream = AssetLoader.Open(new Uri(
                $"avares://GASMusicStudio/Assets/Localization/{language}.json"));
            // A catalog whose JSON root is not an object makes the deserializer throw
            // JsonException, which the filter below catches.
            var catalog = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(stream);
            Load(language, catalog);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            System.Diagnostics.Trace.WriteLine($"Localization {language}: {ex.Message}");
            // Any failure to open or parse the catalog resets to English and skips Hook, leaving
            // translation off instead of half-loaded.
            Load(English, null);
            return;
        }
        Hook();
    }

    /// <summary>Installs a catalog that was parsed elsewhere.</summary>
    public static void UseCatalog(string language, IReadOnlyDictionary<string, string> catalog)
    {
        // Values are wrapped back into JSON elements so that Load applies the same filtering to
        // both sources. Hook is installed only for a non-English language.
        Load(language, catalog.ToDictionary(p => p.Key,
            p => JsonSerializer.SerializeToElement(p.Value)));
        if (language != English)
            Hook();
    }

    /// <summary>
    /// Catalog keys are English source strings; <c>{0}</c>/<c>{1}</c> placeholders mark
    /// variable text. Keys without placeholders are exact lookups, the rest compile to patterns.
    /// </summary>
    private static void Load(string language, Dictionary<string, JsonElement>? catalog)
    {
        var exact = new Dictionary<string, string>(StringComparer.Ordinal);
        var byPrefix = new Dictionary<string, List<Pattern>>(StringComparer.Ordinal);
        var general = new List<Pattern>();

        foreach (var (en, element) in catalog ?? [])
        {
            // Entries that are not non-empty strings are skipped, so null, numbers and "" never
            // replace the English text.
            if (element.ValueKind != JsonValueKind.String || element.GetString() is not { Length: > 0 } ru)
                continue; // absent entry — leave the string untranslated

            // Identities that contain holes are kept, because a pattern still translates its hole
            // values recursively.
            if (ru == en && !HolePattern.IsMatch(en))
                continue; // an identity without holes is a no-op

            if (!HolePattern.IsMatch(en))
            {
                exact[en] = ru;
                continue;
            }

            if (Compile(en, ru) is not { } pattern)
                continue;

            // Example: for "Track {0} of {1}" the prefix is "Track ", so the pattern is indexed
            // under "Tra". A key such as "{0} dB" has an empty prefix and goes to the general
            // list.
            var prefix = en[..en.IndexOf('{')]; // literal text before the first hole
            if (prefix.Length >= PrefixLength)
            {
                var key = prefix[..PrefixLength];
                if (!byPrefix.TryGetValue(key, out var group))
                    byPrefix[key] = group = [];
                group.Add(pattern);
            }
            else
            {
                general.Add(pattern);
            }
        }

        // Each collection is built locally and then swapped in by reference, so a concurrent
        // reader sees either the old set or the new one. The cache is cleared because its entries
        // belong to the previous catalog.
        _exact = exact;
        _byPrefix = byPrefix;
        _general = general;
        Cache.Clear();
        Language = language;
    }

    private sealed record Pattern(Regex Match, string Translation, string Anchor);

    /// <summary>
    /// Turns an English template into an anchored regex: each <c>{N}</c> becomes the
    /// non-greedy named group <c>hN</c>, literal text is escaped. Templates repeating a
    /// placeholder or lacking a literal run of two characters yield null.
    /// </summary>
    private static Pattern? Compile(string en, string ru)
    {
        var regex = new StringBuilder(@"^");
        var anchor = ""; // longest literal run
        var literalStart = 0;
        var seen = new List<int>();

        foreach (Match hole in HolePattern.Matches(en))
        {
            // Example: "Track {0} of {1}" gives literals "Track ", " of " and "", so the anchor is
            // "Track " and the regex is ^Track\ (?<h0>.+?)\ of\ (?<h1>.+?)$.
            var literal = en[literalStart..hole.Index];
            if (literal.Length > anchor.Length)
                anchor = literal;
            regex.Append(Regex.Escape(literal));
            // HolePattern admits only digits between the braces, so this parse fails only when the
            // number does not fit in an int.
            var index = int.Parse(hole.Value[1..^1], CultureInfo.InvariantCulture);
            if (seen.Contains(index))
                return null; // one group name per placeholder, or Regex construction throws
            seen.Add(index);
            regex.Append("(?<h").Append(index).Append(">.+?)");
            literalStart = hole.Index + hole.Length;
        }
        var tail = en[literalStart..];
        if (tail.Length > anchor.Length)
            anchor = tail;
        // An anchor of fewer than two characters cannot act as a prefilter (it would
        // admit nearly every text), so such a pattern is skipped.
        if (anchor.Trim().Length < 2)
            return null;

        regex.Append(Regex.Escape(tail)).Append('$');
        return new Pattern(new Regex(regex.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
            ru, anchor);
    }

    private static readonly Regex HolePattern = new(@"\{\d+\}", RegexOptions.Compiled);

    /// <summary>Translates a string; unknown strings pass through.</summary>
    public static string T(string text) => TranslateCore(text, 0);

    /// <summary>Null-tolerant <see cref="T(string)"/> for lookups over content maps.</summary>
    public static string? TOrNull(string? text) => text is null ? null : TranslateCore(text, 0);

    private static string TranslateCore(string text, int depth)
    {
        // Strings shorter than two characters, or without two adjacent ASCII letters, cannot be
        // English UI text worth a lookup, so they skip every dictionary and regex.
        if (!IsActive || text.Length < 2 || !HasLatinWord(text))
            return text;

        // Exact hits are answered before the cache and are never stored in it.
        if (_exact.TryGetValue(text, out var exact))
            return exact;
        if (Cache.TryGetValue(text, out var cached))
            return cached;

        // Lookups run in a fixed order: patterns first, then the trimmed exact key, then the
        // all-caps variants. Misses are cached as the text itself, so repeated unknown strings
        // cost a single lookup.
        var translated = MatchPatterns(text, depth) ?? TrimmedLookup(text) ?? CapitalsLookup(text) ?? text;
        // The whole cache is dropped once it reaches the limit, rather than evicting entries,
        // which bounds its memory.
        if (Cache.Count >= CacheLimit)
            Cache.Clear();
        Cache[text] = translated;
        return translated;
    }

    private const int CacheLimit = 20_000;

    /// <summary>
    /// Looks the text up without its surrounding whitespace and keeps that whitespace
    /// around the translation.
    /// </summary>
    private static string? TrimmedLookup(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length != text.Length && _exact.TryGetValue(trimmed, out var exact))
        {
            // After Trim the trimmed text first appears at the end of the leading whitespace, so
            // this index splits the original into prefix, core and suffix.
            var at = text.IndexOf(trimmed, StringComparison.Ordinal);
            return text[..at] + exact + text[(at + trimmed.Length)..];
        }
        return null;
    }

    /// <summary>
    /// Looks uppercase text up as sentence case and as title case, returning the
    /// translation in uppercase.
    /// </summary>
    private static string? CapitalsLookup(string text)
    {
        if (text != text.ToUpperInvariant())
            return null;
        var lower = text.ToLowerInvariant();
        var firstUpper = char.ToUpperInvariant(lower[0]) + lower[1..];
        // Splitting on single spaces keeps empty words from runs of spaces, so the spacing
        // survives the Join.
        var perWord = string.Join(' ', lower.Split(' ').Select(w =>
            w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
        foreach (var variant in new[] { firstUpper, perWord })
            if (_exact.TryGetValue(variant, out var upper))
                return upper.ToUpper(CultureInfo.GetCultureInfo("ru"));
        return null;
    }

    private static string? MatchPatterns(string text, int depth)
    {
        if (depth > 2)
            return null; // hole text that round trips back into a pattern would recurse unboundedly

        // Patterns stored under a prefix key can only match text that begins with the same three
        // characters, so only that group is tried.
        if (text.Length >= PrefixLength && _byPrefix.TryGetValue(text[..PrefixLength], out var candidates))
            foreach (var pattern in candidates)
                if (Apply(pattern, text, depth) is { } done)
                    return done;
        // Patterns with a short leading literal are prefiltered by their anchor.
        foreach (var pattern in _general)
            if (text.Contains(pattern.Anchor, StringComparison.Ordinal) &&
                Apply(pattern, text, depth) is { } done)
                return done;
        return null;
    }

    private static string? Apply(Pattern pattern, string text, int depth)
    {
        var m = pattern.Match.Match(text);
        if (!m.Success)
            return null;
        return HolePattern.Replace(pattern.Translation, hole =>
        {
            var group = m.Groups["h" + hole.Value[1..^1]];
            // Each captured hole value is translated in turn, one level deeper. A placeholder in
            // the translation with no matching group is left as written.
            return group.Success ? TranslateCore(group.Value, depth + 1) : hole.Value;
        });
    }

    /// <summary>True when the text holds two adjacent ASCII letters.</summary>
    private static bool HasLatinWord(string text)
    {
        for (var i = 1; i < text.Length; i++)
            if (char.IsAsciiLetter(text[i]) && char.IsAsciiLetter(text[i - 1]))
                return true;
        return false;
    }

    /// <summary>
    /// Installs the class handlers once: every TextBlock text and window title is
    /// translated as it is set, and marking a block Raw restores its original text.
    /// </summary>
    private static void Hook()
    {
        if (_hooked)
            return;
        _hooked = true;

        TextBlock.TextProperty.Changed.AddClassHandler<TextBlock>((block, e) =>
        {
            // The _setting flag stops the handler from reacting to its own SetCurrentValue. The
            // flag is per thread, so other threads are not blocked.
            if (_setting || e.NewValue is not string text || text.Length <= 1 || block.GetValue(RawProperty))
                return;
            var translated = T(text);
            if (ReferenceEquals(translated, text) || translated == text)
                return;
            _setting = true;
            try { block.SetCurrentValue(TextBlock.TextProperty, translated); }
            finally { _setting = false; }
            // The English text is kept only when a translation was applied, so the Raw handler can
            // restore it later. The weak table does not keep the block alive.
            Originals.AddOrUpdate(block, text);
        });

        RawProperty.Changed.AddClassHandler<TextBlock>((block, e) =>
        {
            if (e.NewValue is not true || !Originals.TryGetValue(block, out var original))
                return;
            Originals.Remove(block);
            // If the current text no longer equals the translation of the stored original, it was
            // replaced after translation and is left as it is.
            if (block.Text != T(original))
                return; // changed since we translated it (a real bind)
            _setting = true;
            try { block.SetCurrentValue(TextBlock.TextProperty, original); }
            finally { _setting = false; }
        });

        Window.TitleProperty.Changed.AddClassHandler<Window>((window, e) =>
        {
            if (_setting || e.NewValue is not string title || title.Length <= 1)
                return;
            var translated = T(title);
            if (translated == title)
                return;
            _setting = true;
            try { window.SetCurrentValue(Window.TitleProperty, translated); }
            finally { _setting = false; }
        });
    }
}
