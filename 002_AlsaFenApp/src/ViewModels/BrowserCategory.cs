/*
 * Defines eight category values; Instruments is listed first, so it is the zero default.
 */
namespace AlsaFen.App.ViewModels;

public enum BrowserCategory
{
    Instruments,
    AudioEffects,
    MidiEffects,
    Modulators,
    Plugins,
    Favorites,
    Samples,
    Templates
}
