namespace AlsaFen.Engine;

/// <summary>
/// The state of the pitch-out output's calibration procedure, driven by
/// <see cref="IAudioEngine.RequestCvCalibration"/>: voltage steps are sent to the
/// oscillator, its pitch is measured on the calibration input, and the measured
/// pitch-to-volt law is fitted.
/// </summary>
public sealed record CvCalibrationStatus(
    CvCalibrationState State,
    CvCalibrationError Error,
    int Step,
    int Steps,
    float[] Volts,
    float[] Hz,
    float[] FitFrom,
    float[] FitTo,
    float TunerHz,
    float Confidence,
    float LevelDb)
{
    /// <summary>A human-readable sentence for <see cref="Error"/>; empty when there
    /// is no error.</summary>
    public string ErrorMessage => Error switch
    {
        CvCalibrationError.NotRouted =>
            "Choose the Pitch Out and Audio In channels first.",
        CvCalibrationError.NoInput =>
            "The Audio In channel is not open; enable inputs in Preferences → Audio.",
        CvCalibrationError.NoPitch =>
            "No steady pitch at a step: check the oscillator's audio into Audio In and its range.",
        CvCalibrationError.NotMonotonic =>
            "The pitch did not rise with the voltage: check the cable into the oscillator's 1 V/oct input.",
        CvCalibrationError.Offline =>
            "Calibration is not available while rendering offline.",
        _ => "",
    };
}
