namespace AlsaFen.Core;

/// <summary>How Slice &amp; Shuffle rearranges the movable slices (<see cref="SliceShuffleOptions.Order"/>).</summary>
public enum ShuffleOrder
{
    /// <summary>Slice only: every slice stays where it is.</summary>
    None,
    /// <summary>A seeded random permutation.</summary>
    Random,
    /// <summary>Back to front.</summary>
    Reverse,
    /// <summary>Neighbours trade places.</summary>
    SwapPairs,
    /// <summary>Every slice moves up one, the first goes last.</summary>
    Rotate,
    /// <summary>The identity order, the same as <see cref="None"/>.</summary>
    Linear = None,
}
