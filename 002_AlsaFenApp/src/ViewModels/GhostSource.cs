/*
 * Defines three source values; AllMidi is listed first, so it is the zero default.
 */
namespace AlsaFen.App.ViewModels;

public enum GhostSource
{
    AllMidi,
    Selected,
    Track
}
