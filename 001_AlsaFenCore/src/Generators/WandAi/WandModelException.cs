using System;

namespace AlsaFen.Core.Generators.WandAi;

/// <summary>A <c>.gaswand</c> file that does not load.</summary>
public sealed class WandModelException(string message) : Exception(message);
