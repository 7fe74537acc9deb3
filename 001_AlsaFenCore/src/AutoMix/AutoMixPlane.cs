namespace AlsaFen.Core.AutoMix;

/// <summary>The depth plane a voice stands in, nearest first.</summary>
public enum AutoMixPlane
{
    Near,
    Middle,
    Far,
}
