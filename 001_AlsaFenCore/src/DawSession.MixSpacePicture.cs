using System.Globalization;
using System.Text;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Mix Space picture ──────────────

    /// <summary>
    /// The Mix Space seen from above as SVG: the listener at the bottom centre, every track with
    /// a Mix Space device a dot at its direction (-90 left .. 90 right) and distance (0.5 near ..
    /// 40 far, on a log scale), drawn wider for a wider sound and named beside it.
    /// </summary>
    private string MixSpaceSvg(int width, int height)
    {
        static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        double cx = width / 2.0, cy = height - 16, radius = Math.Min(width / 2.0, height - 16) - 12;
        // Distance 0.5 sits on the listener, 40 on the outer arc.
        double R(double distance) => Math.Log(Math.Clamp(distance, 0.5, 40) / 0.5) / Math.Log(80) * radius;
        var s = new StringBuilder();
        s.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\" role=\"img\" aria-label=\"Mix Space\">");
        foreach (var ring in new[] { 1.0, 4.0, 10.0, 40.0 })
            s.Append($"<path d=\"M{F(cx - R(ring))},{F(cy)} A{F(R(ring))},{F(R(ring))} 0 0 1 {F(cx + R(ring))},{F(cy)}\" fill=\"none\" stroke=\"currentColor\" stroke-opacity=\"0.2\"/>");
        s.Append($"<circle cx=\"{F(cx)}\" cy=\"{F(cy)}\" r=\"4\" fill=\"currentColor\"/>");
        foreach (var track in MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null))
        {
            var place = MixSpacePlacementOf(track.Id);
            double angle = Math.Clamp(place.Azimuth, -90, 90) * Math.PI / 180, r = R(place.Distance);
            double x = cx + Math.Sin(angle) * r, y = cy - Math.Cos(angle) * r;
            double dot = 4 + Math.Clamp(place.Width, 0, 2) * 4;
            string color = string.IsNullOrWhiteSpace(track.Color) ? "#1f8fbf" : track.Color;
            s.Append($"<circle cx=\"{F(x)}\" cy=\"{F(y)}\" r=\"{F(dot)}\" fill=\"{System.Net.WebUtility.HtmlEncode(color)}\" fill-opacity=\"0.8\"/>");
            s.Append($"<text x=\"{F(x + dot + 2)}\" y=\"{F(y + 4)}\" font-size=\"11\" fill=\"currentColor\">{System.Net.WebUtility.HtmlEncode(track.Name)}</text>");
        }
        s.Append("</svg>");
        return s.ToString();
    }
}
