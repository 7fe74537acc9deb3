namespace AlsaFen.Core.Model;

/// <summary>The marks a reviewer can put on a midpoint between two inputs. <see cref="None"/> is the absence
/// of a record rather than a value.</summary>
public enum TransitionReview
{
    /// <summary>No record. Not a label, not an answer, and not a preference: every consumer must treat it
    /// as "not yet reviewed", never as a rank below <see cref="Weak"/>.</summary>
    None,

    /// <summary>
    /// The two real review marks; a comparison must skip None rather than rank it below Weak.
    /// </summary>
    Weak,
    Ok,
}
