namespace AlsaFen.Core.Generators.WandAi;

/// <summary>The drum part one model serves, so the wand can run a different performance on the kick from
/// the hats.</summary>
public enum GroovePart { Kick, Bass, Perc, Hats }
