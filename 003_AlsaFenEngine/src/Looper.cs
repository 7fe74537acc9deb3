using System;

namespace AlsaFen.Engine;

/// <summary>One captured loop: separate <see cref="Left"/>/<see cref="Right"/> float
/// channels, the frame count, the rate it was captured at, its length in musical beats, and
/// the tempo it was captured at.</summary>
public sealed record LooperLoop(float[] Left, float[] Right, int Frames, double SampleRate,
    double Beats, double Tempo);

/// <summary>Capture progress: which buffer is recording, whether it is recorded from the
/// sidechain, and how many seconds the reference and input buffers hold.</summary>
public readonly record struct MatchCaptureStatus(MatchCaptureTarget Running, bool Sidechain,
    double ReferenceSeconds, double InputSeconds);

/// <summary>
/// Why a measurement sweep failed. Anything other than <see cref="None"/> is reported
/// while the state is <see cref="RoomMeasureState.Failed"/>.
/// </summary>
public enum RoomMeasureError
{
    /// <summary>
    /// Maps to an empty ErrorMessage through the switch's default arm, as does any value not
    /// listed.
    /// </summary>
    None,
    NoMicInput,
    Offline,
    /// <summary>
    /// Differs from NoMicInput: a mic input is chosen but the device input is not open.
    /// </summary>
    NoInput,
    Clipped,
    Cancelled,
    /// <summary>
    /// Reported when the capture held no detectable sweep, unlike Clipped, which is too loud.
    /// </summary>
    TooQuiet,
    /// <summary>
    /// Covers audio stopping or the input vanishing mid-sweep, distinct from a user Cancelled.
    /// </summary>
    Interrupted,
}

/// <summary>
/// Progress of the in-app room measurement: the state, the failure cause, the speaker being
/// measured, the sweep progress and the captured input, noise and peak levels.
/// </summary>
public readonly record struct RoomMeasureStatus(RoomMeasureState State, RoomMeasureError Error, int Speaker,
    double Progress, double InputDb, double NoiseDb, double PeakDb)
{
    /// <summary>Human-readable message for the current failure (empty when not in an error).</summary>
    public string ErrorMessage => Error switch
    {
        RoomMeasureError.NoMicInput => "Choose the measurement microphone input (Mic Input) first.",
        RoomMeasureError.Offline => "Measuring is not available while rendering offline.",
        RoomMeasureError.NoInput => "The microphone input is not open; enable the interface inputs in Preferences → Audio.",
        RoomMeasureError.Clipped => "The microphone input clipped; lower the sweep level or the microphone gain.",
        RoomMeasureError.Cancelled => "The measurement was cancelled.",
        RoomMeasureError.TooQuiet => "The microphone recorded no sweep.",
        RoomMeasureError.Interrupted => "The measurement was interrupted (audio stopped or the input disappeared).",
        _ => "",
    };
}

/// <summary>
/// The result of deriving a room correction: the number of measured positions and
/// correction bands, whether the result is usable, the broadband offset, preamp, the
/// residual peak error, the largest boost, and the latency and FIR tap count.
/// </summary>
public readonly record struct RoomCorrectionSummary(int Positions, int Bands, bool Valid,
    double OffsetDb, double PreampDb, double MaxErrorDb, double MaxBoostDb,
    int Latency, int FirTaps);

/// <summary>Thrown when the native engine reports a failure.</summary>
public sealed class EngineException : Exception
{
    /// <summary>
    /// The message is the result name alone when detail is null or empty, otherwise "result:
    /// detail"; Detail keeps the raw text either way.
    /// </summary>
    public EngineException(EngineResult result, string detail)
        : base(string.IsNullOrEmpty(detail) ? result.ToString() : $"{result}: {detail}")
    {
        Result = result;
        Detail = detail;
    }

    /// <summary>
    /// Kept so callers can branch on the failure kind without parsing Message.
    /// </summary>
    public EngineResult Result { get; }
    /// <summary>Underlying native error message, possibly empty.</summary>
    public string Detail { get; }
}

/// <summary>
/// A parameter change reported by the plugin editor: the parameter index and its new value.
/// </summary>
public sealed record EditorParamChange(int Index, float Value);
