using System.Text;

namespace AlsaFen.Core.Modular;

/// <summary>
/// A Nord Modular (G1 .pch, or G2 .pch2/.prf2) patch converted for Modular: the patch, the voice count and
/// bend range for the instrument, the starting value of each macro (null = unassigned) and the report.
/// </summary>
public sealed record NordModularImport(
    ModularPatch Patch,
    int Voices,
    int BendRange,
    IReadOnlyList<double?> Macros,
    NordModularReport Report)
{
    /// <summary>Reads and converts a patch file; the kind is told by its header, not its extension.</summary>
    public static NordModularImport Load(string path)
    {
        var data = File.ReadAllBytes(path);
        var name = Path.GetFileNameWithoutExtension(path);
        var head = Encoding.Latin1.GetString(data, 0, Math.Min(data.Length, 64));
        var file = head.StartsWith("Version=Nord Modular G2 File", StringComparison.Ordinal)
            ? NordModularG2File.Parse(data, name)
            : NordModularFile.Parse(Encoding.Latin1.GetString(data), name);
        return new NordModularConverter(file).Run();
    }
}
