/*
 * Defines eight variants on one line; Auto is listed first, so it is the enum's zero default.
 */
namespace AlsaFen.App.Views;

public enum ParamVariant { Auto, Knob, SmallKnob, LargeKnob, Box, Chooser, Toggle, Channel }
