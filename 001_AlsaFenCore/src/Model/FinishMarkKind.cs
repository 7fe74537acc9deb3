namespace AlsaFen.Core.Model;

/// <summary>The two ways a "this thought is settled" mark can differ:
/// <see cref="Snoozed"/> is "not now, ask again later",
/// <see cref="NotApplicable"/> is "don't ask about this one again". Persisted by NAME.</summary>
public enum FinishMarkKind { Snoozed, NotApplicable }
