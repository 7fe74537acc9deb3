/*
 * Names the four chop patterns a generator can select from.
 */
namespace AlsaFen.Core.Generators;

public enum ChopPattern { All, Odd, Even, Random }
