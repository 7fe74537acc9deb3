/*
 * Enumerations and constants shared across the engine API. Many members are aliases that share a
 * value with another member, so the two names compare equal, and a switch cannot list both as
 * separate cases.
 */
using System;

namespace AlsaFen.Engine;

/// <summary>
/// Instrument is an alias of Midi, not a separate kind.
/// </summary>
public enum TrackKind { Audio, Midi, Return, Group, Drum, Master, Instrument = Midi }

/// <summary>
/// In, Input, On and Always are one value, and Assisted equals Auto.
/// </summary>
public enum MonitorMode { Off, Auto, In, Input = In, On = In, Always = In, Assisted = Auto }

public enum LooperAction { Press, Record, Overdub, Play, Stop, Clear, Undo, Double, Half }

public enum MidiSourceKind : byte { ControlChange, Note }

/// <summary>
/// Complete and Error alias Done and Failed.
/// </summary>
public enum CvCalibrationState { Idle, Running, Done, Failed, Complete = Done, Error = Failed }

public enum CvCalibrationError
{
    None,
    NotRouted,
    NoInput,
    NoPitch,
    NotMonotonic,
    Offline,
}

public enum RoomMeasureState { Idle, Running, Done, Failed, Measuring = Running }

/// <summary>
/// Pitch, PitchBend and Tuning share one value, as do Slide and Brightness.
/// </summary>
public enum NoteExpressionKind : byte { Pitch, Slide, Pressure, PitchBend = Pitch, Tuning = Pitch, Brightness = Slide }

/// <summary>
/// Kinds at or after PolyPressure carry a per-note value, so comparing a kind's order against
/// PolyPressure classifies it; a new kind without a per-note value has to go before it.
/// </summary>
public enum MidiEventKind : byte
{
    Midi1,
    HiRes,
    /// <summary>
    /// The first per-note kind: kinds from here on carry a per-note value.
    /// </summary>
    PolyPressure,
    PerNoteRegistered,
    PerNoteAssignable,
    PerNotePitchBend,
    PerNoteManagement,
    /// <summary>
    /// The aliases add no new values: PolyAftertouch is PolyPressure, MidiV1 is Midi1, and the
    /// other four all equal HiRes.
    /// </summary>
    PolyAftertouch = PolyPressure,
    MidiV1 = Midi1,
    MidiV2 = HiRes,
    Midi2Channel = HiRes,
    NoteOn16 = HiRes,
    ControlChange = HiRes,
}

public enum MatchCurve { Correction, Reference, Input }

/// <summary>
/// Bit flags: None is 0, Reference is 1, Input is 2 and Both is 3, the two bits combined.
/// </summary>
[Flags]
public enum MatchCaptureTarget
{
    None,
    Reference,
    Input,
    Both = Reference | Input,
}

public enum AutomationTarget { Volume, Pan, Send, DeviceParam }
public enum WarpMode : uint { Complex, Beats, Off }
/// <summary>
/// None and BackForth alias Off and BackAndForth.
/// </summary>
public enum BeatsLoop : uint { Off, Forward, BackAndForth, None = Off, BackForth = BackAndForth }

public enum CameraAccess { Unavailable, NotDetermined, Denied, Authorized, Undetermined = NotDetermined }

public enum SidechainTap { PreFx, PostFx, PostMixer }
public enum RoomCurve { Measured, Target, Correction, Predicted, Ideal }

/// <summary>
/// Float, Number and Numeric all mean Continuous; Int and Stepped mean Integer; Bool means Toggle.
/// </summary>
public enum DeviceParamKind { Continuous, Integer, Enum, Toggle, Channel, Float = Continuous, Number = Continuous, Numeric = Continuous, Int = Integer, Stepped = Integer, Bool = Toggle }

/// <summary>
/// Random aliases Any, and JumpTo and Play alias Jump.
/// </summary>
public enum FollowKind { None, Stop, Again, Previous, Next, First, Last, Any, Other, Jump, JumpTo = Jump, Play = Jump, Random = Any }

public enum AudioFadeShape : uint { Linear, EqualPower, SCurve }

public enum AudioDeviceEvent { None, DeviceLost, DefaultChanged, RateChanged, RestartFailed, Disconnected = DeviceLost, TrackingFailed = RestartFailed }

public static class HandJoint
{
    /// <summary>
    /// Joint indices into per-hand arrays of Count (21) entries. Only some indices are named;
    /// others, such as 1 or 3, have no constant.
    /// </summary>
    public const int Wrist = 0, ThumbMp = 2, ThumbTip = 4, IndexMcp = 5, IndexTip = 8,
        MiddleMcp = 9, MiddleTip = 12, RingMcp = 13, RingTip = 16, LittleMcp = 17,
        LittleTip = 20, Count = 21;
}
