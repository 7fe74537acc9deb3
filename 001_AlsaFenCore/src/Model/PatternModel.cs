namespace AlsaFen.Core.Model;

using System.Collections.Immutable;
using System.Linq;

public sealed partial record PatternModel(int Steps, double StepBeats, ImmutableList<PatternRow> Rows,
	double Swing = 0, double Phase = 0)
{
	public const int MaxNotes = 65536, RandomCycles = 16;
	public static readonly double[] Resolutions = { 1, .5, .25, 1.0 / 8, 1.0 / 3, 1.0 / 6, 1.0 / 12 };

	public double Cycle => Steps * StepBeats;

	public static PatternModel Drums(int steps = 16, double resolution = .25) => new(steps, resolution, ImmutableList.Create(
		new PatternRow(36, "Kick"), new PatternRow(38, "Snare"), new PatternRow(39, "Clap"),
		new PatternRow(42, "Closed Hat"), new PatternRow(46, "Open Hat"), new PatternRow(45, "Tom"),
		new PatternRow(37, "Rim"), new PatternRow(51, "Ride")));

	/// <summary>
	/// Divides by the row's own step size, so rows with other resolutions map back to their own
	/// cells.
	/// </summary>
	public int Step(NoteModel note) => (int)Math.Round(note.Start / BeatsOf(note.Pitch));

	/// <summary>
	/// Keeps the result in [0, cycle) for negative beats too: Wrap(-1, 4) is 3.
	/// </summary>
	public static double Wrap(double beat, double cycle) => ((beat % cycle) + cycle) % cycle;

	public PatternRow RowOf(int pitch)
	{
		foreach (var row in Rows)
			if (row.Pitch == pitch)
				return row;
		// A pitch with no row gives null; callers treat such notes as invalid or skip them.
		return null;
	}

	/// <summary>The pattern with the row on <paramref name="pitch"/> replaced by what
	/// <paramref name="change"/> makes of it; unchanged when no row plays that pitch.</summary>
	public PatternModel WithRow(int pitch, Func<PatternRow, PatternRow> change) =>
		RowOf(pitch) is { } row ? this with { Rows = Rows.Replace(row, change(row)) } : this;

	public int StepsOf(PatternRow row) => row.Steps ?? Steps;
	public double BeatsOf(PatternRow row) => row.StepBeats ?? StepBeats;
	public double BeatsOf(int pitch) => RowOf(pitch) is { } row ? BeatsOf(row) : StepBeats;
	public double SwingOf(PatternRow row) => row.Swing ?? Swing;
	public double CycleOf(PatternRow row) => StepsOf(row) * BeatsOf(row);
	public int SequenceLength(PatternRow row) => row.Direction switch
	{
		PatternDirection.PingPong => StepsOf(row) * 2,
		PatternDirection.Random => StepsOf(row) * RandomCycles,
		_ => StepsOf(row),
	};

	/// <summary>The row's steps in playback order; position i of a cycle picks Sequence[i].</summary>
	public int[] Sequence(PatternRow row)
	{
		var count = StepsOf(row);
		var sequence = new int[SequenceLength(row)];
		switch (row.Direction)
		{
			case PatternDirection.Backward:
				// Fills only the first count slots; SequenceLength gives exactly count for this
				// direction.
				for (var i = 0; i < count; i++)
					sequence[i] = count - 1 - i;
				break;
			case PatternDirection.PingPong:
				for (var i = 0; i < count; i++)
				{
					sequence[i] = i;
					// Mirrors the forward run, so each step plays twice with both ends repeated: 4
					// steps give 0,1,2,3,3,2,1,0.
					sequence[count * 2 - 1 - i] = i;
				}
				break;
			case PatternDirection.Random:
				// Seeds from the row's pitch, so a random row's order is stable for a given pitch
				// and changes only when the pitch does.
				var state = (uint)(unchecked((int)0x9E3779B9) ^ (row.Pitch * unchecked((int)0x9E3779B1)));
				var order = Enumerable.Range(0, count).ToArray();
				for (var c = 0; c < RandomCycles; c++)
				{
					// Fisher-Yates shuffle driven by a 32-bit xorshift; each pass reshuffles the
					// previous order, giving RandomCycles different passes.
					for (var i = count - 1; i > 0; i--)
					{
						state ^= state << 13;
						state ^= state >> 17;
						state ^= state << 5;
						var j = (int)(state % (uint)(i + 1));
						(order[i], order[j]) = (order[j], order[i]);
					}
					// Pass c fills slots c*count to c*count+count-1, so the sequence is exactly
					// StepsOf(row) * RandomCycles long.
					order.CopyTo(sequence, c * count);
				}
				break;
			default:
				for (var i = 0; i < count; i++)
					sequence[i] = i;
				break;
		}
		return sequence;
	}

	/// <summary>The pattern's own length: its longest row cycle, at least one pattern cycle.</summary>
	public double GridBeats => Rows.Count == 0 ? Cycle : Math.Max(Cycle, Rows.Max(CycleOf));

	/// <summary>The loop the pattern repeats with: its longest row loop, a ping-pong row doubling
	/// its cycle, at least one pattern cycle.</summary>
	public double LoopBeats => Rows.Count == 0
		? Cycle
		: Math.Max(Cycle, Rows.Max(r => r.Direction == PatternDirection.PingPong ? 2 * CycleOf(r) : CycleOf(r)));

	/// <summary>True when every row keeps the pattern size and resolution with no direction
	/// of its own. Only then may the clip's phase slip a whole cycle and still read
	/// the same; anywhere else the motions differ, so the phase stops at PhaseCycle.</summary>
	public bool HasUniformGrid => Rows.All(r => r.Steps == null && r.StepBeats == null
		&& r.Direction == PatternDirection.Forward);

	/// <summary>The extent the clip's phase is wrapped: one cycle on a uniform grid, otherwise
	/// the lcm of the rows' loop lengths, capped at 2^40 ticks of a 24th of a beat.</summary>
	public double PhaseCycle
	{
		get
		{
			if (HasUniformGrid)
				return Cycle;
			var ticks = 1L;
			foreach (var row in Rows)
			{
				// Loop length in 24ths of a beat; this resolution is a whole number for every
				// entry in Resolutions (1/3, 1/6 and 1/12 included).
				var length = (long)Math.Round(SequenceLength(row) * BeatsOf(row) * 24);
				// Running lcm; dividing before multiplying keeps the product in range.
				ticks = ticks / Gcd(ticks, length) * length;
				// The cap returns before the next multiply, which could overflow a long.
				if (ticks > 1L << 40)
					return (1L << 40) / 24.0;
			}
			return ticks / 24.0;
		}
	}

	private static long Gcd(long a, long b)
	{
		while (b != 0)
		{
			(a, b) = (b, a % b);
		}
		return a;
	}

	public double WrapPhase(double beat) => Wrap(beat, PhaseCycle);

	/// <summary>The per-step value of a layer: length as the fraction of a cell, the rest the
	/// stored values.</summary>
	public double LayerValue(NoteModel note, PatternStepLayer layer) =>
		layer switch
		{
			PatternStepLayer.Velocity => note.Velocity,
			PatternStepLayer.Offset => note.StepOffset,
			PatternStepLayer.Length => note.Duration / BeatsOf(note.Pitch),
			PatternStepLayer.Repeat => note.StepRepeat,
			PatternStepLayer.Pitch => note.StepPitch,
			_ => note.Chance,
		};

	/// <summary>The note with one per-step value changed, checked against the layer's range.</summary>
	public NoteModel WithLayer(NoteModel note, PatternStepLayer layer, double value)
	{
		var info = PatternLayerInfo.Of(layer);
		if (!double.IsFinite(value) || value < info.Min || value > info.Max)
			throw new ArgumentException($"{info.Name} must be {info.Min}..{info.Max}.");
		// Only Velocity, Repeat and Pitch use the rounded value; the others keep the exact value.
		var integer = (int)Math.Round(value);
		return layer switch
		{
			PatternStepLayer.Velocity => note with { Velocity = integer, Velocity16 = null },
			PatternStepLayer.Offset => note with { StepOffset = value },
			PatternStepLayer.Length => note with { Duration = Math.Max(1.0 / 128, value * BeatsOf(note.Pitch)) },
			PatternStepLayer.Repeat => note with { StepRepeat = integer },
			PatternStepLayer.Pitch => note with { StepPitch = integer },
			_ => note with { Chance = value },
		};
	}

	/// <summary>True when the note carries any of the per-step timing, repeat or pitch layers.</summary>
	private static bool HasLayers(NoteModel n) => n.StepOffset != 0 || n.StepRepeat != 1 || n.StepPitch != 0;

	public void Validate(MidiClipModel clip)
	{
		// Phase is checked against PhaseCycle, so a phase valid for one set of row directions can
		// be invalid after they change.
		if (Steps < 1 || Steps > 128 || !Resolutions.Any(r => Math.Abs(r - StepBeats) < 1e-9) ||
			!double.IsFinite(Swing) || Swing < 0 || Swing > .5 || !double.IsFinite(Phase) || Rows == null ||
			Rows.Count is < 1 or > 32 || Rows.Any(r => r == null || !NoteModel.IsValidPitch(r.Pitch) ||
				string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 80 ||
				r.Steps is < 1 or > 128 || r.StepBeats is { } b && !Resolutions.Any(x => Math.Abs(x - b) < 1e-9) ||
				r.Swing is { } s && (!double.IsFinite(s) || s < 0 || s > .5) ||
				!Enum.IsDefined(r.Direction)) ||
			Rows.Select(r => r.Pitch).Distinct().Count() != Rows.Count ||
			Phase < 0 || Phase >= PhaseCycle)
			throw new ArgumentException("Invalid pattern size, grid, swing, phase or rows.");
		// Keyed by (pitch, step), which rejects two notes in one cell.
		var cells = new HashSet<(int, int)>();
		double produced = 0;
		foreach (var note in clip.Notes)
		{
			var row = RowOf(note.Pitch);
			// A cell's note must start exactly on its step, within 1e-8 beats.
			if (row == null || note.Start < 0 || !double.IsFinite(note.Start) ||
				Step(note) >= StepsOf(row) || Math.Abs(note.Start - Step(note) * BeatsOf(row)) > 1e-8 ||
				!double.IsFinite(note.Duration) || note.Duration < 1.0 / 128 || note.Duration > BeatsOf(row) + 1e-8 ||
				note.Velocity is < 1 or > 127 || !double.IsFinite(note.Chance) || note.Chance is < 0 or > 1 ||
				note.VelocityRange is < 0 or > 126 || !cells.Add((note.Pitch, Step(note))) ||
				!double.IsFinite(note.StepOffset) || note.StepOffset is < -.5 or > .5 ||
				note.StepRepeat is < 1 or > 8 || note.StepPitch is < -24 or > 24)
				throw new ArgumentException("Pattern steps must occupy distinct cells on the grid.");
			// A looping direction plays until the clip ends, so the render of that note is
			// bounded by the clip length, not by one cycle.
			var played = row.Direction == PatternDirection.Random
				? Math.Ceiling(clip.Length / BeatsOf(row)) + 2 * StepsOf(row)
				: Math.Ceiling(clip.Length / CycleOf(row)) + 2;
			// Estimates rendered notes before rendering; a random row can hit each step several
			// times per loop, so it is counted per step length.
			produced += played * note.StepRepeat;
		}
		if (!double.IsFinite(clip.Length) || clip.Length < 1.0 / 16 || produced > MaxNotes)
			throw new ArgumentException("Pattern clip is too long or dense (maximum 65,536 rendered notes). Shorten it or convert it to MIDI.");
	}

	/// <summary>Renders the playing rows' cells across the clip, ordered by start and pitch
	/// and numbered from 1.</summary>
	public IEnumerable<NoteModel> Render(MidiClipModel clip)
	{
		// When any row is soloed, only soloed rows play.
		var sequencing = Rows.Any(r => r.Solo);
		var rendered = new List<NoteModel>();
		foreach (var cell in clip.Notes.GroupBy(n => n.Pitch))
		{
			var row = RowOf(cell.Key);
			if (row == null || row.Muted || sequencing && !row.Solo)
				continue;
			var beats = BeatsOf(row);
			// Swing delays only odd positions, the second half of each pair.
			var offset = SwingOf(row) * beats;
			var sequence = Sequence(row);
			// Where each step sits in one pass over the steps, and when that pass repeats;
			// a random row repeats its whole length of passes.
			var cycle = sequence.Length * beats;
			// Maps each step to every position where it plays; ping-pong and random rows list a
			// step more than once.
			var steps = new Dictionary<int, List<int>>();
			for (var i = 0; i < sequence.Length; i++)
			{
				if (!steps.TryGetValue(sequence[i], out var positions))
					steps[sequence[i]] = positions = [];
				positions.Add(i);
			}
			// Only the occurrences rounding the phase shift up to the clip's edges can place.
			var first = (long)Math.Floor(Phase / cycle) - 1;
			var last = (long)Math.Ceiling((clip.Length + Phase) / cycle) + 1;
			foreach (var note in cell)
			{
				// A step outside the sequence has no position and renders nothing.
				if (!steps.TryGetValue(Step(note), out var positions))
					continue;
				var part = beats / note.StepRepeat;
				// Repeats split the note's length evenly, with 1/128 beat as the least.
				var partLength = Math.Max(1.0 / 128, note.Duration / note.StepRepeat);
				// Clamped so a pitch offset never leaves the MIDI range 0..127.
				var pitch = Math.Clamp(note.Pitch + note.StepPitch, 0, 127);
				// A shifted cell may start before beat 0; the phase shift below moves it back
				// into the clip, so the clip supplies the passes it needs for a gapless fill.
				for (var cycleCount = first; cycleCount <= last && rendered.Count <= MaxNotes; cycleCount++)
					foreach (var position in positions)
						for (var occurrence = 0; occurrence < note.StepRepeat; occurrence++)
						{
							// The pass, the pair's swung second half, the per-step timing,
							// then the repeat's parts within the step's own length.
							var start = cycleCount * cycle + position * beats +
								(position % 2 == 1 ? offset : 0) + note.StepOffset * beats + occurrence * part - Phase;
							// Notes are clipped at both clip edges; slivers under 1/128 beat are
							// dropped.
							var end = Math.Min(clip.Length, start + partLength);
							start = Math.Max(0, start);
							if (end - start < 1.0 / 128)
								continue;
							// Layer values are cleared because they are already applied to timing
							// and pitch.
							rendered.Add(note with
							{
								Start = start,
								Duration = end - start,
								Pitch = pitch,
								StepOffset = 0,
								StepRepeat = 1,
								StepPitch = 0,
							});
						}
			}
		}
		int rendid = 0;
		foreach (var n in rendered.OrderBy(n => n.Start).ThenBy(n => n.Pitch).Take(MaxNotes))
			yield return n with { Id = ++rendid };
	}

	/// <summary>Bakes the pattern into an ordinary clip holding its rendered notes, numbered
	/// from 1. Returns the clip unchanged if it has no pattern.</summary>
	public static MidiClipModel Bake(MidiClipModel clip)
	{
		var pattern = clip.Pattern;
		if (pattern == null)
			return clip;
		// Validates before rendering so density and grid limits hold for the baked notes.
		pattern.Validate(clip);
		var notes = pattern
			.Render(clip)
			.OrderBy(n => n.Start)
			.ThenBy(n => n.Pitch)
			.Select((n, i) => n with { Id = i + 1 })
			.ToImmutableList();
		// Renumbered ids run from 1, so the next free id is count + 1.
		return clip with { Pattern = null, Notes = notes, NextNoteId = notes.Count + 1 };
	}
}
