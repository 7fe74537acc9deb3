/*
 * Names the two ornament kinds: a flam or a grace.
 */
namespace AlsaFen.Core.Generators;

public enum OrnamentKind { Flam, Grace }
