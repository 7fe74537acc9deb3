/*
 * Names the six contour shapes, from Rise through Zigzag.
 */
namespace AlsaFen.Core.Generators;

public enum ContourShape { Rise, Fall, Arch, Valley, Wave, Zigzag }
