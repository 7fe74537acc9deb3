/*
 * Pairs a modular patch with the name, category and seed it carries.
 */
namespace AlsaFen.Core.Modular;

public sealed record GeneratedModularPatch(
    string Name,
    ModularPatchCategory Category,
    int Seed,
    ModularPatch Patch);
