namespace AlsaFen.Core.Model;

/// <summary>What a MIDI learn may bind.</summary>
public enum MidiMapKind
{
    /// <summary>Any enabled Param on the track's instrument or an in-chain device, or its
    /// volume / pan / mute / solo.</summary>
    Param,
    /// <summary>
    /// Toggle the track's mute, solo or record arm.
    /// </summary>
    Mute,
    Solo,
    Arm,

    /// <summary>A button only: one press opens the prompt, pressing again commits.</summary>
    Tempo,

    // Transport.
    Play,
    /// <summary>
    /// Transport record and metronome toggles.
    /// </summary>
    Record,
    Metronome,

    /// <summary>On the track's referenced pattern: a press sets it on, a second press clears it.</summary>
    Loop,

    /// <summary>A button that runs an action an editor already has, addressed by its name.</summary>
    DeviceAction,
}
