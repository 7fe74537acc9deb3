using AlsaFen.Core.Model;
namespace AlsaFen.Core;
/// <summary>A render job's result: the files it wrote plus the export report.</summary>
public sealed record RenderJobResult(string Job, IReadOnlyList<string> Files, AudioExportReport Report);
