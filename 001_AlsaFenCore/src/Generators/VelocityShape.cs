/*
 * Names six velocity shapes, from ramps and triangles to random.
 */
namespace AlsaFen.Core.Generators;

public enum VelocityShape { RampUp, RampDown, Triangle, Valley, Sine, Random }
