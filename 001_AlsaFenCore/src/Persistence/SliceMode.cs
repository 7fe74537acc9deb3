namespace AlsaFen.Core;

/// <summary>How Slice &amp; Shuffle cuts a clip (<see cref="SliceShuffleOptions.Mode"/>).</summary>
public enum SliceMode
{
    /// <summary>At every grid step (<see cref="SliceShuffleOptions.GridBeats"/>).</summary>
    Grid,
    /// <summary>At the detected transients (<see cref="SliceShuffleOptions.Sensitivity"/>).</summary>
    Transients,
    /// <summary>Every <see cref="SliceShuffleOptions.Bars"/> bars.</summary>
    Bars,
    /// <summary>Into <see cref="SliceShuffleOptions.Count"/> equal parts.</summary>
    Equal,
}
