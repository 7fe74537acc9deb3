/*
 * Defines three scope values; CurrentClip is listed first, so it is the enum's zero default.
 */
namespace AlsaFen.App.ViewModels;

public enum MidiEditScope
{
    CurrentClip,
    SelectedClips,
    TrackClips
}
