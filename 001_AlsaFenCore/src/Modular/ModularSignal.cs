namespace AlsaFen.Core.Modular;

/// <summary>What a patch cable carries. <see cref="Audio"/> runs per sample; the rest are one value per
/// block, read at the block boundary like every other modulator input.</summary>
public enum ModularSignal { Audio, Control, Gate }
