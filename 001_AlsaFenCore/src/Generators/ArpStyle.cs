/*
 * Names the eight note orders an arpeggio style can take.
 */
namespace AlsaFen.Core.Generators;

public enum ArpStyle { Up, Down, UpDown, DownUp, Converge, Diverge, Played, Random }
