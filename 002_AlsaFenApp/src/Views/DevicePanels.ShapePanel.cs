using Avalonia.Controls;

namespace AlsaFen.App.Views;

public static partial class DevicePanels
{
    /// <summary>The transient shaper's shape section: its builder, host and the band being edited.</summary>
    private sealed partial class ShapePanel
    {
        public PanelBuilder b = null!;
        public ContentControl shape = null!;
        public int band;

        /// <summary>Each band has its own shape pair only while the shaper runs multiband.</summary>
        internal bool ShapesPair() => b.Value("multiband", 0) >= 0.5;

        /// <summary>
        /// The active bands, as the shaper's display counts them: multiband gives 2 plus the rounded
        /// "bands" value (0..2 → 2..4), otherwise one band.
        /// </summary>
        internal int BandCount() => ShapesPair() ? 2 + (int)Math.Round(b.Value("bands", 1)) : 1;
    }
}
