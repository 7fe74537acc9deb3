namespace AlsaFen.Core;

/// <summary>The edit an <see cref="AdviceFix"/> applies.</summary>
public enum AdviceFixKind { AddLayer, MuteLayer, Shorten, Transition }
