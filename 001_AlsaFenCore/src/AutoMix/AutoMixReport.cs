/*
 * Builds the Auto Mix report as one HTML string with its own inline style, so the page needs no
 * other files. Html appends every section, in a fixed order, to a single StringBuilder. The T, E
 * and N helpers keep numbers culture-invariant, text HTML-encoded and non-finite values shown as a
 * dash. Svg draws the spectrum chart and places frequencies on a log axis with FrequencyX. When
 * the analysis is stale, its score, findings and resolved items are all held back, and each
 * optional argument adds its section only when it is non-null and non-empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// The Auto Mix report: one self-contained HTML page with the mix's measurements, its tone
/// against the reference, the Mix Space scene, the analyses so far, what was accepted, the
/// open suggestions with the score, the tracks, the parts, the log and the changes.
/// </summary>
public static class AutoMixReport
{
    public const string Extension = ".html";

    /// <summary>
    /// The chart's viewBox width and height; Y in Svg keeps plotted points between 10 and 200 of
    /// this 220 height.
    /// </summary>
    private const double W = 880, Hh = 220;

    /// <summary>
    /// Formats interpolated values with the invariant culture, so decimals keep a '.' on any
    /// machine, which the SVG coordinates need.
    /// </summary>
    private static string T(FormattableString s) =>
        s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A null text becomes an empty string instead of failing in the encoder.
    /// </summary>
    private static string E(string text) =>
        System.Net.WebUtility.HtmlEncode(text ?? "");

    /// <summary>
    /// NaN and infinities print as an em dash; any hyphen becomes the true minus sign, so -14.2
    /// shows as "−14.2".
    /// </summary>
    private static string N(double v, string format = "0.0") =>
        double.IsFinite(v) ? v.ToString(format, CultureInfo.InvariantCulture).Replace("-", "−") : "—";

    /// <summary>
    /// Every value other than New and Worse reads "better".
    /// </summary>
    public static string ChangeLabel(AutoMixChange change) => change switch
    {
        AutoMixChange.New   => "new",
        AutoMixChange.Worse => "worse",
        _                   => "better",
    };

    /// <summary>
    /// Returns the whole page; history, scene, notes, log, parts and changes are optional and their
    /// sections are left out when absent.
    /// </summary>
    public static string Html(AutoMixAnalysis analysis,
        IReadOnlyList<AutoMixAccepted> accepted,
        string projectName, string version, DateTime when,
        IReadOnlyList<DawSession.AutoMixHeard>? history = null,
        string? sceneSvg = null,
        IReadOnlyDictionary<string, string>? notes = null,
        IReadOnlyList<string>? log = null,
        IReadOnlyList<DawSession.PartRow>? parts = null,
        IReadOnlyList<DawSession.LogChange>? changes = null)
    {
        var l  = analysis.Listening;
        // The "At the start" column is the first accepted step's Before reading; with nothing
        // accepted it is the current mix, so both columns match.
        var fm = accepted.Count > 0 ? accepted[0].Before : l.Mix;
        var b  = new StringBuilder();

        // Adds the reference cell only when a reference exists, so each row has as many cells as
        // the header built below; a missing reference value shows a dash.
        void Row(string name, double from, double now, double? reference, string unit)
        {
            b.Append(T($"<tr><td>{name}</td><td class=\"n\">{N(from, "0.0")} {unit}</td>") +
                       T($"<td class=\"n\">{N(now, "0.0")} {unit}</td>"));
            if (l.Reference is not null)
                b.Append($"<td class=\"n\">{(reference is { } r ? N(r, "0.0") + " " + unit : "—")}</td>");
            b.Append("</tr>");
        }

        b.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">" +
                 "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        b.Append(T($"<title>Auto Mix report — {E(projectName)}</title>"));
        // Colours are CSS variables, with a dark-scheme override block, so the page follows the
        // reader's light or dark setting.
        b.Append("""
            <style>
            :root{--bg:#fff;--fg:#1d1f22;--dim:#6b7078;--line:#e3e5e8;--accent:#1f8fbf;--warn:#c2410c;--card:#f6f7f8}
            @media (prefers-color-scheme:dark){:root{--bg:#18191b;--fg:#e8e9ea;--dim:#9aa0a6;--line:#2c2e31;--accent:#4ab0e8;--warn:#f08a5d;--card:#202225}}
            body{margin:0;background:var(--bg);color:var(--fg);font:14px/1.45 -apple-system,Segoe UI,Inter,sans-serif}
            main{max-width:920px;margin:0 auto;padding:24px 16px}
            h1{font-size:22px;margin:0 0 4px}h2{font-size:16px;margin:28px 0 8px}
            .dim{color:var(--dim)}.note{margin-top:4px;font-style:italic}table{border-collapse:collapse;width:100%}
            th,td{text-align:left;padding:5px 8px;border-bottom:1px solid var(--line);vertical-align:top}th{color:var(--dim);font-weight:600}
            td.n{text-align:right;font-variant-numeric:tabular-nums}.card{background:var(--card);border-radius:6px;padding:10px 12px;margin:8px 0}
            .card b{display:block;margin-bottom:2px}.warn{color:var(--warn)}svg{width:100%;height:auto;background:var(--card);border-radius:6px}
            </style></head><body><main>
            """);

        // A stale analysis adds a warning next to the date, version and template.
        b.Append(T($"<h1>Auto Mix report — {E(projectName)}</h1>") +
                   T($"<div class=\"dim\">{E(when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))}") +
                   T($" · GAS Music Studio {E(version)} · template {E(analysis.TemplateId)}") +
                   (analysis.Stale ? " · <span class=\"warn\">the project changed since this analysis</span>" : "") +
                   "</div>");

        b.Append("<h2>The mix</h2><table><tr><th></th><th>At the start</th><th>Now</th>");
        if (l.Reference is { } rf) b.Append(T($"<th>{E(rf.Name)}</th>"));
        b.Append("</tr>");
        Row("Loudness",        fm.Lufs,           l.Mix.Lufs,           l.Reference?.Lufs,           "LUFS");
        Row("True peak",       fm.TruePeakDb,     l.Mix.TruePeakDb,     l.Reference?.TruePeakDb,     "dBTP");
        Row("Loudness range",  fm.LoudnessRange,  l.Mix.LoudnessRange,  l.Reference?.Lra,            "LU");
        // Correlation has no starting value, so its first cell is always a dash.
        b.Append(T($"<tr><td>Correlation</td><td class=\"n\">—</td><td class=\"n\">{N(l.MixCorrelation, "0.00")}</td>"));
        if (l.Reference is { } rf2)
            b.Append(T($"<td class=\"n\">{N(rf2.Correlation, "0.00")}</td>"));
        b.Append("</tr></table>");

        // The tone section needs both a mix spectrum and a reference.
        if (l is { MixSpectrumDb: { } sp } && l.Reference is { } refer)
        {
            // The mastered spectrum is compared when present; otherwise the raw mix spectrum is
            // used, for both the offsets and the chart.
            var referenceSp = l.MasteredSpectrumDb ?? sp;
            // The offsets line up by index with AutoMixTone.Regions, which the loop below walks.
            var off = AutoMixTone.Offsets(referenceSp, refer.SpectrumDb);
            b.Append(T($"<h2>Tone against {E(refer.Name)}</h2>"));
            if (refer.Count > 1)
                b.Append(T($"<p class=\"dim\">{refer.Count} references averaged; ") +
                           "a gap within their spread is no problem.</p>");
            b.Append(Svg(referenceSp, refer.SpectrumDb));
            b.Append("<table><tr><th>Region</th><th>Mix against the reference</th></tr>");
            for (var k = 0; k < AutoMixTone.Regions.Length; k++)
            {
                var d = off[k];
                // A region is flagged when its offset, less that region's reference spread, is at
                // least 2 dB; a missing or short spread counts as 0. Example: −3.5 with spread 1.0
                // leaves 2.5 and warns, while a spread of 2.0 leaves 1.5 and does not. Non-finite
                // offsets are never flagged.
                var large = double.IsFinite(d)
                    && Math.Abs(d) - (refer.ToneSpread is { } toneSpread && k < toneSpread.Length ? toneSpread[k] : 0) >= 2;
                // The format gives an explicit plus sign, so +1.2 and −1.2 read alike; a
                // non-finite offset shows a dash.
                b.Append(T($"<tr><td>{AutoMixTone.Regions[k].Item1}</td>") +
                           T($"<td class=\"n{(large ? " warn" : "")}\">{(double.IsFinite(d) ? N(d, "+0.0;−0.0;0.0") + " dB" : "—")}</td></tr>"));
            }
            b.Append("</table>");
        }

        // Mix Space: the scene's picture, carried as given.
        if (sceneSvg is { Length: > 0 })
        {
            // The scene markup goes in as given, with no encoding, so it must already be valid SVG
            // or HTML.
            b.Append("<h2>Mix Space</h2><div>").Append(sceneSvg).Append("</div>");
        }

        // A single analysis has nothing to compare against, so the table appears from two entries
        // on.
        if (history is { Count: > 1 })
        {
            b.Append("<h2>Analyses so far</h2><table><tr><th>#</th><th>Loudness</th>" +
                     "<th>True peak</th><th>Range</th><th>Width (correlation)</th></tr>");
            // Indices are shown one-based.
            foreach (var p in history)
                b.Append(T($"<tr><td>{p.Index + 1}</td><td>{p.Lufs:0.0} LUFS</td><td>{p.TruePeakDb:0.0} dBTP</td>") +
                           T($"<td>{p.LoudnessRange:0.0} LU</td><td>{(double.IsFinite(p.Correlation) ? p.Correlation.ToString("0.00", CultureInfo.InvariantCulture) : "—")}</td></tr>"));
            b.Append("</table>");
        }

        b.Append(T($"<h2>Accepted ({accepted.Count})</h2>"));
        if (accepted.Count == 0)
            b.Append("<p class=\"dim\">Nothing accepted yet.</p>");
        foreach (var p in accepted)
            b.Append(T($"<div class=\"card\"><b>{E(p.FixLabel)}</b>{E(p.Title)}") +
                       T($"<div class=\"dim\">{E(p.Outcome)}</div></div>"));

        // A stale analysis contributes no open findings, so the score table is skipped and the
        // list below asks for a new analysis.
        var open = analysis.Stale ? Array.Empty<AutoMixFinding>() : analysis.Findings;
        if (!analysis.Stale)    // a stale analysis scored an earlier version of the project
        {
            b.Append(T($"<h2>Score {analysis.Score}/100</h2>"));
            // The breakdown is computed from the same open findings that are listed, as (kind,
            // points deducted, count) rows.
            var breakdown = DawSession.AutoMixScoreBreakdown(open);
            if (breakdown.Count > 0)
            {
                b.Append("<table><tr><th>Kind</th><th>Suggestions</th><th>Points</th></tr>");
                foreach (var (kind, deduct, n) in breakdown)
                    b.Append(T($"<tr><td>{kind}</td><td>{n}</td><td>−{deduct}</td></tr>"));
                b.Append("</table>");
            }
        }

        b.Append(T($"<h2>Open suggestions ({open.Count})</h2>"));
        if (open.Count == 0)
            b.Append(analysis.Stale ? "<p class=\"dim\">Analyze again to see what is open now.</p>"
                                    : "<p class=\"dim\">Nothing above the thresholds.</p>");
        foreach (var f in open)
        {
            // The new, worse or better tag comes from analysis.Changes by finding Id; a finding
            // without an entry gets no tag.
            var tag = analysis.Changes.TryGetValue(f.Id, out var ch)
                ? T($"<span class=\"dim\">[{ChangeLabel(ch)}]</span> ")
                : "";
            b.Append(T($"<div class=\"card\">{tag}<b>{E(f.Title)}</b>{E(f.Why)}"));
            // Several fixes are joined as alternatives; a finding with none is marked as advice
            // only.
            if (f.Fixes.Count > 0)
                b.Append(T($"<div class=\"dim\">Fix: {E(string.Join(" · or · ", f.Fixes.Select(x => x.Label)))}</div>"));
            else
                b.Append("<div class=\"dim\">Advice.</div>");
            // Notes are looked up by finding Id; a missing map or an empty note adds nothing.
            if (notes?.GetValueOrDefault(f.Id) is { Length: > 0 } note)
                b.Append(T($"<div class=\"note\">Note: {E(note)}</div>"));
            b.Append("</div>");
        }

        // Resolved items compare against the previous analysis, so they are shown only for a
        // current one.
        if (!analysis.Stale && analysis.Resolved.Count > 0)
        {
            b.Append(T($"<h2>Gone since the analysis before ({analysis.Resolved.Count})</h2>"));
            foreach (var t in analysis.Resolved)
                b.Append(T($"<div class=\"card\">{E(t)}</div>"));
        }

        b.Append("<h2>Tracks</h2><table><tr><th>Track</th><th>Role</th>" +
                 "<th>Level</th><th>Target</th><th>Fader</th><th>Place</th></tr>");
        foreach (var m in analysis.Plan.Moves)
        {
            // The planned place wins; without one the track's current place is shown.
            var where = m.Place ?? m.PlaceNow;
            // Azimuth is printed in whole degrees with an explicit sign, distance to one decimal
            // in metres.
            b.Append(T($"<tr><td>{E(m.Name)}</td><td>{m.Role}</td><td class=\"n\">{N(m.LevelNow, "0.0")} LUFS</td>") +
                       T($"<td class=\"n\">{N(m.LevelTarget, "0.0")} LUFS</td><td class=\"n\">{N(m.FaderNow, "0.0")} dB</td>") +
                       T($"<td class=\"n\">{N(where.Azimuth, "+0;−0;0")}°, {N(where.Distance, "0.0")} m</td></tr>"));
        }
        b.Append("</table>");

        if (parts is { Count: > 0 })
        {
            b.Append("<h2>Parts</h2><table><tr><th>Part</th><th>Level</th>" +
                     "<th>Lows</th><th>Mids</th><th>Highs</th></tr>");
            foreach (var p in parts)
            {
                // A non-finite gap reads "silent", exactly 0 reads "loudest", and anything else is
                // printed in dB, e.g. −6.3 gives "−6.3 dB".
                var level = !double.IsFinite(p.FromLoudestDb) ? "silent"
                    : p.FromLoudestDb == 0 ? "loudest" : N(p.FromLoudestDb, "0.0") + " dB";
                // The band shares are fractions shown as percentages, e.g. 0.42 gives "42 %".
                b.Append(T($"<tr><td>{E(p.Name)}</td><td class=\"n\">{level}</td>") +
                           T($"<td class=\"n\">{p.Lows * 100:0} %</td><td class=\"n\">{p.Mids * 100:0} %</td>") +
                           T($"<td class=\"n\">{p.Highs * 100:0} %</td></tr>"));
            }
            b.Append("</table>");
        }

        if (log is { Count: > 0 })
        {
            b.Append(T($"<h2>Log ({log.Count})</h2><ol>"));
            // Each line is encoded and becomes a list item, so the browser numbers them.
            foreach (var line in log)
                b.Append("<li>").Append(E(line)).Append("</li>");
            b.Append("</ol>");
        }

        if (changes is { Count: > 0 })
        {
            b.Append(T($"<h2>Changes ({changes.Count})</h2><table><tr>") +
                       "<th>Track</th><th>What</th><th>Was</th><th>Now</th></tr>");
            foreach (var c in changes)
                b.Append(T($"<tr><td>{E(c.Track)}</td><td>{E(c.What)}</td>") +
                           T($"<td>{E(c.From)}</td><td>{E(c.To)}</td></tr>"));
            b.Append("</table>");
        }

        b.Append("</main></body></html>");
        return b.ToString();
    }

    /// <summary>
    /// The two curves against the 20 Hz–20 kHz axis, with the tone regions behind them.
    /// </summary>
    private static string Svg(IReadOnlyList<double> mix, IReadOnlyList<double> reference)
    {
        // Both curves are plotted as returned by AutoMixTone.Levelled.
        var (m, r) = AutoMixTone.Levelled(mix, reference);
        var centers = External.ThirdOctaveAnalyzer.Centers;
        // Only bands where either curve is above −85 dB count toward the top of the chart; with
        // none, top is 0.
        var shown = Enumerable.Range(0, m.Length).Where(i => m[i] > -85 || r[i] > -85).ToList();
        // Top sits 3 dB above the loudest shown band, e.g. −12 gives −9, so that band plots just
        // below the upper edge.
        var top = shown.Count == 0 ? 0 : shown.Max(i => Math.Max(m[i], r[i])) + 3;

        var s = new StringBuilder(T($"<svg viewBox=\"0 0 {W} {Hh}\" role=\"img\" aria-label=\"The mix's spectrum against the reference's\">"));
        // Only the name and the lo and hi bounds of each region are used: a faint rectangle spans
        // lo to hi and the name sits near the bottom. FrequencyX maps 20 Hz to 0, 200 Hz to about
        // 293, 2 kHz to about 587 and 20 kHz to 880.
        foreach (var (name, _, _, _, _, lo, hi, _) in AutoMixTone.Regions)
            s.Append(T($"<rect x=\"{FrequencyX(lo):0.#}\" y=\"0\" width=\"{FrequencyX(hi) - FrequencyX(lo):0.#}\" height=\"{Hh}\" ") +
                       "fill=\"currentColor\" opacity=\"0.06\"/>" +
                       T($"<text x=\"{FrequencyX(lo) + 3:0.#}\" y=\"{Hh - 6}\" font-size=\"11\" fill=\"currentColor\" opacity=\"0.6\">{name}</text>"));

        // Walks up to the shorter of the curve and the centre table and drops bands at or below
        // −85 dB. k counts only the kept points, so the first one kept opens the path with M even
        // when earlier bands were dropped, and any gaps are bridged by straight lines.
        string Line(double[] db) => string.Join(" ", Enumerable.Range(0, Math.Min(db.Length, centers.Length))
            .Where(i => db[i] > -85).Select((i, k) =>
                T($"{(k == 0 ? "M" : "L")}{FrequencyX(centers[i]):0.#},{Y(db[i]):0.#}")));

        // The reference is drawn first, so the mix line lies on top of it.
        s.Append(T($"<path d=\"{Line(r)}\" fill=\"none\" stroke=\"currentColor\" stroke-opacity=\"0.5\" stroke-width=\"1.5\"/>"));
        s.Append(T($"<path d=\"{Line(m)}\" fill=\"none\" stroke=\"#1f8fbf\" stroke-width=\"2\"/>"));
        // Axis labels at 100 Hz, 1 kHz and 10 kHz; values of 1000 and up print as "1k" and "10k".
        foreach (var hz in new double[] { 100, 1000, 10000 })
            s.Append(T($"<text x=\"{FrequencyX(hz) + 3:0.#}\" y=\"12\" font-size=\"11\" fill=\"currentColor\" opacity=\"0.6\">") +
                       T($"{(hz >= 1000 ? $"{hz / 1000:0}k" : $"{hz:0}")}</text>"));
        // The legend is placed from the right edge of the W-wide viewBox.
        s.Append(T($"<text x=\"{W - 200}\" y=\"12\" font-size=\"11\" fill=\"#1f8fbf\">— mix</text>") +
                   T($"<text x=\"{W - 140}\" y=\"12\" font-size=\"11\" fill=\"currentColor\" opacity=\"0.7\">— reference</text></svg>"));
        return s.ToString();

        // Maps the 54 dB below top onto y from 10 to 200, clamped: top gives 10, top−27 gives 105,
        // and top−54 or lower gives 200. It is a local function, so it can be declared after the
        // return.
        double Y(double db) => 10 + (1 - Math.Clamp((db - (top - 54)) / 54, 0, 1)) * 190;
    }

    // Log-frequency position from 20 Hz to 20 kHz across the 880-unit width.
    internal static double FrequencyX(double hz) => Math.Log(Math.Clamp(hz, 20, 20_000) / 20) / Math.Log(1000) * 880;
}
