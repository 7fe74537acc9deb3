using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

public sealed record MotifAnalysis
{
	public MotifKind Kind { get; init; }

	public WandStrategy Strategy { get; init; }

	/// <summary>Rhythmic grid in beats (a sixteenth note by default).</summary>
	public double Grid { get; init; } = 1.0 / 4;

	/// <summary>Measured swing ratio: note's relative position within a grid pair (0.5 = straight,
	/// 2/3 = perfect triplet swing); 0 when the gesture plays straight.</summary>
	public double Swing { get; init; }

	/// <summary>Measured timing spread of the notes.</summary>
	public double TimingSpread { get; init; }

	/// <summary>Loop origin: where the motif's notes begin.</summary>
	public double Origin { get; init; }

	/// <summary>The motif's period in beats.</summary>
	public double Period { get; init; }

	/// <summary>Whether the period is confirmed by repetition in the phrase; otherwise it is only assumed.</summary>
	public bool PeriodVerified { get; init; }

	public double PeriodScore { get; init; }

	public double SourceStart { get; init; }

	public int ArpCycle { get; init; }

	public int Root { get; init; }

	public MusicalScaleKind Scale { get; init; }

	public bool KeyFromProject { get; init; }

	public int LowPitch { get; init; }

	public int HighPitch { get; init; }

	public double MeanVelocity { get; init; } = 100;

	public double VelocitySpread { get; init; }

	public double Density { get; init; }

	public int NoteCount { get; init; }

	/// <summary>Gesture unit in beats.</summary>
	public double Unit { get; init; } = 1.0 / 4;

	public IReadOnlyList<int> UnitTemplates { get; init; } = [];

	public IReadOnlyList<double> TemplateSources { get; init; } = [];

	/// <summary>
	/// Derived from TemplateSources, so it stays consistent with that list rather than with
	/// UnitTemplates.
	/// </summary>
	public int TemplateCount => TemplateSources.Count;

	/// <summary>Fill template: -1 = automatic selection.</summary>
	public int FillTemplate { get; init; } = -1;

	/// <summary>Short human description, e.g. for a tooltip.</summary>
	public string Describe()
	{
		// Markov continuation has no period, so the period text is replaced rather than showing a
		// meaningless value.
		var period = Strategy == WandStrategy.Markov ? "free continuation" :
			$"period {Period:0.##} beats{(PeriodVerified ? "" : " (assumed)")}";
		return $"{Kind}, {period}, {ChordSymbol.NoteName(Root, false)} {MusicalScale.DisplayName(Scale)}";
	}
}
