namespace AlsaFen.Core.Model;

/// <summary>The kind of drum voice a pad plays.</summary>
public enum DrumKind { Kick, Snare, Rim, Hat, Clap, Tom, Perc, Cymbal, Bell }
