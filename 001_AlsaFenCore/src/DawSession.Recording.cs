using System.Collections.Immutable;
using System.Globalization;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Recording ──────────────

    /// <summary>
    /// The punch range a recording keeps: whether punch-in (the loop's, or the pre-roll's
    /// temporary one) and punch-out are on, and their beats. Recorded notes before the in beat
    /// and from the out beat on are not kept.
    /// </summary>
    private (bool In, bool Out, double InBeat, double OutBeat) Punch
    {
        get
        {
            var loop = Project.Loop;
            double? preRoll = _sync.PunchInOverride;
            return (loop.PunchIn || preRoll is not null, loop.PunchOut, preRoll ?? loop.Start, loop.End);
        }
    }
}
