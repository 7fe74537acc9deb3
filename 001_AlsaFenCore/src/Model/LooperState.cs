namespace AlsaFen.Core.Model;

/// <summary>The looper's mode one clip at a time. Unlike <see cref="LaunchMode"/> this is state the clip IS,
/// not an order it follows: a loop records, plays and overdubs while the surface is not watching it, so what
/// it is must be readable without knowing the button's history.</summary>
public enum LooperState { Empty, Stopped, Recording, Playing, Overdubbing }
