/*
 * Registers the CV Calibrator commands on the registry. Each handler reads its track and device
 * ids from the arguments and hands them to the session, which does the measuring, storing and
 * validating. Calibrate and save both return the JSON built by CvProfileJson, and the list command
 * returns that same shape for every stored calibration. Status reports the progress of a running
 * measurement together with a live tuner reading, while cancel and clear return null. Calibrate is
 * the only asynchronous command here, and it is barred from scripts and from asynchronous use in
 * action macros.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using AlsaFen.Core.Persistence;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Builds one output's profile as JSON: the measured time in round-trip "O" form, the volts
    /// cast to double, the hz rounded to three decimals and the cents error from ErrorCents rounded
    /// to one decimal. For example, 440.12345 Hz becomes 440.123 and -3.46 cents becomes -3.5.
    /// </summary>
    private static JsonObject CvProfileJson(int output, CvCalibrationProfile profile) => new()
    {
        ["output"] = output,
        ["measured"] = profile.Measured.ToString("O"),
        ["volts"] = new JsonArray(profile.Volts.Select(v => (JsonNode)(double)v).ToArray()),
        ["hz"] = new JsonArray(profile.Hz.Select(v => (JsonNode)Math.Round((double)v, 3)).ToArray()),
        ["errorCents"] = new JsonArray(profile.ErrorCents().Select(c => (JsonNode)Math.Round(c, 1)).ToArray()),
    };

    /// <summary>Registers the CV Calibrator commands: measuring a Pitch Out against its Audio In
    /// (and, when <c>save</c> is true, storing the result as that output's calibration), its
    /// status, cancelling, saving, listing and clearing calibrations.</summary>
    private static void RegisterCv(CommandRegistry r, DawSession s)
    {
        r.RegisterAsync(new("cv.calibrate", "Calibrate CV Pitch Output", "Run a CV Calibrator: voltage steps on its Pitch Out, the oscillator's pitch measured on its Audio In, and (save, default) the fitted table stored as the output's calibration for CV Note, CV Poly and Modular Pitch Out.",
                new CommandParameter[] { TrackIdParam, DeviceIdParam,
                    new("save", CommandParamType.Boolean, "Store the result as the output's calibration.", Required: false) },
                "{ output, volts, hz, errorCents }", Undoable: false)
            { AllowInScripts = false, AllowAsyncInActionMacros = false, Category = "CV" }, async a =>
        {
            // When the save argument is absent it defaults to true, so a plain call stores the
            // result. The session returns the measured output number along with the profile.
            var (output, profile) = await s.CalibrateCvAsync(a.Id("trackId"), a.Id("deviceId"), a.Boolean("save", true));
            return CvProfileJson(output, profile);
        });

        r.Register(new("cv.calibrationStatus", "CV Calibration Status", "Progress of a CV Calibrator and its input's pitch now (tuner).",
            new CommandParameter[] { TrackIdParam, DeviceIdParam },
            "{ state, error, step, steps, volts, hz, tunerHz, confidence }")
        { Category = "CV" }, a =>
        {
            // Unlike CvProfileJson, these volts and hz arrays are not rounded, so a reading in
            // progress keeps its full precision.
            var status = s.CvCalibrationStatus(a.Id("trackId"), a.Id("deviceId"));
            return new JsonObject
            {
                ["state"] = status.State.ToString(),
                ["error"] = status.ErrorMessage,
                ["step"] = status.Step,
                ["steps"] = status.Steps,
                ["volts"] = new JsonArray(status.Volts.Select(v => (JsonNode)(double)v).ToArray()),
                ["hz"] = new JsonArray(status.Hz.Select(v => (JsonNode)(double)v).ToArray()),
                ["tunerHz"] = status.TunerHz,
                ["confidence"] = status.Confidence,
            };
        });

        r.Register(new("cv.cancelCalibration", "Cancel CV Calibration", "Stop a running CV Calibrator.",
            new CommandParameter[] { TrackIdParam, DeviceIdParam }, "null")
        { AllowInScripts = false, Category = "CV" }, a =>
        {
            s.CancelCvCalibration(a.Id("trackId"), a.Id("deviceId"));
            return null;
        });

        r.Register(new("cv.saveCalibration", "Save CV Calibration", "Store a CV Calibrator's finished measurement as the calibration of its Pitch Out.",
            new CommandParameter[] { TrackIdParam, DeviceIdParam }, "{ output, volts, hz, errorCents }")
        { AllowInScripts = false, Category = "CV" }, a =>
        {
            var (output, profile) = s.SaveCvCalibration(a.Id("trackId"), a.Id("deviceId"));
            return CvProfileJson(output, profile);
        });

        r.Register(new("cv.calibrations", "CV Calibrations",
            "Pitch calibrations of the current audio device's CV outputs.",
            Array.Empty<CommandParameter>(), "[{ output, volts, hz, errorCents }]")
        { Category = "CV" }, _ => new JsonArray(
            s.CvCalibrations.OrderBy(kv => kv.Key).Select(kv => (JsonNode)CvProfileJson(kv.Key, kv.Value)).ToArray()));

        r.Register(new("cv.clearCalibration", "Clear CV Calibration", "Remove the pitch calibration of a CV output (1–64).",
            new CommandParameter[] { new("output", CommandParamType.Integer, "Interface output 1..64.") }, "null")
        { AllowInScripts = false, Category = "CV" }, a =>
        {
            // Passing null is what removes the calibration. No range check happens here: the
            // integer goes straight to the session.
            s.SetCvCalibration(a.Integer("output"), null);
            return null;
        });
    }
}
