/*
 * Pairs a recombine operation (rotate, reverse, shuffle) with the property it rearranges.
 */
namespace AlsaFen.Core.Generators;

public enum RecombineMode { Rotate, Reverse, Shuffle }
public enum RecombineTarget { Pitch, Velocity, Length }
