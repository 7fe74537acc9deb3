using System.Text;
using System.Text.Json;

namespace AlsaFen.Core.Updates;

/// <summary>
/// One build's release notes, shown on the first launch after updating so people see what changed. The
/// data lives in an embedded <c>ReleaseNotes.json</c> and is parsed once, lazily - synchronous I/O off an
/// embedded resource and no disk work.
/// </summary>
public sealed record ReleaseNote(string Version, string Date,
    IReadOnlyList<string> New, IReadOnlyList<string> Improved, IReadOnlyList<string> Fixed)
{
    /// <summary>True when the build shipped no notes - the caller skips the dialog then.</summary>
    public bool IsEmpty => New.Count + Improved.Count + Fixed.Count == 0;

    /// <summary>
    /// The notes as plain text, for the clipboard. Empty sections are left out.
    /// </summary>
    public string PlainText()
    {
        var sb = new StringBuilder();
        foreach (var (heading, items) in Sections)
        {
            if (items.Count == 0) continue;
            // A blank line goes between sections but not before the first one shown.
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(heading).Append('\n');
            foreach (var it in items) sb.Append("• ").Append(it).Append('\n');
        }
        // TrimEnd drops the last item's newline, so a copy ends on text.
        return sb.ToString().TrimEnd();
    }

    /// <summary>The sections in display order - New, Improved then Fixed.</summary>
    public IEnumerable<(string Heading, IReadOnlyList<string> Items)> Sections =>
        new (string, IReadOnlyList<string>)[] { ("New", New), ("Improved", Improved), ("Fixed", Fixed) };
}

/// <summary>The notes the running build ships with, loaded once from an embedded resource.</summary>
public static class ReleaseNotes
{
    /// <summary>
    /// A missing resource gives an empty list, not an exception, so the notes dialog is simply
    /// skipped.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ReleaseNote>> Embedded = new(() =>
    {
        using var s = typeof(ReleaseNotes).Assembly.GetManifestResourceStream("AlsaFen.Core.Updates.ReleaseNotes.json");
        return s is null ? Array.Empty<ReleaseNote>() : Parse(s);
    });

    /// <summary>Every build's notes, newest first. Empty when the embedded data is missing.</summary>
    public static IReadOnlyList<ReleaseNote> All => Embedded.Value;

    /// <summary>
    /// Parse a notes document into an ordered list, newest build first. Entries at or below <c>build 0</c> are
    /// dropped. Tolerant of absent arrays (a build that shipped nothing).
    /// </summary>
    public static IReadOnlyList<ReleaseNote> Parse(Stream json)
    {
        // Property names are matched case-insensitively, so hand-edited casing matches.
        var entries = JsonSerializer.Deserialize<List<Entry>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                      ?? new List<Entry>();
        // Entries with no readable build are dropped before sorting, so a bad version string never
        // shows up in the list.
        return entries
            .Where(e => UpdateService.BuildOf(e.Version) > 0)
            .Select(e => new ReleaseNote(e.Version, e.Date,
                e.New ?? new List<string>(), e.Improved ?? new List<string>(), e.Fixed ?? new List<string>()))
            .OrderByDescending(n => UpdateService.BuildOf(n.Version))
            .ToList();
    }

    /// <summary>
    /// The notes to show after updating to <paramref name="current"/>: every non-empty build past the one the
    /// user last saw, up to and including the current one, or just the current build when nothing was seen
    /// before. Empty when the last seen build is not older than the current one.
    /// </summary>
    public static IReadOnlyList<ReleaseNote> Since(string? lastSeen, string current, IReadOnlyList<ReleaseNote>? notes = null)
    {
        notes ??= All;
        long to = UpdateService.BuildOf(current);
        long from = UpdateService.BuildOf(lastSeen ?? "");
        // A downgrade or a relaunch of the same build shows nothing.
        if (from >= to) return Array.Empty<ReleaseNote>();
        return notes
            .Where(n => !n.IsEmpty)
            .Where(n => { long b = UpdateService.BuildOf(n.Version); return b <= to && (from > 0 ? b > from : b == to); })
            .ToList();
    }

    /// <summary>The notes for one build, or null when the list doesn't mention it.</summary>
    public static ReleaseNote? For(string version, IReadOnlyList<ReleaseNote>? notes = null)
    {
        var source = notes ?? All;
        // Matched by build number, not by string, so two spellings of one build find the same
        // entry.
        return source.FirstOrDefault(n => UpdateService.BuildOf(n.Version) == UpdateService.BuildOf(version));
    }

    /// <summary>
    /// The lists stay nullable so an absent array can be told apart; Parse turns null into an empty
    /// list.
    /// </summary>
    private sealed class Entry
    {
        public string Version { get; set; } = "";
        public string Date { get; set; } = "";
        public List<string>? New { get; set; }
        public List<string>? Improved { get; set; }
        public List<string>? Fixed { get; set; }
    }
}
