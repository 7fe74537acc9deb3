namespace AlsaFen.Core.Plugins;

/// <summary>Lifecycle of a plugin process launched by the host. This is process state, orthogonal to the
/// device's bypass flag.</summary>
public enum IsolationState
{
    /// <summary>Attach-mode, or the process exists but nothing is drawing from it yet.</summary>
    Starting,
    /// <summary>
    /// The process is up and being drawn from.
    /// </summary>
    Running,
    /// <summary>Exited unexpectedly; within the restart budget, or permanently spent.</summary>
    Crashed,
}
