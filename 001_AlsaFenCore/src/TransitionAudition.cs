/*
 * Turns arrangement section markers into numbered transition joints and then into audition windows
 * around them. Joints sorts section markers by start and id, pairs each with the next one, and
 * carries the later section's review state. Steps filters those joints through Matches and widens
 * each joint beat into a window of beats on both sides. The parse and name helpers convert modes
 * and review states to and from lowercase text.
 */
namespace AlsaFen.Core;

public sealed record TransitionJoint(
    ulong MarkerId,
    int Number,
    double Beat,
    string From,
    string To,
    SectionKind FromKind,
    SectionKind ToKind,
    Model.TransitionReview Review)
{
    /// <summary>
    /// A joint counts as a drop if either side is a drop section.
    /// </summary>
    public bool IsDrop => FromKind == SectionKind.Drop || ToKind == SectionKind.Drop;
}

public sealed record TransitionAuditionStep(TransitionJoint Joint, double From, double To);

public static class TransitionAuditionPlan
{
    public const string ModeNames = "all, unreviewed, weak or drops";

    public static IReadOnlyList<TransitionJoint> Joints(IEnumerable<Model.ArrangementMarker> markers)
    {
        var sections = markers.Where(m => m.IsSection).OrderBy(m => m.Start).ThenBy(m => m.Id).ToList();
        var joints = new List<TransitionJoint>();
        for (var i = 1; i < sections.Count; i++)
        {
            var from = sections[i - 1];
            var to = sections[i];
            // Sections sharing a start beat yield no joint, and Number counts only kept joints, so
            // sections A and B at beat 0 and C at beat 16 give one joint, B to C, numbered 1.
            if (to.Start <= from.Start)
                continue;
            joints.Add(new TransitionJoint(
                to.Id,
                joints.Count + 1,
                to.Start,
                from.Name,
                to.Name,
                AutoArranger.KindOf(from.Name),
                AutoArranger.KindOf(to.Name),
                to.Review));
        }
        return joints;
    }

    public static bool Matches(TransitionJoint joint, TransitionAuditionMode mode) => mode switch
    {
        TransitionAuditionMode.Unreviewed => joint.Review == Model.TransitionReview.None,
        TransitionAuditionMode.Weak => joint.Review == Model.TransitionReview.Weak,
        TransitionAuditionMode.Drops => joint.IsDrop,
        _ => true,
    };

    public static IReadOnlyList<TransitionAuditionStep> Steps(
        IEnumerable<TransitionJoint> joints,
        TransitionAuditionMode mode,
        int bars,
        double beatsPerBar)
    {
        // Bars outside 1 to MaxAuditionBars are rejected before any window is built.
        if (bars is < 1 or > TransportSettings.MaxAuditionBars)
            throw new ArgumentException($"Audition 1 to {TransportSettings.MaxAuditionBars} bars around a transition.");
        if (!double.IsFinite(beatsPerBar) || beatsPerBar <= 0)
            throw new ArgumentOutOfRangeException(nameof(beatsPerBar));
        // With 2 bars of 4 beats the span is 8, so a joint at beat 4 gives the window 0 to 12
        // after the clamp at zero.
        var span = bars * beatsPerBar;
        var steps = new List<TransitionAuditionStep>();
        steps.AddRange(joints.Where(j => Matches(j, mode)).Select(j =>
            new TransitionAuditionStep(j, Math.Max(0, j.Beat - span), j.Beat + span)));
        return steps;
    }

    public static TransitionAuditionMode ParseMode(string text) => text.Trim().ToLowerInvariant() switch
    {
        "all" => TransitionAuditionMode.All,
        "unreviewed" or "unmarked" => TransitionAuditionMode.Unreviewed,
        "weak" => TransitionAuditionMode.Weak,
        "drops" or "drop" => TransitionAuditionMode.Drops,
        _ => throw new ArgumentException("Audition mode must be all, unreviewed, weak or drops."),
    };

    /// <summary>
    /// Lowercased enum names such as "unreviewed" parse back through ParseMode.
    /// </summary>
    public static string Name(TransitionAuditionMode mode) => mode.ToString().ToLowerInvariant();

    public static Model.TransitionReview ParseReview(string text) => text.Trim().ToLowerInvariant() switch
    {
        "none" or "" => Model.TransitionReview.None,
        "weak" => Model.TransitionReview.Weak,
        "ok" => Model.TransitionReview.Ok,
        _ => throw new ArgumentException("Transition state must be none, weak or ok."),
    };

    public static string Name(Model.TransitionReview review) => review.ToString().ToLowerInvariant();
}
