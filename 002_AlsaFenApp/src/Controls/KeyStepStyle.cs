/*
 * Defines twelve style values; Auto is listed first, so it is the enum's zero default.
 */
namespace AlsaFen.App.Controls;

public enum KeyStepStyle
{
    Auto,
    Toggle,
    Segments,
    Grid,
    Stepper,
    Knob,
    Curve,
    Levels,
    Volts,
    Pulses,
    PitchRef,
    GateShape
}
