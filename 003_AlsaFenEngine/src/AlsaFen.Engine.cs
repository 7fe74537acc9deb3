using System.Collections.Generic;

namespace AlsaFen.Engine;

/// <summary>
/// The external device ping's state machine, as the UI sees it.
/// </summary>
public enum ExternalPingState
{
    /// <summary>
    /// The numeric values are explicit, so keep them stable if the state crosses a boundary as an
    /// integer; append new states rather than renumbering.
    /// </summary>
    Idle = 0, Deadline = 1, Arming = 2, Armed = 3, Waiting = 4, Detected = 5, Failed = 6,
    Completed = Detected
}

/// <summary>
/// The reason for an External Ping <c>Failed</c> state.
/// </summary>
public enum ExternalPingError
{
    /// <summary>
    /// Values are fixed numbers; add new reasons at the end so existing codes keep their meaning,
    /// and give each new one an arm in ErrorMessage or it shows as empty text.
    /// </summary>
    None = 0, NotRouted = 1, Offline = 2, NoInput = 3, Noisy = 4, Timeout = 5,
    MidiQueueFull = 6
}

/// <summary>
/// The External Ping progress snapshot. <see cref="State"/> is the state
/// machine; <see cref="LoopSamples"/>, <see cref="DriverSamples"/>,
/// <see cref="HardwareMs"/> and the MIDI counters are the latest measurement.
/// <see cref="ErrorMessage"/> turns <see cref="Error"/> into text.
/// </summary>
public readonly record struct ExternalPingStatus(
    ExternalPingState State, ExternalPingError Error,
    int LoopSamples, int DriverSamples, double HardwareMs,
    int MidiDropped, int MidiFailures)
{
    /// <summary>
    /// Only a Failed snapshot is meant to carry an error; None falls to the default arm and yields
    /// an empty string, so the UI can show the text without checking the state first.
    /// </summary>
    public string ErrorMessage => Error switch
    {
        ExternalPingError.NotRouted =>
            "Select the interface output and input channels first.",
        ExternalPingError.Offline =>
            "Ping is not available while rendering offline.",
        ExternalPingError.NoInput =>
            "The selected input channels are not open; enable them in "
            + "Preferences → Audio.",
        ExternalPingError.Noisy =>
            "The input already carries a signal; mute the external device and "
            + "try again.",
        ExternalPingError.Timeout =>
            "No signal came back within 2 s; check the cables and the "
            + "device's output level.",
        ExternalPingError.MidiQueueFull =>
            "The MIDI output queue is full; try again.",
        _ => "",
    };
}

/// <summary>
/// The CV auto sampler's state machine, as the UI sees it.
/// </summary>
public enum CvSamplingState
{
    /// <summary>
    /// Values are explicit and stable; Finished and Failed are the terminal states after which the
    /// counters stop changing.
    /// </summary>
    Idle = 0, Arming = 1, Finding = 2, Scanning = 3, Finished = 4, Failed = 5,
    Complete = Finished
}

/// <summary>
/// The reason for a Sampler <c>Failed</c> state.
/// </summary>
public enum CvSamplingError
{
    /// <summary>
    /// Busy means Ping holds the interface; the sampler and Ping never run at once, so the sampler
    /// fails instead of waiting.
    /// </summary>
    None = 0, NotRouted = 1, Offline = 2, NoInput = 3, Busy = 4,
    Cancelled = 5, Interrupted = 6
}

/// <summary>
/// The CV Auto Sampler progress snapshot: <see cref="Recorded"/> of
/// <see cref="Total"/> levels captured, the amplitude <see cref="Offset"/> just
/// applied, the state machine and the <see cref="Error"/>
/// (<see cref="ErrorMessage"/> names it).
/// </summary>
public readonly record struct CvSamplingStatus(
    CvSamplingState State, CvSamplingError Error,
    int Recorded, int Total, int Offset)
{
    /// <summary>
    /// None maps to an empty string through the default arm, so a snapshot that has not failed
    /// shows no message.
    /// </summary>
    public string ErrorMessage => Error switch
    {
        CvSamplingError.NotRouted =>
            "Choose Audio From and the Pitch or Gate output first.",
        CvSamplingError.Offline =>
            "Auto Sampler is not available while rendering offline.",
        CvSamplingError.NoInput =>
            "The Audio From channels are not open; enable inputs in "
            + "Preferences → Audio.",
        CvSamplingError.Busy => "Ping is running; try again when it finishes.",
        CvSamplingError.Cancelled => "Cancelled.",
        CvSamplingError.Interrupted =>
            "Interrupted (panic, a changed device chain or the audio restarted).",
        _ => "",
    };
}

/// <summary>
/// One timing survey point: the transport's beat coordinate and the matching
/// time in seconds.
/// </summary>
public readonly record struct TakeTimePoint(double Beat, double Seconds);

/// <summary>
/// One completed interface-input recording as the engine reports it: the
/// recorded file's path, the beat the file's first frame is placed at, its
/// length (<paramref name="Frames"/>), the track the take records to, its
/// sample rate and channel count, whether the capture overflowed, and the beat
/// it ends at. <paramref name="Timing"/> holds the take's survey points;
/// <paramref name="TimingIncomplete"/> is true when some points were dropped.
/// </summary>
public readonly record struct RecordedTakeInfo(
    string Path,
    double StartBeat,
    ulong Frames,
    ulong TrackId,
    int SampleRate,
    int Channels,
    bool Overflow,
    double EndBeat,
    IReadOnlyList<TakeTimePoint>? Timing = null,
    bool TimingIncomplete = false);

/// <summary>
/// One tempo-curve point: the project beat, the tempo in BPM reached there,
/// the curve shape and its two control handles (the control BPMs default to
/// NaN).
/// </summary>
public readonly record struct TempoPoint(
    double Beat,
    double Bpm,
    uint Shape = 0,
    double Control1X = 1.0 / 3.0,
    double Control1Bpm = Double.NaN,
    double Control2X = 2.0 / 3.0,
    double Control2Bpm = Double.NaN);
