using AlsaFen.Core.Model;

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
