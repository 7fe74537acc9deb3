/*
 * Names strum directions, including alternating between up and down.
 */
namespace AlsaFen.Core.Generators;

public enum StrumDirection { Up, Down, Alternate }
