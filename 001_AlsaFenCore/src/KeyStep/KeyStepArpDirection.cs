namespace AlsaFen.Core.KeyStep;

/// <summary>The arpeggiator direction a KeyStep setting holds.</summary>
public enum KeyStepArpDirection { None, Up, Down, UpDown, Order, Random, Poly }
