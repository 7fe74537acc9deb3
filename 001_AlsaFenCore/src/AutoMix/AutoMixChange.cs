namespace AlsaFen.Core.AutoMix;

/// <summary>How a finding changed since the findings shown before.</summary>
public enum AutoMixChange
{
    /// <summary>Not in the analysis before.</summary>
    New,
    /// <summary>More severe than in the analysis before.</summary>
    Worse,
    /// <summary>Less severe than in the analysis before.</summary>
    Better,
    /// <summary>Its fix was applied.</summary>
    Applied,
}
