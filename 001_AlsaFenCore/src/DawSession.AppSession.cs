using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>
    /// Creates the application's session around a fresh default project, over an engine made for
    /// it alone, which the session owns (as every project tab's does).
    /// <paramref name="autoAssignControllers"/> says whether supported controllers are connected
    /// as they are plugged in (<see cref="Controllers.ControllerHub.AutoDetect"/>).
    /// </summary>
    public DawSession(AudioEngine engine, bool autoAssignControllers) : this(engine, ownsEngine: true)
    {
        if (!autoAssignControllers) Controllers.AutoDetect = false;
    }
}
