using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

/// <summary>
/// Magic wand: analyses the motif before the requested range and continues it with a
/// continuation model (<see cref="Model"/> by default).
/// </summary>
public static class MagicWand
{
	/// <summary>
	/// Tolerance in beats, so a note starting just before From still counts as inside the requested
	/// range rather than as context.
	/// </summary>
	internal const double Eps = 1e-6;

	public static IContinuationModel Model { get; set; } = new RuleContinuation();

	/// <summary>Motif analysis only; does not call the continuation model.</summary>
	public static MotifAnalysis Analyze(WandRequest request) => MotifAnalyzer.Analyze(request);

	/// <summary>Analyses the request and continues it with the given model (or <see cref="Model"/>);
	/// no notes when the analysis fails or the range is shorter than 1/128 beat.</summary>
	public static (MotifAnalysis analysis, IReadOnlyList<GeneratedNote> notes) Continue(
		WandRequest request, IContinuationModel? model = null)
	{
		var analysis = Analyze(request);
		// Analysis is returned as it stands even when null; callers get an empty note list either
		// way.
		if (analysis is null || request.To - request.From < 1.0 / 128.0)
			return (analysis!, []);

		var result = (model ?? Model).Continue(request, analysis);

		return (analysis, result);
	}

	/// <summary>Euclidean modulo: the result always lies in 0..11, also for negative input.</summary>
	internal static int Mod12(int x) => (x % 12 + 12) % 12;

	/// <summary>Floor division (the quotient never rounds toward zero, unlike /).</summary>
	internal static int FloorDiv(int a, int b) => (int)Math.Floor(a / (double)b);

	/// <summary>
	/// Context window: notes with non-negative starts in the 32 bars before From, ordered by start
	/// and then pitch so chords come out deterministically.
	/// </summary>
	internal static List<NoteModel> Context(WandRequest r) =>
		r.Notes.Where(n => n.Start >= 0 && n.Start < r.From - Eps
		                                && n.Start >= r.From - 32 * r.BeatsPerBar)
		       .OrderBy(n => n.Start).ThenBy(n => n.Pitch).ToList();
}
