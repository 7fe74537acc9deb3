using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Offline analysis state ──────────────

    /// <summary>Whether an offline analysis pass is running; another render waits for it.</summary>
    public bool IsAnalysisRunning { get; private set; }

    /// <summary>The running offline analysis's progress, 0..1; null when none runs.</summary>
    public double? AnalysisProgress { get; private set; }
}
