namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    /// <summary>
    /// Registers the phase-alignment presets under the "phasealign" device id. Each preset sets
    /// only the parameters it names and leaves the rest unset.
    /// </summary>
    private static void PhaseAlignDevices(Builder b)
    {
        // The id must match the device's registered id for these presets to be found.
        Scope pa = b.Device("phasealign");

        // Kick & Bass: target sub-bass region where kick and bass overlap
        pa.Add("Align", "Kick & Bass Align",
            ("align", 1), ("align_band", 150));

        // Snare Mics: align around 1kHz
        pa.Add("Align", "Snare Mics Align",
            ("align", 1), ("align_band", 1000));

        // Guitar Mics: align around 2kHz
        pa.Add("Align", "Guitar Mics Align",
            ("align", 1), ("align_band", 2000));

        // Sets only the phase rotation in degrees, with align left unset.
        pa.Add("Phase", "Rotate 90°",
            ("phase", 90));

        // A 180 degree rotation here stands in for a polarity flip.
        pa.Add("Phase", "Flip Polarity",
            ("phase", 180));

        // Delays one channel by the delay value to widen the image, with channels set to 2.
        pa.Add("Stereo", "Haas Widener",
            ("channels", 2), ("delay", 12));

        // Width 0 collapses the signal to mono for a compatibility check.
        pa.Add("Stereo", "Mono Check",
            ("width", 0));
    }
}
