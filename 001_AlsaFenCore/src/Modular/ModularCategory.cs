namespace AlsaFen.Core.Modular;

/// <summary>Palette grouping for an operator. Distinct from <see cref="ModularPatchCategory"/> — a patch's
/// category must not be a category of the modules that happen to be in it.</summary>
public enum ModularCategory { InputOutput, Source, Filter, Modulation, Utility, Effect }
