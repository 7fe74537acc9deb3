/*
 * Describes a looper device: fixed indices into its output array, a text state blob holding the
 * loop path, beats and tempo, the table of control names, actions and titles, and a loop-length
 * formatter. ToState writes the blob that LoopPath, FilePath and Remap read back, so they must
 * agree on the header and the one-line path.
 */
using System.Text;
using AlsaFen.Engine;

namespace AlsaFen.Core.Model;

/// <summary>Looper action, title and state layout shared by projects, UI and audio.</summary>
public static class LooperLayout
{
    public const string Type = "looper";

    /// <summary>
    /// These are output slot indices: slots 0 to 11 hold single values and the peaks run from Peaks
    /// for Bins entries, so OutputCount is 12 + 128 = 140.
    /// </summary>
    public const int State = 0;
    public const int Pending = 1;
    public const int Position = 2;
    public const int Seconds = 3;
    public const int Beats = 4;
    public const int Undo = 5;
    public const int Rate = 6;
    public const int StartRequests = 7;
    public const int StopRequests = 8;
    public const int TempoRequests = 9;
    public const int RequestedTempo = 10;
    public const int Revision = 11;
    public const int Peaks = 12;
    public const int Bins = 128;
    public const int OutputCount = Peaks + Bins;

    private const string Magic = "VDLOOP1\n";

    public static byte[] ToState(string path, double beats, double tempo)
    {
        // LoopPath takes the first line after the header as the path, so a line break in it would
        // push the beats and tempo lines out of place.
        if (path.Contains('\n') || path.Contains('\r')) throw new ArgumentException("The loop path must be one line.");
        // Invariant culture and the round-trip "R" format write the same digits on every locale.
        var c = System.Globalization.CultureInfo.InvariantCulture;
        return Encoding.UTF8.GetBytes(
            $"{Magic}{path}\nbeats {beats.ToString("R", c)}\ntempo {tempo.ToString("R", c)}\n");
    }

    /// <summary>The durable loop file. Other state belongs to this codec, not the project model.</summary>
    public static string? LoopPath(byte[]? state)
    {
        if (state is null) return null;
        var text = Encoding.UTF8.GetString(state);
        if (!text.StartsWith(Magic, StringComparison.Ordinal)) return null;
        // Only the first line after the header is the path, minus any trailing '\r'. A null state,
        // a missing header or an empty path all give null.
        var path = text[Magic.Length..].Split('\n')[0].TrimEnd('\r');
        return path.Length == 0 ? null : path;
    }

    /// <summary>The project model asks for file paths through this; nothing else may know their layout.</summary>
    public static string? FilePath(string type, byte[]? state)
        => type == Type ? LoopPath(state) : null;

    /// <summary>Moves the loop to a sample that was copied into a project bundle.</summary>
    public static byte[] Remap(string type, byte[] state, Func<string, string> map)
    {
        var old = FilePath(type, state);
        if (old is null) return state;
        var path = map(old);
        if (path == old) return state;
        var text = Encoding.UTF8.GetString(state);
        // Splices the new path over the old one and keeps the beats and tempo lines as they were.
        // The same array comes back when the path is unchanged.
        return Encoding.UTF8.GetBytes(Magic + path + text[(Magic.Length + old.Length)..]);
    }

    public static readonly IReadOnlyList<(string Name, LooperAction Action, string Title)> Actions =
        [("press", LooperAction.Press, "Looper Button"),
         ("record", LooperAction.Record, "Looper Record"),
         ("overdub", LooperAction.Overdub, "Looper Overdub"),
         ("play", LooperAction.Play, "Looper Play"),
         ("stop", LooperAction.Stop, "Looper Stop"),
         ("clear", LooperAction.Clear, "Looper Clear"),
         ("undo", LooperAction.Undo, "Looper Undo/Redo"),
         ("double", LooperAction.Double, "Looper ×2"),
         ("half", LooperAction.Half, "Looper ÷2")];

    public static LooperAction? Parse(string name)
        => Actions.FirstOrDefault(a => a.Name == name) is var a && a.Name is not null ? a.Action : null;

    /// <summary>
    /// Unknown names fall back to the name itself.
    /// </summary>
    public static string Title(string name) => Actions.FirstOrDefault(a => a.Name == name).Title ?? name;

    /// <summary>Musical when the project tempo had one, otherwise the measured file length.</summary>
    public static string Length(double seconds, double beats, int beatsPerBar)
    {
        if (beats <= 0)
            return seconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s";
        double b = Math.Round(beats);
        // Beats more than 0.02 from a whole number stay decimal, so 3.5 gives "3.5 beats".
        if (Math.Abs(beats - b) > 0.02)
            return beats.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " beats";
        // Whole beats split into bars and leftover beats, so with 4 per bar, 10 beats gives "2
        // bars 2 beats". A bar size below 1 counts as 1.
        int bars = (int)b / Math.Max(1, beatsPerBar), rest = (int)b % Math.Max(1, beatsPerBar);
        string barText = bars > 0 ? $"{bars} {(bars == 1 ? "bar" : "bars")}" : "";
        if (rest > 0) barText += (barText.Length > 0 ? " " : "") + $"{rest} {(rest == 1 ? "beat" : "beats")}";
        return barText;
    }
}
