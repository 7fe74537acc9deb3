namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Offline analysis state ──────────────

    /// <summary>Whether an offline analysis pass is running; another render waits for it.</summary>
    public bool IsAnalysisRunning { get; private set; }

    /// <summary>The running offline analysis's progress, 0..1; null when none runs.</summary>
    public double? AnalysisProgress { get; private set; }
}
