using System;
using System.Collections.Generic;
using System.Linq;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// One pass/fail line of the report, in the stage the checklist lists it.
public sealed record FinishItem(
    FinishCheck Check,
    FinishState State,
    FinishState Result,
    string Reason)
{
    /// <summary>
    /// Id, Stage and Title always come from the check, so an item cannot disagree with its
    /// checklist entry.
    /// </summary>
    public string Id => Check.Id;
    public FinishStage Stage => Check.Stage;
    public string Title => Check.Title;

    /// Where a failure can be acted on, and the device that fixes it.
    public double? Beat { get; init; }
    /// <summary>
    /// Null when the failure is not tied to a track.
    /// </summary>
    public ulong? TrackId { get; init; }
    public AnnotationFix? Fix { get; init; }

    /// A confirmation filed on the note at Beat. Null until the check has one.
    public FinishMark? Mark { get; init; }

    /// The state taken from the genre standard. Kept apart in every
    /// output so the song's own marks never read as a mastering verdict.
    public bool ByGenre { get; init; }

    /// Still owed: a failure or an unevaluated check. A snoozed miss and a
    /// check its track flow does not require are not open.
    public bool IsOpen => State is FinishState.Fail or FinishState.Unknown;
}

/// Progress through one stage: its weighted score over the checks actually
/// evaluated in it.
public sealed record FinishStageScore(
    FinishStage Stage,
    string Title,
    double Weight,
    double? Score,
    int Passed,
    int Failed,
    int Unknown,
    int Snoozed,
    int NotApplicable);

/// When the release must be done. PerDay says how much ground stands
/// between that day and now.
public sealed record FinishDeadline(
    DateOnly? Date,
    int Target,
    int? DaysLeft,
    double? PerDay,
    bool Reached);

/// The whole report: every check, scored by stage, with the deadline
/// arithmetic alongside it.
public sealed record FinishReport(
    ArrangeGenre? Genre,
    DateOnly Today,
    IReadOnlyList<FinishItem> Items,
    IReadOnlyList<FinishStageScore> Stages,
    double? Overall,
    FinishStage? Current,
    FinishDeadline Deadline)
{
    /// <summary>
    /// Overall is a fraction from 0 to 1; the percent rounds half away from zero, so 0.125 gives
    /// 12.5, which rounds to 13 rather than banker's 12. Null when no stage has a score.
    /// </summary>
    public int? OverallPercent => Overall is double s
        ? (int)Math.Round(s * 100, MidpointRounding.AwayFromZero)
        : null;

    /// <summary>
    /// Returns the first item whose Id matches, or null when none does; ids are compared ordinally
    /// and case-sensitively.
    /// </summary>
    public FinishItem? Find(string id) => Items.FirstOrDefault(i => i.Id == id);
}
