namespace AlsaFen.Core.Model;

/// <summary>Where on a chain a device's sidechain input is tapped.</summary>
public enum SidechainPoint
{
    /// <summary>After the chain's pre-fader devices, before the fader.</summary>
    PreFx,

    /// <summary>After the whole chain's audio stage, before the mixer.</summary>
    PostFx,

    /// <summary>After the mixer: volume, pan, and mute.</summary>
    PostMixer,
}
