using AlsaFen.Core.Generators;

namespace AlsaFen.Core;

/// Magic Wand orchestrator response.
public sealed record MagicWandResult(
    IReadOnlyList<int> NoteIds,
    int Seed,
    MotifAnalysis Analysis,
    string Engine = "Rules");

/// Magic Wand group generation result.
public sealed record MagicWandGroupResult(
    IReadOnlyList<MagicWandResult> Clips,
    string HarmonyFrom,
    int KicksAvoided,
    string? AiNote = null);
