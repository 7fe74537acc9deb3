namespace AlsaFen.Core.Model;

/// <summary>One voice of the drum synth: its index, name and kind, and its control,
/// amount and colour.</summary>
public sealed record DrumSynthModel(int Index, string Name, DrumKind Kind, string Control, double Amount, double Color);
