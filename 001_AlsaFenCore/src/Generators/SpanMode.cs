/*
 * Names the three span modes: legato, fixed or scale.
 */
namespace AlsaFen.Core.Generators;

public enum SpanMode { Legato, Fixed, Scale }
