using System.Text;

namespace AlsaFen.Core.Modular;

/// <summary>
/// What a Nord Modular import did: how many of the patch's modules came over, which module types were only
/// approximated (type → reason) or skipped (type → count), and the converter's notes.
/// </summary>
public sealed record NordModularReport(
    string Name,
    int Modules,
    int Created,
    IReadOnlyDictionary<string, int> Exact,
    IReadOnlyDictionary<string, string> Approximate,
    IReadOnlyDictionary<string, int> Skipped,
    IReadOnlyList<string> Notes)
{
    /// <summary>Which instrument the patch came from ("Nord Modular" or "Nord Modular G2").</summary>
    public string Source { get; init; } = "Nord Modular";

    /// <summary>Modules of the source patch that were carried over, exactly or approximately.</summary>
    public int Converted => Math.Max(0, Modules - Skipped.Values.Sum());

    /// <summary>A readable account of the import, for the user.</summary>
    public string Summary
    {
        get
        {
            var text = new StringBuilder();
            text.Append($"{Source} patch \"{Name}\": {Converted} of {Modules} module{(Modules == 1 ? "" : "s")} converted into {Created} Modular module{(Created == 1 ? "" : "s")}.");
            if (Approximate.Count > 0)
            {
                text.Append("\n\nApproximated:");
                foreach (var (type, reason) in Approximate.OrderBy(a => a.Key, StringComparer.Ordinal))
                    text.Append($"\n• {type}: {reason}");
            }

            if (Skipped.Count > 0)
            {
                text.Append("\n\nSkipped:");
                foreach (var (type, count) in Skipped.OrderBy(s => s.Key, StringComparer.Ordinal))
                    text.Append(count == 1 ? $"\n• {type}" : $"\n• {type} ×{count}");
            }

            if (Notes.Count > 0)
            {
                text.Append("\n\n");
                text.AppendJoin("\n", Notes);
            }

            return text.ToString();
        }
    }
}
