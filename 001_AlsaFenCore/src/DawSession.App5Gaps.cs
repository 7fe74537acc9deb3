using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>
    /// Creates the application's session around a fresh default project.
    /// <paramref name="autoAssignControllers"/> says whether supported controllers are connected
    /// as they are plugged in (<see cref="Controllers.ControllerHub.AutoDetect"/>).
    /// </summary>
    public DawSession(AudioEngine engine, bool autoAssignControllers) : this(engine)
    {
        if (!autoAssignControllers) Controllers.AutoDetect = false;
    }
}
