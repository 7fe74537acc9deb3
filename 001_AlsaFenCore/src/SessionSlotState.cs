namespace AlsaFen.Core;

/// <summary>What one slot of a track's session arrangement shows right now (see <see cref="DawSession.SlotState(ulong, ulong)"/>).</summary>
public enum SessionSlotState
{
    /// <summary>No clip in the slot, track not armed.</summary>
    Empty,
    /// <summary>A clip sits in the slot and is not playing.</summary>
    Stopped,
    /// <summary>The clip is queued to launch at the next quantize point.</summary>
    Queued,
    /// <summary>The clip plays.</summary>
    Playing,
    /// <summary>The clip plays and its track waits to stop.</summary>
    StopQueued,
    /// <summary>The slot is being recorded into.</summary>
    Recording,
    /// <summary>A recording into the slot waits to begin.</summary>
    RecordQueued,
    /// <summary>No clip, but the track is armed: launching records.</summary>
    ArmedEmpty,
}

/// <summary>A scene row as a whole (see <see cref="DawSession.SceneState(ulong)"/>).</summary>
public enum SessionSceneState
{
    /// <summary>None of the row's clips play.</summary>
    Idle,
    /// <summary>A track has this scene queued.</summary>
    Queued,
    /// <summary>Some of the row's clips play.</summary>
    Playing,
    /// <summary>Every clip of the row plays.</summary>
    Active,
}
