namespace AlsaFen.Core;

/// <summary>The Finish Line's stages, in the order the line reads.</summary>
public enum FinishStage { KickBass, Groove, Arrange, Fills, Mix, Master }

/// <summary>A finish check's state: not evaluated, passed, failed, snoozed, or not required by
/// the song.</summary>
public enum FinishState { Unknown, Pass, Fail, Snoozed, NotApplicable }
