using AlsaFen.Core.Mastering;

namespace AlsaFen.Core;

/// <summary>Mastering operation result.</summary>
public sealed record MasteringResult(MixAnalysis Before, MasteringPlan Plan, MixAnalysis After, ulong RackId);
